using System.Collections.Generic;
using System.IO;
using TabsBannerlord.Core.Serialization;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// The game's own models and materials, named by file, path id and name in its asset files
    /// (under Application.dataPath). No reader for those files ships with this build, so every
    /// piece answers false with the reason, and callers draw their own geometry instead.
    /// </summary>
    public static class VanillaModels
    {
        private static readonly Dictionary<string, Shader> Kept = new Dictionary<string, Shader>();

        /// <summary>A mesh and its materials for one reference: {"mesh":{"file",...},"materials":[...]} or {"file",...}.</summary>
        public static bool TryMake(JsonObject piece, out Mesh mesh, out Material[] materials, out string reason)
        {
            mesh = null;
            materials = null;
            string file = piece?.GetObject("mesh")?.GetString("file") ?? piece?.GetString("file");
            reason = Unreadable(file);
            return false;
        }

        /// <summary>A material from the game's files on the named shader.</summary>
        public static bool TryMaterial(string file, long pathId, string name, string shader, out Material material, out string reason)
        {
            material = null;
            reason = Unreadable(file) + " (" + name + ")";
            return false;
        }

        /// <summary>A shader the game has loaded, or one kept earlier.</summary>
        public static Shader LoadedShader(string name) => Kept.TryGetValue(name, out var s) && s != null ? s : Shader.Find(name);

        public static void KeepShader(Shader shader)
        {
            if (shader != null) Kept[shader.name] = shader;
        }

        /// <summary>No file is held open between reads, so there is nothing to close.</summary>
        public static void CloseFiles() { }

        private static string Unreadable(string file)
        {
            if (string.IsNullOrEmpty(file)) return "the reference names no file";
            return File.Exists(Path.Combine(Application.dataPath ?? "", file)) ? file + " is in a format this build can't read" : file + " not found";
        }
    }
}
