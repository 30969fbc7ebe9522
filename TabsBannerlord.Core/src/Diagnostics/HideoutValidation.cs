using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
	/// <summary>
	/// Checks the camps and the legends <see cref="ConsistencyValidator"/>
	/// can not: a camp kept for a settlement that is not a bandit camp,
	/// a guard gang standing for a camp that does not call it its own, a
	/// joined legend that is no unique legend, or a find at the place of no
	/// known legend or holding less than none or more than three of a thing.
	/// </summary>
	public static class HideoutValidation
	{
		/// <summary>The problems found, empty when the camps and legends are consistent.</summary>
		public static List<string> Check(CampaignState state)
		{
			// The list is returned as is, so callers get an empty list rather than null when
			// nothing is wrong.
			List<string> problems = new List<string>();
			HideoutsState hideouts = state == null ? null : state.Hideouts;
			if (hideouts == null || !hideouts.Started)
			{
				// A save from before hideouts is simply without any camp.
				return problems;
			}

			if (hideouts.Records == null)
			{
				problems.Add("hideouts are missing their records");
				return problems;
			}

			// Holds each camp that had a valid record, so a second record for the same settlement
			// is caught.
			HashSet<string> camps = new HashSet<string>(StringComparer.Ordinal);
			// Collects every guard party id a record names; the party pass below uses it to tell
			// claimed guards from strays.
			HashSet<string> gangs = new HashSet<string>(StringComparer.Ordinal);
			foreach (HideoutRecord record in hideouts.Records)
			{
				if (record == null)
				{
					problems.Add("a hideout record is missing");
					continue;
				}

				string what = "hideout " + record.SettlementId;
				Settlement site = state.Settlements.Get(record.SettlementId);
				if (site == null || site.Type != SettlementType.Hideout)
				{
					problems.Add(what + " is not a bandit camp");
					// Without a real bandit camp there is nothing to compare the rest of the
					// record against, so its other checks are skipped.
					continue;
				}

				if (!camps.Add(record.SettlementId))
				{
					problems.Add(what + " has two records");
				}

				if (record.SquadTroops == null || record.SquadHeroes == null)
				{
					problems.Add(what + " is missing its squad lists");
				}

				// Only an empty stage and "chief" are known.
				if (record.Stage != "" && record.Stage != "chief")
				{
					problems.Add(what + " is at an unknown stage " + record.Stage);
				}

				if (!string.IsNullOrEmpty(record.GuardPartyId))
				{
					// The id is kept even when the gang is missing or gone, so the party pass does
					// not report the same party a second time.
					gangs.Add(record.GuardPartyId);
					Party gang = state.Parties.Get(record.GuardPartyId);
					if (gang == null)
					{
						problems.Add(what + " has a gang that does not exist");
					}
					else if (gang.State != PartyState.Destroyed && gang.State != PartyState.Disbanded)
					{
						// Only a living gang is checked for ownership and position; a destroyed or
						// disbanded one is left as it stands.
						if (gang.Kind != PartyKind.Bandit || gang.HideoutGuardOf != site.Id)
						{
							problems.Add(what + "'s gang " + gang.Id + " is not its own bandit party");
						}

						// A gang resting in a settlement rests at its own camp.
						if (gang.State == PartyState.InSettlement && gang.CurrentSettlementId != site.Id)
						{
							problems.Add(what + "'s gang is somewhere else");
						}

						if (gang.State == PartyState.Active)
						{
							problems.Add(what + "'s gang has left the camp");
						}

						if (gang.State == PartyState.Engaged && state.Encounters.Get(gang.EncounterId) == null)
						{
							problems.Add(what + "'s gang fights in an encounter that does not exist");
						}
					}

					// This holds for any named gang, living or not: a camp waiting on its chief
					// keeps no gang id at all.
					if (record.Stage == "chief")
					{
						problems.Add(what + " waits on its chief but still has a gang");
					}
				}

				// A camp that lost its men is left for good unless it has a day to
				// be settled again.
				if (!site.HideoutActive && record.ResettleDay < 0 && record.Stage != "chief")
				{
					// A camp waiting on its chief counts as settled even without a resettle day.
					problems.Add(what + " is abandoned with no day to be settled again");
				}

				if (record.Stage == "chief" && string.IsNullOrEmpty(record.ChiefUnitId))
				{
					problems.Add(what + " waits on a chief it does not have");
				}
			}

			// A party standing for a camp must be that camp's.
			foreach (Party party in state.Parties)
			{
				if (string.IsNullOrEmpty(party.HideoutGuardOf)
					|| party.State == PartyState.Destroyed
					|| party.State == PartyState.Disbanded)
				{
					continue;
				}

				if (gangs.Contains(party.Id))
				{
					continue;
				}

				Encounter fight = state.Encounters.Get(party.EncounterId);
				// A guard fighting a raid on its own camp is accepted even when no record names
				// it.
				if (fight != null && fight.Kind == EncounterKind.HideoutRaid && fight.HideoutId == party.HideoutGuardOf)
				{
					continue;
				}

				problems.Add("party " + party.Id + " guards " + party.HideoutGuardOf
					+ " but no camp knows it");
			}

			LegendsState legends = state.Legends;
			if (legends != null)
			{
				if (legends.Joined == null)
				{
					problems.Add("legends are missing their list");
				}
				else
				{
					foreach (string legendId in legends.Joined)
					{
						LegendDef legend = Legends.For(legendId);
						if (legend == null || !legend.Unique)
						{
							problems.Add("legend " + legendId + " joined but is no unique legend");
						}
					}
				}
			}

			// A find at a legend's place must be at a known place and hold
			// between none and three of each thing.
			List<DiscoverySite> sitesFound = state.Quests?.Sites ?? new List<DiscoverySite>();
			foreach (DiscoverySite have in sitesFound)
			{
				if (have == null || string.IsNullOrEmpty(have.LegendPlace))
				{
					continue;
				}

				// Only the place name is compared, so a site holding no legend place was skipped
				// above.
				if (!new List<string>(Legends.Places).Contains(have.LegendPlace))
				{
					problems.Add("site " + have.Id + " is the place of no known legend");
				}

				if (have.Stock == null)
				{
					problems.Add("site " + have.Id + " is missing its stock");
					continue;
				}

				foreach (System.Collections.Generic.KeyValuePair<string, int> item in have.Stock)
				{
					// Zero and three are both allowed.
					if (item.Value < 0 || item.Value > 3)
					{
						problems.Add("site " + have.Id + " holds " + item.Value + " " + item.Key);
					}
				}
			}

			return problems;
		}
	}
}
