/*
 * Holds the intro's timeline as static data, in seconds from the start. It has named beat times,
 * narrated lines and caption sounds with their windows, three music tracks and a table of
 * sound-effect cues. The cue table is built once, when the statics initialise, by BuildCues.
 * BuildCues mixes beat constants with literal times, adds footstep thuds from StepHits and sorts
 * the whole table by time, so a player can walk Cues forward in order. Beats run from Planet at 0
 * to Length at 128.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// One narrated line of the intro, or a non-speech sound shown as a caption, with its timing.
    /// </summary>
    public sealed class IntroLine
    {
        /// <summary>
        /// Seconds on the intro clock; every entry in Lines has Start before End.
        /// </summary>
        public float Start, End;
        /// <summary>
        /// Audio clip file name, with its .wav extension.
        /// </summary>
        public string File;
        /// <summary>
        /// The subtitle shown; for a sound line this is a description of the sound, not speech.
        /// </summary>
        public string Text;
        /// <summary>
        /// Marks a non-speech line such as the laughter entry; the constructor default is false.
        /// </summary>
        public bool Sound;
        public IntroLine(float start, float end, string file, string text, bool sound = false)
        { Start = start; End = end; File = file; Text = text; Sound = sound; }
    }

    /// <summary>
    /// A sound effect cue: when it plays, at what volume and pitch.
    /// </summary>
    public struct IntroCue
    {
        /// <summary>
        /// Seconds on the same clock as the beat constants.
        /// </summary>
        public float Time;
        /// <summary>
        /// Volume and pitch act as multipliers; 1 is the default for both.
        /// </summary>
        public float Volume;
        public float Pitch;
        /// <summary>
        /// A short sound key with no file extension, unlike the file names used by lines and music.
        /// </summary>
        public string Sound;
        public IntroCue(float time, string sound, float volume = 1f, float pitch = 1f)
        { Time = time; Sound = sound; Volume = volume; Pitch = pitch; }
    }

    public struct IntroMusic
    {
        public float Start;
        public float StopAt;          // -1 for as long as needed
        public float Volume;
        public string File;
        /// <summary>
        /// Defaults to playing until no longer needed, at full volume.
        /// </summary>
        public IntroMusic(float start, string file, float stopAt = -1f, float volume = 1f)
        { Start = start; File = file; StopAt = stopAt; Volume = volume; }
    }

    public static class IntroScript
    {
        /// <summary>
        /// Section start times in ascending order; Freeze at 121.6 comes just before Title at 122.
        /// </summary>
        public const float Planet = 0f;
        public const float Continent = 11.0f;
        public const float Road = 17.5f;
        public const float Dream = 27.0f;
        public const float Burn = 37.4f;
        public const float Laugh = 40.8f;
        public const float Scratch = 42.9f;
        public const float Reality = 44.4f;
        public const float Doorstep = 56.5f;
        public const float Streets = 67.5f;
        public const float GettingUp = 77.0f;
        public const float Resolve = 86.0f;
        public const float World = 94.0f;
        public const float War = 104.5f;
        public const float Freeze = 121.6f;
        public const float Title = 122.0f;
        public const float Length = 128.0f;
        /// <summary>
        /// Sub-beats of the war section; WarTrebuchet is the same time as War, 104.5.
        /// </summary>
        public const float WarTrebuchet = 104.5f;
        public const float WarImpact = 107.6f;
        public const float WarLadders = 110.6f;
        public const float WarGate = 114.2f;
        public const float WarBanner = 117.0f;
        public const float WarHill = 119.2f;

        /// <summary>
        /// Exact moments of on-screen actions, several of which are reused as cue times in
        /// BuildCues.
        /// </summary>
        public const float Wave = 21.4f;
        public const float FistCrown = 31.6f;
        public const float FistCastle = 33.5f;
        public const float FistEvery = 35.6f;
        public const float PurseShake = 45.9f;
        public const float CoinOut = 47.55f;
        public const float CoinLands = 47.95f;
        public const float CoinRollStart = 48.6f;
        public const float CoinAtGrate = 52.1f;
        public const float CoinDrops = 52.35f;
        public const float Slump = 53.2f;
        public const float DoorKick = 58.2f;
        public const float DoorSlam = 59.0f;
        public const float ShutterOpen = 60.4f;
        public const float StickThrown = 61.0f;
        public const float StickBonk = 61.62f;
        public const float StickLands = 62.0f;
        public const float ShutterSlam = 62.3f;
        public const float PickUp = 63.6f;
        public const float FirstKick = 68.9f;
        public const float SecondKick = 74.1f;
        public const float BackOnTop = 74.95f;
        public const float FistsRaised = 88.1f;
        public const float TrebuchetRelease = 106.0f;
        public const float BoulderHits = 108.35f;
        public const float LadderRaise = 111.3f;
        public const float TowerDocks = 112.6f;
        public const float BridgeDrops = 113.2f;
        public const float RamStrike1 = 115.0f;
        public const float RamStrike2 = 115.9f;
        public const float BannerSnaps = 117.3f;
        public const float BannerLands = 118.95f;
        public const float BannerPlant = 120.6f;

        /// <summary>
        /// Ordered by Start with no overlaps; the last line ends at 103.8, before War at 104.5, and
        /// the laughter line ends at 42.85, just before Scratch at 42.9.
        /// </summary>
        public static readonly IntroLine[] Lines =
        {
            new IntroLine(1.5f,    9.8f,  "01_planet.wav",       "Far, far away, on a world that never quite stops wobbling, lies a land of war, of kings… and of very loose joints."),
            new IntroLine(19.2f,  25.6f,  "02_wobbler.wav",      "And here, among countless wobblers, stands one. With one dream…"),
            new IntroLine(28.4f,  37.3f,  "03_dream.wav",        "WORLD DOMINATION! Every crown! Every castle! EVERY—"),
            new IntroLine(38.6f,  42.85f, "04_laugh.wav",        "maniacal laughter", true),
            new IntroLine(43.4f,  44.3f,  "05_ahem.wav",         "…Ahem."),
            new IntroLine(45.2f,  48.4f,  "06_reality.wav",      "In reality, this wobbler is broke."),
            new IntroLine(53.5f,  55.7f,  "07_totally_broke.wav","Totally broke."),
            new IntroLine(57.4f,  65.6f,  "08_doorstep.wav",     "Kicked out by their own family, with nothing but a stick and a bad haircut."),
            new IntroLine(68.3f,  72.0f,  "09_streets.wav",      "Kicked from one street to the next…"),
            new IntroLine(73.4f,  76.2f,  "09b_back_again.wav",  "And back again, for good measure."),
            new IntroLine(78.5f,  85.4f,  "10_getting_up.wav",   "Bruised. Beaten. Within an inch of their life. And yet…"),
            new IntroLine(87.6f,  91.8f,  "11_will_not_give_up.wav","This wobbler will not give up!"),
            new IntroLine(95.2f,  97.2f,  "12_now_go.wav",       "Now go!"),
            new IntroLine(98.2f, 103.8f,  "13_take_the_world.wav","Go and take this world for all it’s worth!"),
        };

        /// <summary>
        /// The first track stops at Scratch (42.9), the second starts at 44.7, just after Reality,
        /// and ends at 76.7, and the third starts at GettingUp (77.0) and runs on.
        /// </summary>
        public static readonly IntroMusic[] Music =
        {
            new IntroMusic(0f,    "intro_dream.wav",   42.9f, 1.0f),
            new IntroMusic(44.7f, "intro_street.wav",  76.7f, 0.8f),
            new IntroMusic(77.0f, "intro_rise.wav",    -1f,   1.0f),
        };

        /// <summary>
        /// Called once, by the initialiser of Cues.
        /// </summary>
        static IntroCue[] BuildCues()
        {
            // Entries are roughly in time order, but the sort below is what guarantees the order.
            var list = new List<IntroCue>
            {
                new IntroCue(8.6f,  "whoosh", 0.58f, 1.00f),
                new IntroCue(15.6f, "whoosh", 0.66f, 0.90f),
                new IntroCue(Dream, "shimmer", 0.53f, 1.0f),
                new IntroCue(29.2f, "cloth_flap", 0.46f, 1.0f),
                new IntroCue(29.7f, "cloth_flap", 0.41f, 1.1f),
                new IntroCue(Burn, "fire_whoosh", 0.41f, 1.0f),
                new IntroCue(37.5f, "fire_roar", 1.0f, 1.0f),
                new IntroCue(Scratch, "scratch", 0.73f, 1.0f),
                new IntroCue(PurseShake, "purse_shake", 0.43f, 1.00f),
                new IntroCue(46.80f, "purse_shake", 0.39f, 1.05f),
                new IntroCue(CoinLands, "coin_drop", 0.45f, 1.0f),
                new IntroCue(48.25f, "coin_bounce", 0.43f, 1.0f),
                new IntroCue(48.47f, "coin_bounce", 0.38f, 1.10f),
                new IntroCue(CoinRollStart, "coin_roll", 0.58f, 1.0f),
                new IntroCue(CoinDrops, "coin_drain", 0.49f, 1.0f),
                new IntroCue(52.90f, "plink", 0.48f, 1.0f),
                new IntroCue(53.30f, "sigh_cloth", 0.40f, 1.0f),
                new IntroCue(Doorstep, "projector", 0.56f, 1.0f),
                new IntroCue(DoorKick, "kick", 0.78f, 1.0f),
                new IntroCue(58.65f, "thud", 0.43f, 1.0f),
                new IntroCue(DoorSlam, "door_slam", 0.66f, 1.0f),
                new IntroCue(ShutterOpen, "shutter_open", 1.0f, 1.0f),
                new IntroCue(StickThrown, "whoosh_small", 0.50f, 1.0f),
                new IntroCue(StickBonk, "bonk", 0.96f, 1.0f),
                new IntroCue(StickLands, "stick", 0.58f, 1.0f),
                new IntroCue(ShutterSlam, "shutter_slam", 0.73f, 1.0f),
                new IntroCue(FirstKick, "kick", 0.78f, 1.0f),
                new IntroCue(SecondKick, "kick", 0.78f, 1.0f),
                new IntroCue(BackOnTop, "thud_big", 0.56f, 1.0f),
                new IntroCue(GettingUp, "rain", 0.62f, 1.0f),
                new IntroCue(FistsRaised, "thunder", 0.93f, 1.0f),
                new IntroCue(90.7f,  "thunder", 0.58f, 0.90f),
                new IntroCue(94.1f,  "whoosh", 0.52f, 0.80f),
                new IntroCue(104.7f, "battle_bed", 0.69f, 1.0f),
                new IntroCue(TrebuchetRelease, "trebuchet", 0.81f, 1.0f),
                new IntroCue(106.4f, "whoosh", 0.46f, 0.70f),
                new IntroCue(BoulderHits, "impact", 0.75f, 1.0f),
                new IntroCue(108.6f, "rubble", 0.95f, 1.0f),
                new IntroCue(111.1f, "wood_creak", 0.64f, 1.0f),
                new IntroCue(112.30f, "ladder_hit", 0.70f, 1.0f),
                new IntroCue(TowerDocks, "thud_big", 0.56f, 0.8f),
                new IntroCue(113.7f, "bridge_slam", 0.74f, 1.0f),
                new IntroCue(113.90f, "war_horn", 0.57f, 1.0f),
                new IntroCue(RamStrike1, "ram_hit", 0.70f, 1.0f),
                new IntroCue(RamStrike2, "ram_hit", 0.79f, 0.95f),
                new IntroCue(115.95f, "splinter", 0.96f, 1.0f),
                new IntroCue(116.40f, "war_horn", 0.64f, 0.94f),
                new IntroCue(BannerSnaps, "crack", 1.0f, 1.0f),
                new IntroCue(117.5f, "cloth_flap", 0.52f, 0.9f),
                new IntroCue(BannerLands, "thud", 0.48f, 1.0f),
                new IntroCue(BannerPlant, "plant", 0.97f, 1.0f),
            };
            // footstep thuds across the run
            foreach (var t in StepHits)
                list.Add(new IntroCue(t, "thud", 0.43f, 0.95f + (t % 1f) * 0.1f));
            // Sorting puts the appended footsteps between the hand-listed cues; List.Sort is not
            // stable, so cues with equal times would come out in no fixed order.
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list.ToArray();
        }

        /// <summary>
        /// Each step's pitch varies with the fraction of its time: 69.45 gives 0.95 + 0.45 * 0.1 ≈
        /// 0.995, and 71.50 gives about 1.0.
        /// </summary>
        public static readonly float[] StepHits = { 69.45f, 69.95f, 70.45f, 70.95f, 71.50f };
        /// <summary>
        /// Static initialisers run in textual order, so StepHits is set before BuildCues reads it;
        /// if this field were declared above StepHits, the footstep loop would see null and throw.
        /// </summary>
        public static readonly IntroCue[] Cues = BuildCues();
    }
}
