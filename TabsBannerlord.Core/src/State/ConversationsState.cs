/*
 * Three ordinal-sorted maps from string keys to day numbers.
 */
namespace TabsBannerlord.Core.State;
using System;
using System.Collections.Generic;
public sealed class ConversationsState
{
    public SortedDictionary<string,long> SmallTalkDay=new(StringComparer.Ordinal);
    public SortedDictionary<string,long> PersuasionBarredUntilDay=new(StringComparer.Ordinal);
    public SortedDictionary<string,long> RecruitPersuadedUntilDay=new(StringComparer.Ordinal);
}
