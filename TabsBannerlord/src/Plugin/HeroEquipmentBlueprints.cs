/*
 * Builds per-battle copies of TABS unit blueprints for combatants whose gear, look, health or
 * mount differ from their native unit, and keeps those copies alive until the battle lets them go.
 * Prepare calls Get for each combatant in the manifest that HasEquipment. Get checks the loadout,
 * finds donor blueprints through Resolve and DonorReason, clones the native blueprint, and grafts
 * hands, props, clothing, abilities, size, health and mount onto the clone. Each result is cached
 * per combatant id as a lease in _copies. Plain health changes go through Seasoned, and non-hero
 * changes go through a static cache shared by all instances. RetainSpawned and Dispose hand each
 * lease to the scene units using it before the session releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin {
  /// <summary>
  /// Each instance is single-use: once Dispose runs, Prepare and Get throw ObjectDisposedException,
  /// and the cached leases have already been released.
  /// </summary>
  internal sealed class HeroEquipmentBlueprints : IDisposable {
    /// <summary>
    /// Reflection handles on the blueprint's private per-hand database ids. Every hand swap below
    /// sets the affected hand's id to DatabaseID.DefaultUnassignedID. DonorReason rejects weapon
    /// and shield items when either lookup returned null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RightWeaponId =
      AccessTools.Field(typeof(UnitBlueprint), "m_rightWeaponDatabaseId");
    private static readonly System.Reflection.FieldInfo LeftWeaponId =
      AccessTools.Field(typeof(UnitBlueprint), "m_leftWeaponDatabaseId");
    /// <summary>
    /// Source of unit definitions, owned items, hero health bonuses and battle health multipliers
    /// for every copy built here.
    /// </summary>
    private readonly Campaign _campaign;
    /// <summary>
    /// One lease per Combatant.Id. Get and Seasoned return the cached blueprint on a repeat call,
    /// so a later loadout change for the same id is not picked up until Dispose clears the map.
    /// </summary>
    private readonly Dictionary<int, EquipmentBlueprintLease> _copies =
      new Dictionary<int, EquipmentBlueprintLease>();
    private bool _disposed;
    /// <summary>
    /// Static and only ever added to in this class, so each missing wardrobe piece id is warned
    /// about once for the life of the process, across all instances.
    /// </summary>
    private static readonly HashSet<string> MissingPiecesLogged =
      new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Shared across instances and keyed by source blueprint and toughness. Copies stored here are
    /// not put in leases, so Dispose does not release them and later battles reuse them.
    /// </summary>
    private static readonly Dictionary<string, UnitBlueprint> ToughenedCopies =
      new Dictionary<string, UnitBlueprint>(StringComparer.Ordinal);

    public HeroEquipmentBlueprints(Campaign campaign) { _campaign = campaign; }

    // Customised women change the body rig, which the shared loadout
    // blueprints cannot represent: each of those combatants gets its own
    // copy through the equipment path.
    public static bool HasEquipment(Combatant combatant) {
      // Looks are judged against the plugin's current campaign, which is null when no plugin
      // instance exists.
      return HasGear(combatant) || FemaleLooks.Changes(combatant, BannerlordPlugin.Instance?.Campaign);
    }

    // Whether this combatant has anything its native blueprint does not.
    private static bool HasGear(Combatant combatant) {
      // The null-conditional chain makes a null combatant or null loadout count as no overrides.
      if (combatant?.Loadout?.HasOverrides == true) return true;
      // A mounted hero always has blueprint objects to retain, even at full
      // health, so their lifetime is battle-owned like every other surface.
      return combatant?.IsHero == true && combatant.Mount != null;
    }

    /// <summary>
    /// Returns an empty string when the item can be used, otherwise a player-facing reason. The
    /// checks run in a fixed order: wardrobe piece ids first, then crafted owned items, then
    /// catalogue donors. Any exception becomes a message instead of propagating.
    /// </summary>
    public static string AvailabilityReason(Campaign campaign, string itemId) {
      try {
        // A wardrobe piece is available exactly when the catalogue reader finds its item; the
        // campaign only supplies a display name.
        if (Wardrobe.IsPieceId(itemId)) {
          return WardrobeCatalogueReader.Item(itemId) != null
            ? "" : (campaign?.ClothingPiece(itemId)?.Name ?? "This piece") + " is not installed.";
        }
        // Crafted items can only be resolved through campaign state. Without a campaign the id
        // falls through to the catalogue donor check.
        CraftedWeaponState crafted = campaign == null
          ? null : OwnedItems.Resolve(campaign.State, itemId)?.Crafted;
        if (crafted != null) return CraftedWeaponTemplates.AvailabilityReason(campaign, crafted.Class);
        return DonorReason(campaign, itemId, out _);
      } catch (Exception error) { return "Equipment is unavailable: " + error.Message; }
    }

    /// <summary>
    /// Runs its checks from general to specific and returns the first failure, or an empty string.
    /// The donor out value is set as soon as the source blueprint is looked up, and it stays set
    /// when a later check fails. Callers must test the reason before using the donor, as Resolve
    /// and PreviewAppearance do.
    /// </summary>
    private static string DonorReason(Campaign campaign, string itemId, out UnitBlueprint donor) {
      donor = null;
      EquipmentDef item = EquipmentCatalog.Find(itemId);
      if (item == null) return "Unknown equipment.";
      if (campaign == null || !TabsAdapter.DatabaseReady) return "The unit database is still loading.";
      var sourceUnit = campaign.UnitDef(item.SourceUnitId);
      if (sourceUnit == null) return item.Name + " has no registered source unit.";
      donor = TabsAdapter.Blueprint(sourceUnit.TabsUnitId);
      if (donor == null || donor.UnitBase == null) return item.Name + " is not installed.";
      // Donors that ride or spawn riders are refused, because the copy grafts single-body humanoid
      // pieces.
      if (donor.Mount != null || (donor.UnitRiders != null && donor.UnitRiders.Length > 0)) return item.Name + " cannot be used as humanoid equipment.";
      if (item.Slot == EquipmentSlot.Weapon || item.Slot == EquipmentSlot.Shield) {
        if (RightWeaponId == null || LeftWeaponId == null)
          return "This TABS version does not support equipment hand overrides.";
        if (donor.RightWeapon == null && donor.LeftWeapon == null)
          return item.Name + " has no installed weapons.";
        if (item.Hand == EquipmentHand.Main && donor.RightWeapon == null)
          return item.Name + ": its troop has no main-hand weapon.";
        if (item.Hand == EquipmentHand.Off && donor.LeftWeapon == null)
          return item.Name + ": its troop carries no shield.";
        // The hand decides which placement is checked. Main checks only the right-hand data, Off
        // checks only the left, and any other hand value checks right first, then left if the
        // right passed.
        string reason = item.Hand == EquipmentHand.Off
          ? "" : PropDataReason(donor.RightWeaponData);
        if (reason.Length == 0 && item.Hand != EquipmentHand.Main)
          reason = PropDataReason(donor.LeftWeaponData);
        if (reason.Length > 0) return item.Name + ": " + reason;
        if (float.IsNaN(donor.weaponSeparation) || float.IsInfinity(donor.weaponSeparation))
          return item.Name + " has invalid weapon placement data.";
      } else {
        // Outfit donors need at least one prop, and every prop must be non-null and carry a
        // CharacterItem, which Dress later reads for its gear slot.
        GameObject[] props = donor.m_props;
        if (props == null || props.Length == 0 || props.Any(p =>
             p == null || p.GetComponent<CharacterItem>() == null)) {
          return item.Name + " has missing outfit pieces.";
        }
        // A null data array counts as empty, so only the props test above can reject a donor with
        // no data.
        foreach (PropItemData data in donor.m_propData ?? new PropItemData[0]) {
          string reason = PropDataReason(data);
          if (reason.Length > 0) return item.Name + ": " + reason;
        }
      }
      return "";
    }

    /// <summary>
    /// True only when none of the three components is NaN or infinite.
    /// </summary>
    private static bool Finite(Vector3 value) {
      return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
        && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
        && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Null data passes. Colours are checked pairwise up to the shorter of the two arrays. Only
    /// team-colour entries with a non-negative index are bounds-checked against the palette; for
    /// example, index 3 against a palette holding three team colours fails because 3 &gt;= 3.
    /// </summary>
    private static string PropDataReason(PropItemData data) {
      if (data == null) return "";
      if (!Finite(data.m_positionOffset) || !Finite(data.m_scale))
        return "invalid equipment placement data.";
      int[] colors = data.m_colors ?? new int[0];
      bool[] teamColors = data.m_isTeamColor ?? new bool[0];
      for (int i = 0; i < Math.Min(colors.Length, teamColors.Length); i += 1) {
        if (teamColors[i] && colors[i] >= 0) {
          // The palette is fetched only when a team-colour entry actually needs checking.
          UnitEditorColorPalette palette =
            DM.ContentDatabase.Instance().GetUnitEditorColorPalette();
          if (palette == null || palette.TeamColors == null
              || colors[i] >= palette.TeamColors.Length) {
            return "invalid equipment team colours.";
          }
        }
      }
      return "";
    }

    /// <summary>
    /// Non-heroes go to the shared Toughened cache. A hero gets a private copy in _copies only when
    /// there is a bonus or a multiplier to apply. Example: health 100, bonus 0.2 and multiplier 1.5
    /// give 100 × 1.2 × 1.5 = 180.
    /// </summary>
    private UnitBlueprint Seasoned(Combatant combatant, UnitBlueprint original, float bonus) {
      float multiplier = (float)_campaign.BattleHealthMultiplier(combatant);
      if (!combatant.IsHero) return Toughened(original, multiplier);
      // A multiplier within 0.0001 of 1 counts as 1. Null, mounted and rider-spawning blueprints
      // come back unchanged, with no health change at all.
      if ((bonus <= 0f && Math.Abs(multiplier - 1f) < 0.0001f)
          || original == null || original.UnitBase == null || original.Mount != null
          || (original.UnitRiders != null && original.UnitRiders.Length > 0)) return original;
      EquipmentBlueprintLease copied;
      // A repeat call returns the first copy, even if the bonus or multiplier has changed since.
      if (_copies.TryGetValue(combatant.Id, out copied)) return copied.Blueprint;
      UnitBlueprint seasoned = UnityEngine.Object.Instantiate(original);
      seasoned.name = "Bannerlord seasoned " + combatant.HeroId;
      // These flags keep the clone from being dropped by unused-asset unloading and from being
      // saved with a scene.
      seasoned.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;
      seasoned.health = original.health * (1f + bonus) * multiplier;
      _copies[combatant.Id] = new EquipmentBlueprintLease(seasoned);
      return seasoned;
    }

    /// <summary>
    /// The cache key joins the source's instance id with the toughness rounded to three decimals in
    /// invariant culture. For example, id 1234 with toughness 1.25 and with 1.2504 both give
    /// "1234|1.25", so they share whichever copy was built first.
    /// </summary>
    private static UnitBlueprint Toughened(UnitBlueprint original, float toughness) {
      if (Math.Abs(toughness - 1f) < 0.0001f || original == null || original.UnitBase == null
          || original.Mount != null || (original.UnitRiders != null && original.UnitRiders.Length > 0)) {
        return original;
      }
      string key = original.GetInstanceID().ToString() + "|" + toughness.ToString("0.###",
        System.Globalization.CultureInfo.InvariantCulture);
      UnitBlueprint cached;
      // A destroyed cached copy compares equal to null under Unity's object equality, so it is
      // rebuilt and its key overwritten.
      if (ToughenedCopies.TryGetValue(key, out cached) && cached != null) return cached;
      UnitBlueprint tougher = UnityEngine.Object.Instantiate(original);
      tougher.name = "Bannerlord toughened " + original.name;
      tougher.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;
      tougher.health = original.health * toughness;
      ToughenedCopies[key] = tougher;
      return tougher;
    }

    /// <summary>
    /// Builds every equipment copy before the battle, so invalid loadouts fail early. Any failure
    /// disposes the whole instance, releasing the copies already built, and then rethrows.
    /// </summary>
    public void Prepare(BattleManifest manifest) {
      if (_disposed) throw new ObjectDisposedException(nameof(HeroEquipmentBlueprints));
      try {
        // Combatants without equipment are skipped here; their seasoned blueprints are made lazily
        // when Get is called for them.
        foreach (Combatant combatant in manifest.Combatants.Where(HasEquipment)) Get(combatant);
      } catch {
        Dispose();
        throw;
      }
    }

    /// <summary>
    /// Returns the blueprint to spawn, in three tiers: no equipment goes to Seasoned; a look-only
    /// change on an unsuitable base also goes to Seasoned; everything else gets a fully grafted
    /// copy. Every incompatible selection in the last tier throws InvalidOperationException.
    /// </summary>
    public UnitBlueprint Get(Combatant combatant) {
      if (_disposed) throw new ObjectDisposedException(nameof(HeroEquipmentBlueprints));
      UnitDef source = _campaign.UnitDef(combatant.UnitId);
      UnitBlueprint baseBlueprint = source == null ? null : TabsAdapter.Blueprint(source.TabsUnitId);
      // The hero bonus is clamped at zero, so a negative campaign value never lowers health;
      // non-heroes get no bonus.
      float bonus = combatant.IsHero
        ? (float)Math.Max(0, _campaign.HeroBattleHealthBonus(combatant.HeroId)) : 0f;
      // Without gear overrides or a changed look, the native archetype
      // is the answer.
      if (!HasEquipment(combatant)) return Seasoned(combatant, baseBlueprint, bonus);
      // The female hero is only looked up when the look actually changes, and it drives the look
      // and voice steps further down.
      Hero female = FemaleLooks.Changes(combatant, _campaign)
        ? FemaleLooks.HeroOf(combatant, _campaign) : null;
      // A look-only change degrades gracefully: when the base cannot be dressed, the combatant
      // keeps a seasoned native blueprint instead of throwing.
      if (!HasGear(combatant)) {
        if (baseBlueprint == null || baseBlueprint.UnitBase == null
            || baseBlueprint.Mount != null || (baseBlueprint.UnitRiders != null && baseBlueprint.UnitRiders.Length > 0)
            || !Campaign.SupportsWardrobe(source)) {
          return Seasoned(combatant, baseBlueprint, bonus);
        }
      }
      // A null loadout acts as an empty one, which matters for combatants that reach here through
      // looks alone.
      HeroEquipmentState loadout = combatant.Loadout ?? new HeroEquipmentState();
      bool overridesKit = !string.IsNullOrEmpty(loadout.WeaponId) || !string.IsNullOrEmpty(loadout.OutfitId);
      // Non-heroes are only customised for looks. Weapon or outfit overrides also need an
      // archetype the catalogue supports, and every path needs wardrobe support.
      if ((!combatant.IsHero && female == null)
          || (overridesKit && !EquipmentCatalog.SupportsArchetype(source))
          || !Campaign.SupportsWardrobe(source)) {
        throw new InvalidOperationException("This hero's archetype cannot use equipment overrides.");
      }
      if (baseBlueprint == null || baseBlueprint.UnitBase == null || baseBlueprint.Mount != null
          || (baseBlueprint.UnitRiders != null && baseBlueprint.UnitRiders.Length > 0)) {
        throw new InvalidOperationException("The equipped hero's native archetype is unavailable or incompatible.");
      }
      EquipmentBlueprintLease existing;
      // The checks above run again on every call, but a built copy is returned unchanged after
      // them.
      if (_copies.TryGetValue(combatant.Id, out existing)) return existing.Blueprint;
      // A crafted weapon takes priority: the catalogue kit is only resolved when the weapon id is
      // not a crafted item.
      var forgedWeapon = OwnedItems.Resolve(_campaign.State, loadout.WeaponId)?.Crafted;
      UnitBlueprint overriddenWeapon = forgedWeapon == null ? Resolve(loadout.WeaponId, EquipmentSlot.Weapon) : null;
      var ownedShield = OwnedItems.Resolve(_campaign.State, loadout.ShieldId);
      var forgedShield = ownedShield?.Crafted;
      // A crafted item in the shield slot is split by its class: off-hand classes become a
      // sidearm, and anything else is treated as a shield.
      var sidearm = forgedShield != null && Smithing.ClassDef(forgedShield.Class).OffHand ? forgedShield : null;
      var shield = sidearm == null ? forgedShield : null;
      // Catalogue items in the shield slot are resolved by kind. Off-hand weapon kits resolve
      // against the Weapon slot, and shields resolve against the Shield slot.
      UnitBlueprint overriddenOffHand = ownedShield != null && ownedShield.Kind == OwnedItemKind.WeaponKit
        && EquipmentCatalog.OffHandKit(ownedShield.Kit) ? Resolve(loadout.ShieldId, EquipmentSlot.Weapon) : null;
      UnitBlueprint overriddenShield = ownedShield != null && ownedShield.Kind == OwnedItemKind.Shield
        ? Resolve(loadout.ShieldId, EquipmentSlot.Shield) : null;
      // A crafted item in the ammo slot; CraftedWeaponTemplates.Build receives it along with the
      // forged weapon.
      var title = OwnedItems.Resolve(_campaign.State, loadout.AmmoId)?.Crafted;
      // A non-empty shield id must become one of four off-hand forms. A crafted non-off-hand item
      // passes only if its class is melee and not both-handed.
      if (!string.IsNullOrEmpty(loadout.ShieldId) && overriddenShield == null
          && overriddenOffHand == null && sidearm == null
          && (shield == null || Smithing.ClassDef(shield.Class).Family != WeaponFamily.Melee || Smithing.ClassDef(shield.Class).BothHands)) {
        throw new InvalidOperationException(
          "The hero's off hand holds neither a shield nor a one-handed weapon.");
      }
      // These two-hand conflicts are checked only against a forged main weapon.
      if ((sidearm != null || overriddenOffHand != null) && forgedWeapon != null
          && Smithing.ClassDef(forgedWeapon.Class).BothHands) {
        throw new InvalidOperationException(
          "A second weapon cannot be carried with a weapon that needs both hands.");
      }
      if (shield != null && forgedWeapon != null
          && Smithing.ClassDef(forgedWeapon.Class).BothHands) {
        throw new InvalidOperationException(
          "A shield cannot be carried with a weapon that needs both hands.");
      }
      if (title != null && (forgedWeapon == null || !Smithing.ClassDef(forgedWeapon.Class).Launcher)) {
        throw new InvalidOperationException(
          "Forged ammunition needs a forged bow or crossbow.");
      }
      // Resolve also throws here when the id names an item in another slot or a donor that fails
      // DonorReason.
      UnitBlueprint overriddenOutfit = Resolve(loadout.OutfitId, EquipmentSlot.Outfit);
      if (forgedWeapon != null && Smithing.ClassDef(forgedWeapon.Class).Role != source.Role)
        throw new InvalidOperationException("Forged weapons must match the hero's infantry or ranged archetype.");
      // Every donor must share the native unit's rig type, because pieces built for another rig
      // cannot sit on this body.
      Unit original = baseBlueprint.UnitBase.GetComponent<Unit>();
      if (original == null || (overriddenWeapon != null && !SameRig(original, overriddenWeapon))
          || (overriddenOutfit != null && !SameRig(original, overriddenOutfit))
          || (overriddenShield != null && !SameRig(original, overriddenShield))
          || (overriddenOffHand != null && !SameRig(original, overriddenOffHand))) {
        throw new InvalidOperationException("The selected equipment does not fit this hero's native body rig.");
      }
      // A catalogue weapon kit must come from a source unit with the same role as the hero's unit.
      if (overriddenWeapon != null
          && _campaign.UnitDef(EquipmentCatalog.Find(
                 combatant.Loadout.WeaponId).SourceUnitId).Role != source.Role)
        throw new InvalidOperationException("Weapon kits must match the hero's infantry or ranged archetype.");
      // These locals are declared outside the try so the catch can destroy whatever was partly
      // built.
      UnitBlueprint copy = null;
      UnitBlueprint mountCopy = null;
      CraftedWeaponTemplates.Template forgedTemplate = null;
      CraftedWeaponTemplates.Template shieldTemplate = null;
      CraftedWeaponTemplates.Template sidearmTemplate = null;
      try {
        copy = UnityEngine.Object.Instantiate(baseBlueprint);
        copy.name = "Bannerlord equipment " + combatant.HeroId;
        copy.hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;
        // Hand placement is rebuilt with CopyData, so later edits write to new data objects
        // instead of anything the base blueprint references.
        copy.RightWeaponData = CopyData(baseBlueprint.RightWeaponData);
        copy.LeftWeaponData = CopyData(baseBlueprint.LeftWeaponData);
        copy.rightProjectile = baseBlueprint.rightProjectile;
        copy.leftProjectile = baseBlueprint.leftProjectile;
        // Props come from the outfit donor when one is worn, otherwise from the base. Clothing is
        // applied right after, so its slot pieces replace whichever set was copied.
        CopyProps(copy, overriddenOutfit ?? baseBlueprint);
        ApplyClothing(copy, loadout);
        if (female != null) {
          // Apply takes the arrays by ref and may replace them, so the results are written back to
          // the copy afterwards.
          GameObject[] personals = copy.m_props;
          PropItemData[] personalData = copy.m_propData;
          FemaleLooks.Apply(female, baseBlueprint, combatant.UnitId, source.TabsUnitId,
            loadout, ref personals, ref personalData);
          copy.m_props = personals;
          copy.m_propData = personalData;
          FemaleLooks.ApplyVoice(copy, female, combatant.UnitId, source.TabsUnitId, loadout);
        }
        // Copied so the added abilities never change the donor's own list.
        copy.objectsToSpawnAsChildren = (baseBlueprint.objectsToSpawnAsChildren ?? new GameObject[0]).ToArray();
        // Runs after the child list is copied, so new abilities only extend the copy's own array.
        AddAbilities(copy, loadout, combatant.HeroId);
        if (overriddenWeapon != null) {
          // A main-hand kit replaces only the right hand. Any other kit replaces both hands, along
          // with grip, scale and separation.
          if (EquipmentCatalog.Find(loadout.WeaponId).Hand == EquipmentHand.Main) CopyMainHand(copy, overriddenWeapon);
          else CopyWeapons(copy, overriddenWeapon);
        }
        if (forgedWeapon != null) {
          forgedTemplate = CraftedWeaponTemplates.Build(_campaign, forgedWeapon, title);
          ApplyForged(copy, forgedTemplate, Smithing.ClassDef(forgedWeapon.Class));
        }
        // The off hand is set after ApplyForged, so a shield or sidearm chosen alongside a thrown
        // forged weapon ends up in the left hand after ApplyForged clears it. When several options
        // apply, the order of preference is crafted shield, catalogue shield, crafted sidearm,
        // off-hand kit.
        if (shield != null) {
          shieldTemplate = CraftedWeaponTemplates.Build(_campaign, shield, null);
          ApplyShield(copy, shieldTemplate);
        } else if (overriddenShield != null) CopyOffHand(copy, overriddenShield);
        else if (sidearm != null) {
          sidearmTemplate = CraftedWeaponTemplates.Build(_campaign, sidearm, null);
          // The sidearm takes its placement from the template donor's right-hand data, since the
          // weapon was built for a main hand.
          ApplyOffHandWeapon(copy, sidearmTemplate.Weapon, sidearmTemplate.Donor.RightWeaponData);
        } else if (overriddenOffHand != null) ApplyOffHandWeapon(copy, overriddenOffHand.RightWeapon, overriddenOffHand.RightWeaponData);
        // A worn kit brings its own body part visibility.
        if (overriddenOutfit != null) CopyBodyVisibility(copy, overriddenOutfit);
        ApplySize(copy, baseBlueprint, loadout.Size);
        // Health is recomputed from the base blueprint. Example: 100 × (1 + 0.2) × 1.5 = 180, and
        // a mount rider bonus of 0.1 below raises it to 198.
        copy.health = baseBlueprint.health * (1f + bonus) * (float)_campaign.BattleHealthMultiplier(combatant);
        // A final check covers every prop and both hands after all the grafting, so a bad
        // placement from any source aborts the build.
        foreach (PropItemData data in copy.m_propData
            .Concat(new[] { copy.RightWeaponData, copy.LeftWeaponData })) {
          var reason = PropDataReason(data);
          if (reason.Length > 0) throw new InvalidOperationException("The equipped hero has " + reason);
        }
        // A horse that cannot be built does not fail the hero; it is logged and the hero fights on
        // foot.
        if (combatant.Mount != null) {
          var reason = HorseBlueprints.AvailabilityReason();
          if (reason.Length == 0) {
            mountCopy = HorseBlueprints.Build(combatant.Mount, combatant.HeroId);
            copy.Mount = mountCopy;
            if (combatant.Mount.RiderHealthBonus > 0) copy.health *= 1f + (float)combatant.Mount.RiderHealthBonus;
          } else {
            BannerlordPlugin.Instance?.Log.LogWarning(
                "[horses] " + combatant.HeroId + " fights on foot: " + reason);
          }
        }
        // The lease owns the copy, the mount and every object the templates made, so releasing it
        // frees them together.
        var result = new EquipmentBlueprintLease(copy) { Mount = mountCopy };
        if (mountCopy != null) result.Owned.Add(mountCopy);
        if (forgedTemplate != null) result.Owned.AddRange(forgedTemplate.Owned);
        if (shieldTemplate != null) result.Owned.AddRange(shieldTemplate.Owned);
        if (sidearmTemplate != null) result.Owned.AddRange(sidearmTemplate.Owned);
        // Add would throw on an existing id, which the cache check earlier in this method rules
        // out. Either way the catch destroys the objects made so far.
        _copies.Add(combatant.Id, result);
        return copy;
      } catch {
        if (copy != null) UnityEngine.Object.Destroy(copy);
        if (mountCopy != null) UnityEngine.Object.Destroy(mountCopy);
        if (forgedTemplate != null) foreach (UnityEngine.Object made in forgedTemplate.Owned) if (made != null) UnityEngine.Object.Destroy(made);
        if (shieldTemplate != null) foreach (UnityEngine.Object made in shieldTemplate.Owned) if (made != null) UnityEngine.Object.Destroy(made);
        if (sidearmTemplate != null) foreach (UnityEngine.Object made in sidearmTemplate.Owned) if (made != null) UnityEngine.Object.Destroy(made);
        throw;
      }
    }

    // Ability prefabs the hero has learned ride along as children spawned
    // with the unit; missing ones are skipped.
    private static void AddAbilities(
        UnitBlueprint copy,
        HeroEquipmentState loadout,
        string heroId) {
      // A null or empty ability list leaves the spawned children as copied from the base.
      var abilities = loadout?.Abilities;
      if (abilities == null || abilities.Count == 0) return;
      var children = copy.objectsToSpawnAsChildren.ToList();
      foreach (string id in abilities) {
        // Unlike missing clothing, a missing ability is warned about on every build.
        GameObject gesture = AbilityCatalogueReader.Prefab(id);
        if (gesture == null) {
          BannerlordPlugin.Instance?.Log.LogWarning(
              "[abilities] " + heroId + " fights without " + id + ": it is not installed.");
          continue;
        }
        // Prefabs already spawned by the base, or listed twice, are added only once.
        if (!children.Contains(gesture)) children.Add(gesture);
      }
      copy.objectsToSpawnAsChildren = children.ToArray();
    }

    // A champion fights in kit that belongs to another troop: validated
    // before it is spliced over the donor in one slot group.
    private UnitBlueprint Resolve(string itemId, EquipmentSlot expectedSlot) {
      // An empty id means the slot is not overridden.
      if (string.IsNullOrEmpty(itemId)) return null;
      EquipmentDef item = EquipmentCatalog.Find(itemId);
      if (item == null || item.Slot != expectedSlot)
        throw new InvalidOperationException("The hero has an invalid equipment slot.");
      // The reason is checked before the donor is returned, because DonorReason can set a donor
      // and still fail.
      var reason = DonorReason(_campaign, itemId, out UnitBlueprint donor);
      if (reason.Length > 0) throw new InvalidOperationException(reason);
      return donor;
    }

    // Native blueprints build the unit's movement, body model, and tunic
    // layers together; a donor from another lineage cannot be grafted.
    private static bool SameRig(Unit original, UnitBlueprint donor) {
      // The donor's UnitBase has already passed DonorReason's check, so only the Unit component
      // can be missing here.
      Unit source = donor.UnitBase.GetComponent<Unit>();
      return source != null && original.RigType == source.RigType;
    }

    /// <summary>
    /// A null source becomes a default PropItemData, so copies always hold hand data. The colour
    /// arrays are cloned so that Dress can resize and edit them without touching the source.
    /// </summary>
    private static PropItemData CopyData(PropItemData source) {
      if (source == null) return new PropItemData();
      return new PropItemData {
        m_positionOffset = source.m_positionOffset,
        m_scale = source.m_scale,
        m_equip = source.m_equip,
        m_colors = (source.m_colors ?? new int[0]).ToArray(),
        m_isTeamColor = (source.m_isTeamColor ?? new bool[0]).ToArray()
      };
    }

    // For weapon slots every hand is replaced, not just the first one.
    private static void CopyWeapons(UnitBlueprint target, UnitBlueprint source) {
      RightWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
      LeftWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
      target.RightWeapon = source.RightWeapon;
      target.LeftWeapon = source.LeftWeapon;
      target.RightWeaponData = CopyData(source.RightWeaponData);
      target.LeftWeaponData = CopyData(source.LeftWeaponData);
      target.rightProjectile = source.rightProjectile;
      target.leftProjectile = source.leftProjectile;
      // Grip, weapon scale and hand separation follow the donor, because both hands now come from
      // it.
      target.holdinigWithTwoHands = source.holdinigWithTwoHands;
      target.scaleWeapons = source.scaleWeapons;
      target.weaponSeparation = source.weaponSeparation;
    }

    /// <summary>
    /// Only the right hand changes; the base keeps its left hand, weapon scale and separation.
    /// </summary>
    private static void CopyMainHand(UnitBlueprint target, UnitBlueprint source) {
      RightWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
      target.RightWeapon = source.RightWeapon;
      target.RightWeaponData = CopyData(source.RightWeaponData);
      target.rightProjectile = source.rightProjectile;
      target.holdinigWithTwoHands = source.holdinigWithTwoHands;
    }

    private static void CopyOffHand(UnitBlueprint target, UnitBlueprint source) {
      LeftWeaponId.SetValue(target, DatabaseID.DefaultUnassignedID);
      target.LeftWeapon = source.LeftWeapon;
      target.LeftWeaponData = CopyData(source.LeftWeaponData);
      // The left projectile is cleared, so the off hand does not keep the base's projectile.
      target.leftProjectile = null;
    }

    /// <summary>
    /// Data is aligned to the prop count: extra entries are dropped and missing ones padded.
    /// Example: 3 props and 2 data entries give a default third entry.
    /// </summary>
    private static void CopyProps(UnitBlueprint target, UnitBlueprint source) {
      target.m_props = (source.m_props ?? new GameObject[0]).ToArray();
      PropItemData[] data = source.m_propData ?? new PropItemData[0];
      target.m_propData = Enumerable.Range(0, target.m_props.Length).Select(i =>
        CopyData(i < data.Length ? data[i] : null)).ToArray();
    }

    // Bannerlord's own clothing replaces whole slots over the donor
    // troop's gear: the native set turns off, the picked pieces turn on.
    private static void ApplyClothing(UnitBlueprint copy, HeroEquipmentState loadout) {
      // Without clothing the copied props stay exactly as they are.
      if (loadout.Clothing == null || loadout.Clothing.Count == 0) return;
      Dress(copy.m_props, copy.m_propData, loadout, out GameObject[] props,
        out PropItemData[] data);
      copy.m_props = props;
      copy.m_propData = data;
    }

    // The animated root for forms that spawn children (riders).
    internal static UnitBlueprint PersonOf(UnitBlueprint blueprint) {
      // Returns the first rider that has a UnitBase, or the blueprint itself when there are no
      // riders or none qualifies.
      UnitBlueprint[] riders = blueprint?.UnitRiders;
      if (riders == null) return blueprint;
      foreach (UnitBlueprint rider in riders) {
        if (rider != null && rider.UnitBase != null) return rider;
      }
      return blueprint;
    }

    // The picker's preview: a hero's troop dressed in the clothing a
    // draft selects, read-only on the catalogue donor's own arrays.
    internal static UnitBlueprint PreviewAppearance(
        Campaign campaign, Hero hero,
        out GameObject[] props, out PropItemData[] data) {
      // Throws instead of returning a reason. When no campaign is given, the unit comes from the
      // plugin's content registry, and outfit overrides are ignored.
      if (!TabsAdapter.DatabaseReady)
        throw new InvalidOperationException("The unit database is still loading.");
      UnitDef unit = campaign != null
        ? campaign.UnitDef(hero.UnitId)
        : BannerlordPlugin.Instance?.Content?.Units.Get(hero.UnitId ?? "");
      UnitBlueprint original = PersonOf(unit == null ? null : TabsAdapter.Blueprint(unit.TabsUnitId));
      if (original == null || original.UnitBase == null)
        throw new InvalidOperationException("This hero's TABS unit is not installed.");
      HeroEquipmentState loadout = hero.Loadout ?? new HeroEquipmentState();
      // An outfit override previews like worn clothing.
      UnitBlueprint donor = original;
      if (!string.IsNullOrEmpty(loadout.OutfitId) && campaign != null) {
        UnitBlueprint overridden;
        var reason = DonorReason(campaign, loadout.OutfitId, out overridden);
        if (reason.Length > 0) throw new InvalidOperationException(reason);
        donor = overridden;
      }
      // The donor's prop array is copied and its data rebuilt with CopyData, so dressing and
      // FemaleLooks work on new arrays.
      GameObject[] sourceProps = (donor.m_props ?? new GameObject[0]).ToArray();
      PropItemData[] sourceData = donor.m_propData ?? new PropItemData[0];
      PropItemData[] dressData = Enumerable.Range(0, sourceProps.Length).Select(i =>
        CopyData(i < sourceData.Length ? sourceData[i] : null)).ToArray();
      if (loadout.Clothing == null || loadout.Clothing.Count == 0) {
        props = sourceProps;
        data = dressData;
      } else {
        Dress(sourceProps, dressData, loadout, out props, out data);
      }
      // unit is non-null here, because a null unit would have made original null and thrown above.
      // Unlike Get, the look is applied for every hero, and the troop blueprint is returned, not
      // the outfit donor.
      FemaleLooks.Apply(hero, original, hero.UnitId, unit.TabsUnitId, loadout, ref props, ref data);
      return original;
    }

    // Worn or saved look only: slot pieces come off their native set and
    // on from the palette, freestanding pieces ride along untouched.
    private static void Dress(
        GameObject[] sourceProps, PropItemData[] sourceData, HeroEquipmentState loadout,
        out GameObject[] dressedProps, out PropItemData[] dressedData) {
      // Two passes: keep every native prop whose slot is not taken by the loadout, then append the
      // worn pieces.
      GameObject[] All_Props = (sourceProps ?? new GameObject[0]);
      PropItemData[] all_Data = sourceData ?? new PropItemData[0];
      List<GameObject> kept = new List<GameObject>();
      List<PropItemData> keptData = new List<PropItemData>();
      for (int i = 0; i < All_Props.Length; i++) {
        CharacterItem item = All_Props[i] == null ? null : All_Props[i].GetComponent<CharacterItem>();
        // Only gear types 0 through 9 are mapped to a clothing slot key; any other value, or a
        // prop without a CharacterItem, is freestanding and always kept.
        int t = item == null ? -1 : (int)item.GearT;
        // A prop is dropped when its slot has any loadout entry, including a bare one, so a bare
        // entry empties the slot.
        if (t < 0 || t > 9 || !loadout.Clothing.ContainsKey(
            Wardrobe.SlotKey((ClothingSlot)t))) {
          kept.Add(All_Props[i]);
          keptData.Add(i < all_Data.Length ? all_Data[i] : CopyData(null));
        }
      }
      foreach (var worn in loadout.Clothing) {
        WornClothingState clothing = worn.Value;
        // Bare or empty entries add nothing after their slot was cleared above.
        if (clothing == null || clothing.Bare || string.IsNullOrEmpty(clothing.PieceId)) continue;
        CharacterItem piece = WardrobeCatalogueReader.Item(clothing.PieceId);
        if (piece == null) {
          // Logged once per missing piece.
          if (MissingPiecesLogged.Add(clothing.PieceId))
            BannerlordPlugin.Instance?.Log.LogWarning("[wardrobe] " + clothing.PieceId
              + " is not installed; its slot stays bare.");
          continue;
        }
        PropItemData data = CopyData(piece.PropData);
        // A zero scale from the catalogue piece is replaced with one, so the piece stays visible.
        if (data.m_scale == Vector3.zero) data.m_scale = Vector3.one;
        List<int> palette = clothing.Colors ?? new List<int>();
        // Colours are padded with -1 up to the palette length. Example: a piece with 2 colours and
        // a 4-entry palette gets indices 2 and 3 set to -1 before the palette is applied.
        if (data.m_colors.Length < palette.Count) {
          int previous = data.m_colors.Length;
          Array.Resize(ref data.m_colors, palette.Count);
          for (int i = previous; i < data.m_colors.Length; i++) data.m_colors[i] = -1;
        }
        // Team-colour flags are padded with false to match, keeping both arrays the same length
        // for PropDataReason.
        if (data.m_isTeamColor.Length < data.m_colors.Length) {
          Array.Resize(ref data.m_isTeamColor, data.m_colors.Length);
        }
        for (int c = 0; c < palette.Count; c++) {
          // -1 keeps the piece's own colour; any other value sets an explicit colour and turns
          // team colouring off for that index.
          if (palette[c] != -1) {
            data.m_colors[c] = palette[c];
            data.m_isTeamColor[c] = false;
          }
        }
        // Worn pieces come after the kept props, in the clothing dictionary's enumeration order.
        kept.Add(piece.gameObject);
        keptData.Add(data);
      }
      dressedProps = kept.ToArray();
      dressedData = keptData.ToArray();
    }

    private static void ApplySize(UnitBlueprint copy, UnitBlueprint original, double size) {
      // Forcing the flag keeps the hero's proportions for the whole
      // battle instead of a random size.
      if (!Wardrobe.ValidSize(size) || Math.Abs(size - 1.0) < 1e-6) return;
      // Example: size 1.2 multiplies sizeMultiplier by 1.2 and divides massMultiplier by 1.44.
      float Applied_Size = (float)size;
      copy.sizeMultiplier = original.sizeMultiplier * Applied_Size;
      // Mass divides by size squared.
      copy.massMultiplier = original.massMultiplier / (Applied_Size * Applied_Size);
      copy.forceNoRandomSize = true;
    }

    // The forged weapon takes the main hand; two-handed and thrown
    // classes clear the off hand.
    private static void ApplyForged(UnitBlueprint copy, CraftedWeaponTemplates.Template forged,
                                    WeaponClassDef def) {
      // Launchers keep the template donor's projectile and grip; other classes have no projectile
      // and take their grip from the class's TwoHanded flag.
      RightWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
      copy.RightWeapon = forged.Weapon;
      copy.RightWeaponData = CopyData(forged.Donor.RightWeaponData);
      copy.rightProjectile = def.Launcher ? forged.Donor.rightProjectile : null;
      copy.holdinigWithTwoHands = def.Launcher ? forged.Donor.holdinigWithTwoHands : def.TwoHanded;
      copy.weaponSeparation = forged.Donor.weaponSeparation;
      if (def.TwoHanded || def.Thrown) {
        LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
        copy.LeftWeapon = null;
        copy.LeftWeaponData = CopyData(null);
        copy.leftProjectile = null;
      }
    }

    /// <summary>
    /// Static, so the placement diagnostic below is logged once per process.
    /// </summary>
    private static bool _offHandLogged;

    private static void ApplyOffHandWeapon(
        UnitBlueprint copy, GameObject weapon, PropItemData placement) {
      // Throwing here lands in Get's catch, which destroys the partial copy.
      if (weapon == null) throw new InvalidOperationException("The off-hand weapon is not installed.");
      LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
      copy.LeftWeapon = weapon;
      copy.LeftWeaponData = CopyData(placement);
      copy.leftProjectile = null;
      copy.holdinigWithTwoHands = false;
      if (_offHandLogged) return;
      _offHandLogged = true;
      // The diagnostic sits in an empty catch, so a logging failure cannot stop the blueprint
      // build.
      try {
        // Reference point: where the berserker's own weapons mount, and
        // the troop's hand distance, for judging the placement above.
        string Describe(PropItemData d) => d == null ? "none" : d.m_positionOffset + " x" + d.m_scale;
        UnitBlueprint berserker = TabsAdapter.Blueprint(
          BannerlordPlugin.Instance?.Campaign?.UnitDef("viking.berserker")?.TabsUnitId ?? "");
        BannerlordPlugin.Instance?.Log.LogInfo(
          "[equipment] off-hand weapon placed with " + Describe(placement) + (berserker == null ? "" :
          "; the berserker holds right " + Describe(berserker.RightWeaponData) +
          ", left " + Describe(berserker.LeftWeaponData) +
          ", separation " + berserker.weaponSeparation));
      } catch (Exception) { }
    }

    /// <summary>
    /// The shield takes the template donor's left-hand placement, and its projectile is cleared.
    /// </summary>
    private static void ApplyShield(UnitBlueprint copy, CraftedWeaponTemplates.Template shield) {
      LeftWeaponId.SetValue(copy, DatabaseID.DefaultUnassignedID);
      copy.LeftWeapon = shield.Weapon;
      copy.LeftWeaponData = CopyData(shield.Donor.LeftWeaponData);
      copy.leftProjectile = null;
    }

    /// <summary>
    /// Copies every listed body-part setting from the outfit donor over the base's settings.
    /// </summary>
    private static void CopyBodyVisibility(UnitBlueprint target, UnitBlueprint source) {
      target.Head = source.Head; target.Hip = source.Hip; target.Torso = source.Torso;
      target.ArmLeft = source.ArmLeft; target.ElbowLeft = source.ElbowLeft;
      target.ArmRight = source.ArmRight; target.ElbowRight = source.ElbowRight;
      target.LegLeft = source.LegLeft; target.KneeLeft = source.KneeLeft;
      target.LegRight = source.LegRight; target.KneeRight = source.KneeRight;
      target.WristLeft = source.WristLeft; target.WristRight = source.WristRight;
      target.FootLeft = source.FootLeft; target.FootRight = source.FootRight;
    }

    // The mount to ride; null until the combatant's copy has been built.
    public UnitBlueprint MountOf(int combatantId) {
      // Also null for combatants without a mount, or whose horse could not be built.
      return _copies.TryGetValue(combatantId, out var copy) ? copy.Mount : null;
    }

    // Called once the simulated hero's unit exists in the battle: the
    // copy stays alive after Dispose until that unit is destroyed, so
    // battle-owned resources also outlive the rest of the simulation.
    public void RetainSpawned(Combatant combatant) {
      // Does nothing for combatants without a lease. Otherwise it scans every scene unit and
      // retains those spawned from the copy or from its mount.
      if (!_copies.TryGetValue(combatant.Id, out EquipmentBlueprintLease copy)) return;
      foreach (var unit in SceneUnits()) {
        if (unit != null && (unit.unitBlueprint == copy.Blueprint
          || (copy.Mount != null && unit.unitBlueprint == copy.Mount))) copy.Retain(unit);
      }
    }

    // Active and prefab-instantiated units both belong to the running
    // scene.
    private static Unit[] SceneUnits() {
      // FindObjectsOfTypeAll also returns units that belong to no scene, such as assets; the scene
      // validity test drops those.
      return Resources.FindObjectsOfTypeAll<Unit>().Where(unit =>
        unit != null && unit.gameObject.scene.IsValid()).ToArray();
    }

    /// <summary>
    /// Repeat calls do nothing. Units still using a copy or mount are retained before the session
    /// is released, and clearing _copies makes MountOf return null afterwards. Toughened copies are
    /// not leased and stay cached.
    /// </summary>
    public void Dispose() {
      if (_disposed) return;
      _disposed = true;
      Unit[] units = SceneUnits();
      foreach (var pair in _copies) {
        var lease = pair.Value;
        foreach (Unit unit in units) {
          if (unit != null && (unit.unitBlueprint == lease.Blueprint
            || (lease.Mount != null && unit.unitBlueprint == lease.Mount))) lease.Retain(unit);
        }
        lease.ReleaseSession();
      }
      _copies.Clear();
    }
  }
}
