/*
 * Checks the horse tables for consistency and returns one message per problem, leaving it to the
 * caller to act on them. It first walks each stored horse, tracking the largest numeric id suffix
 * in `highest` so that `NextHorseNumber` can be compared against it after the loop. Then it
 * matches each hero's mount against the horse table, using `riders` to catch a horse claimed
 * twice. Last, it checks the stud farms and market periods on their own. A missing horse, farm or
 * market table is read as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
	/// <summary>
	/// Checks the horses <see cref="ConsistencyValidator"/> can not: a horse
	/// kept with a party, stud farm or market that is not there, a stud farm
	/// that is not a sound village, a breed or a coat that is not real, or a
	/// horse carrying two riders.
	/// </summary>
	public static class HorseValidation
	{
		/// <summary>
		/// NaN fails every comparison, so a range test alone such as `v &lt; 0.0 || v &gt; 1.0`
		/// would let NaN pass; callers test this first.
		/// </summary>
		private static bool Finite(double v)
		{
			return !double.IsNaN(v) && !double.IsInfinity(v);
		}

		/// <summary>The problems found, empty when the horses are consistent.</summary>
		public static List<string> Check(CampaignState state)
		{
			List<string> problems = new List<string>();
			HorsesState world = state == null ? null : state.Horses;
			if (world == null)
			{
				// A save from before there were horses is simply horseless.
				return problems;
			}

			long highest = 0;
			foreach (KeyValuePair<string, HorseState> entry in world.Horses ?? new SortedDictionary<string, HorseState>(StringComparer.Ordinal))
			{
				HorseState horse = entry.Value;
				string what = "horse " + entry.Key;
				// The dictionary key, the horse's own id and the `horse.` prefix must all agree,
				// or the later checks are skipped for this entry.
				if (horse == null || horse.Id != entry.Key || !horse.Id.StartsWith("horse.", StringComparison.Ordinal))
				{
					problems.Add(what + " is malformed");
					continue;
				}

				long number;
				// `NumberStyles.None` takes digits only, so `horse.17` gives 17 while `horse.-3`,
				// `horse. 5` and a bare `horse.` fail.
				if (long.TryParse(horse.Id.Substring("horse.".Length), NumberStyles.None, CultureInfo.InvariantCulture, out number))
				{
					highest = Math.Max(highest, number);
				}
				else
				{
					problems.Add(what + " has an invalid id");
				}

				if (Horses.Breed(horse.BreedId) == null)
				{
					problems.Add(what + " has an unknown breed");
				}

				if (!string.IsNullOrEmpty(horse.CrossBreedId) && Horses.Breed(horse.CrossBreedId) == null)
				{
					problems.Add(what + " has an unknown cross breed");
				}

				if (string.IsNullOrWhiteSpace(horse.Name) || horse.Name.Length > 24)
				{
					problems.Add(what + " has an invalid name");
				}

				if (!Enum.IsDefined(typeof(HorseSex), horse.Sex) || !Enum.IsDefined(typeof(HorseInjury), horse.Injury) || !Enum.IsDefined(typeof(HorsePlace), horse.Place))
				{
					problems.Add(what + " has an invalid sex, injury or place");
				}

				if (horse.Coat < 0 || horse.Coat >= Horses.Coats.Length)
				{
					problems.Add(what + " has an invalid coat");
				}

				// Speed, manoeuvre, hit points and stamina must be above zero, but a charge of
				// exactly zero is allowed.
				if (new[] { horse.Speed, horse.Manoeuvre, horse.HitPoints, horse.Stamina }.Any(delegate(double v) { return !Finite(v) || v <= 0.0; })
					|| !Finite(horse.Charge) || horse.Charge < 0.0
					|| horse.Stamina > 100.0 || horse.Speed > 120.0
					|| horse.Manoeuvre > 120.0 || horse.Charge > 100.0
					|| horse.HitPoints > 800.0)
				{
					problems.Add(what + " has invalid qualities");
				}

				if (horse.Temperament < 0 || horse.Temperament > 100)
				{
					problems.Add(what + " has an invalid temperament");
				}

				if (!Finite(horse.Condition) || horse.Condition < 0.0 || horse.Condition > 1.0
					|| !Finite(horse.Fatigue) || horse.Fatigue < 0.0 || horse.Fatigue > 1.0)
				{
					problems.Add(what + " has an invalid condition or fatigue");
				}

				// `==` binds tighter than `!=`, so this reads (no injury) != (zero days). A horse
				// with no injury but 3 days gives true != false and is reported; so is an injured
				// horse with 0 days.
				if (horse.InjuryDays < 0 || horse.Injury == HorseInjury.None != (horse.InjuryDays == 0))
				{
					problems.Add(what + " has an invalid injury");
				}

				if (!Finite(horse.Experience) || horse.Experience < 0.0 || horse.Battles < 0)
				{
					problems.Add(what + " has invalid experience");
				}

				// A null bond table is reported but an empty one is not. When the hero table is
				// null, every bond names an unknown hero.
				if (horse.Bond == null || horse.Bond.Any(delegate(KeyValuePair<string, double> b) { return state.Heroes?.Get(b.Key) == null || !Finite(b.Value) || b.Value < 0.0 || b.Value > 100.0; }))
				{
					problems.Add(what + " has invalid bonds");
				}

				// A negative day means the horse is not pregnant.
				if (horse.PregnantSinceDay >= 0)
				{
					if (horse.Sex != HorseSex.Mare || horse.PregnantSinceDay > state.Clock.Day)
					{
						problems.Add(what + " has an invalid pregnancy");
					}
				}

				// Only a party, stud or market place has its `PlaceId` checked.
				switch (horse.Place)
				{
					case HorsePlace.Party:
						if (state.Parties?.Get(horse.PlaceId ?? "") == null)
						{
							problems.Add(what + " is with an unknown party");
						}
						break;
					case HorsePlace.Stud:
						if (world.StudFarms == null || !world.StudFarms.Any(delegate(StudFarmState f) { return f != null && f.SettlementId == horse.PlaceId; }))
						{
							problems.Add(what + " is at a stud farm you do not own");
						}
						break;
					case HorsePlace.Market:
						// A market horse needs both a known settlement and a market period entry
						// for that settlement.
						if (state.Settlements?.Get(horse.PlaceId ?? "") == null || world.MarketPeriods == null || !world.MarketPeriods.ContainsKey(horse.PlaceId))
						{
							problems.Add(what + " is for sale at an unknown market");
						}
						break;
				}
			}

			// With `horse.17` stored, a next number of 17 would reissue it and is reported. With
			// no horses stored, only a next number of zero or less is reported.
			if (world.NextHorseNumber <= highest)
			{
				problems.Add("the next horse id would repeat an existing horse");
			}

			HashSet<string> riders = new HashSet<string>(StringComparer.Ordinal);
			foreach (Hero hero in state.Heroes ?? new EntityTable<Hero>())
			{
				if (string.IsNullOrEmpty(hero?.MountId))
				{
					continue;
				}

				HorseState horse = null;
				// A horse up for sale can not be ridden. The first hero on a horse claims it in
				// `riders`, and each later hero on the same horse is reported.
				if (world.Horses == null || !world.Horses.TryGetValue(hero.MountId, out horse) || horse == null || horse.Place == HorsePlace.Market)
				{
					problems.Add("hero " + hero.Id + " rides an unknown horse");
				}
				else if (!riders.Add(hero.MountId))
				{
					problems.Add("horse " + hero.MountId + " has more than one rider");
				}
			}

			HashSet<string> farms = new HashSet<string>(StringComparer.Ordinal);
			foreach (StudFarmState farm in world.StudFarms ?? new List<StudFarmState>())
			{
				Settlement site = state.Settlements?.Get(farm?.SettlementId ?? "");
				// A farm must sit in a known village, appear once and have a non-negative price.
				// Any failure gives a single message.
				if (farm == null || site == null || site.Type != SettlementType.Village || !farms.Add(farm.SettlementId) || farm.PurchasePrice < 0)
				{
					problems.Add("stud farm " + (farm == null || farm.SettlementId == null ? "?" : farm.SettlementId) + " is invalid");
				}
			}

			foreach (KeyValuePair<string, long> period in world.MarketPeriods ?? new SortedDictionary<string, long>(StringComparer.Ordinal))
			{
				// Each period must belong to a known settlement and must not be negative.
				if (state.Settlements?.Get(period.Key) == null || period.Value < 0)
				{
					problems.Add("horse market " + period.Key + " is invalid");
				}
			}

			return problems;
		}
	}
}
