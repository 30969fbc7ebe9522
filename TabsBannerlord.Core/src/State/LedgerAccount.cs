/*
 * Enumerates the accounts ledger entries are booked under; each has an explicit number, and Other
 * sits mid-list at ten rather than at the end.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum LedgerAccount
{
    Wages = 0,
    Recruitment = 1,
    Food = 2,
    Loot = 3,
    Ransom = 4,
    Taxes = 5,
    GarrisonWages = 6,
    Quest = 7,
    Trade = 8,
    Upgrade = 9,
    Other = 10,
    CompanionHire = 11,
    HeroTraining = 12,
    EquipmentTrade = 13,
    Smithing = 14,
    Horses = 15,
    Developer = 16,
    Tournament = 17,
    Marriage = 18,
    Discovery = 19,
    Events = 20,
    Scouting = 21
}
