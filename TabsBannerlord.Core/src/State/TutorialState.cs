namespace TabsBannerlord.Core.State;

using System;
using System.Collections.Generic;

/// <summary>
/// The tutorial in hand: the chosen chapters, the current chapter and step, the marks a step
/// remembers and the signals the campaign raised since the step began.
/// </summary>
public sealed class TutorialState
{
    public bool Active;
    public bool Minimised;
    public List<string> Chapters = new();
    public List<string> Done = new();
    public string Chapter = "";
    public int Step;
    public long StepStartMinute;
    /// <summary>-1 until the current step is done.</summary>
    public long StepDoneMinute = -1;
    public SortedDictionary<string, double> Marks = new(StringComparer.Ordinal);
    public SortedSet<string> Signals = new(StringComparer.Ordinal);
}
