namespace TabsBannerlord.Core.Audio;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The scenes that select background music.</summary>
public enum MusicScene { Outside, CampaignMap, BattleLoading, BattleField, BattleResults, BattleFailed, TownVisit, ArenaField }

/// <summary>A background music cue; see MusicCues.Loops for which ones repeat.</summary>
public enum MusicCue { None, CampaignMap, Battle, Siege, Victory, Defeat, Town, Arena }

/// <summary>Pure selection and timing for the music assets.</summary>
public static class MusicCues
{
    public const double MinCampaignTrackSeconds = 60d;
    /// <summary>
    /// This lists every cue except None. AllFiles is built from this list, so a new cue must be
    /// added here too.
    /// </summary>
    public static readonly MusicCue[] All =
        { MusicCue.CampaignMap, MusicCue.Battle, MusicCue.Siege, MusicCue.Victory,
          MusicCue.Defeat, MusicCue.Town, MusicCue.Arena };

    /// <summary>
    /// Scenes with no music, such as Outside, and BattleFailed fall through to None, which has no
    /// file.
    /// </summary>
    public static MusicCue Choose(MusicScene scene, bool siege, bool playerWon) => scene switch
    {
        MusicScene.CampaignMap or MusicScene.BattleLoading => MusicCue.CampaignMap,
        MusicScene.BattleField => siege ? MusicCue.Siege : MusicCue.Battle,
        MusicScene.BattleResults => playerWon ? MusicCue.Victory : MusicCue.Defeat,
        MusicScene.TownVisit => MusicCue.Town,
        MusicScene.ArenaField => MusicCue.Arena,
        _ => MusicCue.None
    };
    /// <summary>
    /// Victory and Defeat are the only cues that play once without repeating.
    /// </summary>
    public static bool Loops(MusicCue cue) =>
        cue is MusicCue.CampaignMap or MusicCue.Battle or MusicCue.Siege or MusicCue.Town or MusicCue.Arena;
    /// <summary>
    /// The campaign cue names only its first pool track. Use Files to get the whole pool.
    /// </summary>
    public static string FileName(MusicCue cue) => cue switch
    {
        MusicCue.CampaignMap => CampaignTracks[0],
        MusicCue.Battle => "bannerlord_battle_loop.wav",
        MusicCue.Siege => "bannerlord_siege_loop.wav",
        MusicCue.Victory => "bannerlord_victory.wav",
        MusicCue.Defeat => "bannerlord_defeat.wav",
        MusicCue.Town => "bannerlord_town_loop.wav",
        MusicCue.Arena => "bannerlord_arena_loop.wav",
        _ => ""
    };

    public static readonly string[] CampaignTracks =
    {
        "bannerlord_campaign_map_loop.wav", "bannerlord_campaign_market_day_loop.wav",
        "bannerlord_campaign_quiet_roads_loop.wav", "bannerlord_campaign_banners_loop.wav"
    };
    /// <summary>All files a cue may play; the campaign map cue plays the whole
    /// campaign track pool.</summary>
    public static IReadOnlyList<string> Files(MusicCue cue) =>
        cue == MusicCue.CampaignMap ? CampaignTracks
        : cue == MusicCue.None ? new string[0] : new[] { FileName(cue) };
    /// <summary>
    /// Distinct drops duplicates, although the campaign map's first track appears only once anyway.
    /// </summary>
    public static IEnumerable<string> AllFiles => All.SelectMany(Files).Distinct();

    /// <summary>Chooses the next pool track without immediate repetition. A
    /// pool with no other usable track keeps the previous one if it is still
    /// usable, and otherwise returns -1.</summary>
    public static int NextCampaignTrack(int previous, IList<bool> usable, Random rng)
    {
        var choices = new List<int>();
        // Passing a previous of -1 makes every usable track a candidate.
        for (int i = 0; i < usable.Count; i++) if (usable[i] && i != previous) choices.Add(i);
        if (choices.Count == 0)
            return previous >= 0 && previous < usable.Count && usable[previous] ? previous : -1;
        // Random.Next returns an index below the count, so every candidate has an equal chance.
        return choices[rng.Next(choices.Count)];
    }
    /// <summary>Loop boundary at which a song that has played this long may be
    /// handed off; at least a minute, and always still playing at the boundary.</summary>
    public static double HandOffTime(double loopSeconds, double played, double lead)
    {
        // A zero or negative loop length never reaches a boundary, so the song is never handed
        // off.
        if (loopSeconds <= 0d) return double.PositiveInfinity;
        // The small subtraction keeps an exact multiple from rounding up a whole extra loop. For
        // example, with a 25 s loop, 70 s played and a 2 s lead, the minimum is ceil(2.4) = 3
        // loops and the played part is ceil(2.88) = 3 loops, giving 75 s. With a 100 s loop, at
        // least one whole loop is always used.
        return Math.Max(Math.Max(1d, Math.Ceiling(MinCampaignTrackSeconds / loopSeconds - 1e-9)),
            Math.Ceiling((played + lead) / loopSeconds - 1e-9)) * loopSeconds;
    }
}

/// <summary>One of the five UI confirmation cues.</summary>
public enum UiSound { Click, Confirm, Deny, Open, Close }

/// <summary>File names and priorities for the UI cues.</summary>
public static class UiSounds
{
    public static readonly UiSound[] All =
        { UiSound.Click, UiSound.Confirm, UiSound.Deny, UiSound.Open, UiSound.Close };
    /// <summary>
    /// Any value outside the four named cases, including Click, falls back to the click file.
    /// </summary>
    public static string FileName(UiSound sound) => sound switch
    {
        UiSound.Confirm => "ui_confirm.wav",
        UiSound.Deny => "ui_deny.wav",
        UiSound.Open => "ui_open.wav",
        UiSound.Close => "ui_close.wav",
        _ => "ui_click.wav"
    };

    /// <summary>Panel cues outrank confirm, deny and plain clicks when one
    /// frame must choose a single sound.</summary>
    public static int Priority(UiSound sound) => sound switch
    {
        UiSound.Open or UiSound.Close => 3,
        UiSound.Confirm => 2,
        UiSound.Deny => 1,
        _ => 0
    };

    /// <summary>
    /// On equal priority the sound already chosen is kept, so the first request in a frame wins
    /// ties.
    /// </summary>
    public static UiSound Merge(UiSound? chosen, UiSound requested) =>
        (chosen is null || Priority(chosen.Value) < Priority(requested)) ? requested : chosen.Value;

    /// <summary>Opening outranks closing when one frame changes both panel
    /// families; null when the flags are unchanged.</summary>
    public static UiSound? ForPanelChange(int before, int after)
    {
        if (before == after) return null;
        // The two values are bit flags. Any bit that is newly set counts as an opening, even if
        // other bits were cleared in the same change.
        return (after & ~before) != 0 ? UiSound.Open : UiSound.Close;
    }
}

/// <summary>Decoded PCM audio: interleaved samples with their channel count
/// and sample rate.</summary>
public sealed class PcmAudio
{
    public int Channels;
    public int SampleRate;
    public float[] Samples = new float[0];
    /// <summary>
    /// Integer division drops a trailing partial frame. A channel count of zero or less yields no
    /// frames.
    /// </summary>
    public int Frames => Channels > 0 ? Samples.Length / Channels : 0;
    /// <summary>
    /// A sample rate of zero or less reports zero seconds instead of dividing by zero.
    /// </summary>
    public double Seconds => SampleRate > 0 ? (double)Frames / SampleRate : 0d;
}
