namespace TabsBannerlord.Core.Battle;

/// <summary>Manual gate-breaking state for settlement sieges.</summary>
public sealed class SiegeAssault
{
    public const string MapId = "map.bannerlord_siege_v1";
    public const int MapContentVersion = 2;
    public const double SoloBreachSeconds = 45d;
    public const double FullCrewBreachSeconds = 20d;
    public const int FullCrewSize = 3;
    /// <summary>Multiplies the breach time when there is no ram.</summary>
    public const double ManualBatteringMultiplier = 5d;

    public bool GateOpen { get; private set; }
    /// <summary>True only during a tick in which the ram works.</summary>
    public bool RamWorking { get; private set; }
    public bool GateWorking { get; private set; }
    /// <summary>0..1 condition of the ram. Zero means there is no ram and the
    /// gate is battered by hand.</summary>
    public double RamIntegrity { get; private set; }
    /// <summary>
    /// This is derived from integrity alone, so a ram worn down to zero counts the same as having
    /// no ram.
    /// </summary>
    public bool HasRam => RamIntegrity > 0d;
    /// <summary>Fraction of the gate still standing, 1 → 0.</summary>
    public double GateIntegrity { get; private set; } = 1d;

    /// <summary>
    /// Zero is a valid value here and means the gate is battered by hand.
    /// </summary>
    public SiegeAssault(double ramIntegrity = 1d)
    {
        // NaN would pass the range checks, because every comparison with NaN is false, so it is
        // rejected explicitly.
        if (double.IsNaN(ramIntegrity) || double.IsInfinity(ramIntegrity)
            || ramIntegrity < 0d || ramIntegrity > 1d)
            throw new System.ArgumentOutOfRangeException(nameof(ramIntegrity));
        RamIntegrity = ramIntegrity;
    }

    /// <summary>Advance the breach. A lone attacker at the gate breaks it in
    /// 45 seconds and a full crew of three in 20, with at most one second
    /// counted per tick. A worn ram slows the work; without a ram the time is
    /// multiplied by the hand-battering multiple above. Returns true on the
    /// tick the gate opens.</summary>
    public bool Tick(double seconds, int attackers, int defenders, bool fighting)
    {
        // Both flags are cleared first so that any early return leaves them false, and they stay
        // true only for a tick that actually does work.
        RamWorking = false;
        GateWorking = false;
        // Work stops while any defender holds the gate, when no one is attacking or fighting, and
        // on a zero, negative, NaN or infinite step. None of these ticks changes the gate.
        if (GateOpen || !fighting || attackers <= 0 || defenders > 0
            || seconds <= 0d || double.IsNaN(seconds) || double.IsInfinity(seconds)) return false;
        GateWorking = true;
        // The ram counts as working on every working tick while its integrity is above zero.
        RamWorking = HasRam;
        // Attackers beyond the crew size add nothing, so any count from 3 upward gives the
        // full-crew time.
        int help = System.Math.Min(attackers, FullCrewSize);
        // This interpolates linearly from 45 s for one attacker to 20 s for three. Two attackers
        // give 45 - 25 * 1 / 2 = 32.5 s.
        double withoutRam = SoloBreachSeconds
            - (SoloBreachSeconds - FullCrewBreachSeconds) * (help - 1) / (FullCrewSize - 1);
        // A ram at full integrity leaves the time unchanged. At integrity 0.5 the time is divided
        // by 0.675, so a lone attacker takes about 66.7 s. With no ram the time is multiplied by
        // 5, so a lone attacker takes 225 s.
        double effective = withoutRam
            * (HasRam ? 1d / (0.35d + 0.65d * RamIntegrity) : ManualBatteringMultiplier);
        // Only one second per tick is counted, so a long frame can't skip most of the breach. The
        // result is clamped so the gate never drops below zero.
        GateIntegrity = System.Math.Max(0d,
            GateIntegrity - System.Math.Min(seconds, 1d) / effective);
        // The small tolerance absorbs floating-point residue from many small subtractions, so the
        // gate opens instead of staying at a tiny positive value.
        if (GateIntegrity > 1e-9) return false;
        // Once open, the gate stays open, and every later call returns false straight away.
        GateIntegrity = 0d; GateOpen = true; RamWorking = false; GateWorking = false; return true;
    }
}
