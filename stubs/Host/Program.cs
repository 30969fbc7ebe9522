// The host example: stands in for the game and its loader. It starts the game's main menu with the plugin loaded,
// then runs the script named by the first argument (or read from standard input). See HostRunner for the commands.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var host = HostRunner.Start(Path.Combine(AppContext.BaseDirectory, "work"));
            using TextReader script = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            for (string line; !UnityEngine.EngineLoop.QuitRequested && (line = script.ReadLine()) != null;) host.Run(line);
            return 0;
        }
    }
}
