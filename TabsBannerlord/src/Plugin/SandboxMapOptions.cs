/*
 * Holds the sandbox settings the player picked as plain public fields with starting defaults, and
 * turns them into a short comma-separated menu label; Clone gives a shallow memberwise copy of the
 * whole set.
 */
using System.Collections.Generic;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    // What the player asked the sandbox to build.
    internal sealed class SandboxMapOptions
    {
        public SandboxMapKind Kind;
        public bool Timber;
        public bool Snow;
        /// <summary>
        /// By default only the left breach and left tower are on, with ram, artillery and a working
        /// siege enabled.
        /// </summary>
        public bool LeftBreach = true;
        public bool RightBreach;
        public bool LeftTower = true;
        public bool RightTower;
        public bool Ram = true;
        public bool Artillery = true;
        public bool WorkingSiege = true;
        /// <summary>
        /// Label pads this to two digits, so 7 shows as "07:00"; nothing here limits the range.
        /// </summary>
        public int Hour = 12;
        public FieldGround Ground;
        public FieldFlavor Flavor;
        public bool Hill = true;
        public bool River;
        public bool Village;
        public bool Ruins;
        public bool Camp;
        public int Seed = 1;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, and callers must cast the returned object back to
        /// SandboxMapOptions.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public static string Name(SandboxMapKind kind)
        {
            // Any kind without its own case, Field included, falls to "Open field".
            switch (kind)
            {
                case SandboxMapKind.Castle: return "Castle courtyard";
                case SandboxMapKind.Town: return "Town streets";
                case SandboxMapKind.Keep: return "Keep hall";
                case SandboxMapKind.Arena: return "Arena";
                case SandboxMapKind.Siege: return "Castle siege";
                default: return "Open field";
            }
        }

        // Short text for the menu row, so the player can tell which world each slot holds.
        public string Label
        {
            get
            {
                List<string> parts = new List<string>();
                parts.Add(Name(Kind));
                // Field maps get no wall material tag, so "log fort" or "stone" appears only for
                // the other kinds.
                if (Kind != SandboxMapKind.Field)
                {
                    parts.Add(Timber ? "log fort" : "stone");
                }
                // The Snow flag counts for every kind, but a field is also tagged winter when its
                // ground is Snow.
                if (Snow || (Kind == SandboxMapKind.Field && Ground == FieldGround.Snow))
                {
                    parts.Add("winter");
                }
                // Only sieges and fields show the hour.
                if (Kind == SandboxMapKind.Siege || Kind == SandboxMapKind.Field)
                {
                    parts.Add(Hour.ToString("00") + ":00");
                }
                if (Kind == SandboxMapKind.Siege)
                {
                    parts.Add(WorkingSiege ? "working siege" : "scenery only");
                }
                // A stone castle at hour 12 with a working siege reads "Castle siege, stone,
                // 12:00, working siege".
                return string.Join(", ", parts.ToArray());
            }
        }
    }
}
