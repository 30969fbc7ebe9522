/*
 * Choices made while creating a character: ids for background, training, trait, culture and
 * archetype, banner colours, and ordinal-sorted maps of life stages and focus points.
 */
namespace TabsBannerlord.Core.State;
using System;using System.Collections.Generic;using TabsBannerlord.Core.Common;
public sealed class CharacterCreationState
{
    public int Age;
    /// <summary>
    /// False both when LifeStages is null and when it is empty.
    /// </summary>
    public bool HasLifeStages => LifeStages!=null && LifeStages.Count>0;
    public string BackgroundId="";
    public string TrainingId="";
    public string TraitId="";
    public string CultureId="";
    public string ArchetypeId="";
    public string BannerColor="";
    public string BannerSymbol="";
    public string BannerEmblemColor="";
    public SortedDictionary<string,string> LifeStages=new(StringComparer.Ordinal);
    public SortedDictionary<string,int> Focus=new(StringComparer.Ordinal);
    public string StartSettlementId="";
}
