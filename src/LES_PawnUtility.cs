/*
 * Adds defenders and civilians to a faction's settlement map, equips the defenders to suit the
 * faction's tech level, and marks non-combatants so they can be told apart and kept in place.
 * GenerateExtraPopulation runs the whole pass. It counts the faction's existing fighters, spawns
 * the missing defenders and rearms them, groups them under one defend lord, then spawns stripped
 * and marked civilians that are set to wait. The marker hediff links everything: CountCombatPawns,
 * IsCivilian and KeepAllCiviliansAndCaptivesOnMap all rely on AddCivilianMarker having run.
 * Captives come from GenerateCaptivePawn plus PrepareCaptive, which callers outside this class
 * invoke.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace LivingEnemySettlements
{
    /// <summary>
    /// Stateless helpers, so each call reads the map and def database afresh.
    /// </summary>
    public static class LES_PawnUtility
    {
        /// <summary>
        /// Does nothing when map or faction is null. Defenders are topped up to a random target,
        /// but civilians are always added at their full target count, whatever is already on the
        /// map.
        /// </summary>
        public static void GenerateExtraPopulation(Map map, Faction faction, IntVec3 center)
        {
            if (map == null || faction == null)
            {
                return;
            }

            TechLevel tech = faction.def.techLevel;

            int targetDefenders;
            int targetCivilians;

            // Lower tech rolls larger crowds. For example, a low-tech faction aims for 60 to 80
            // defenders and a spacer-or-other faction for 25 to 35.
            if (LES_GenUtility.IsLowTech(tech))
            {
                targetDefenders = Rand.RangeInclusive(60, 80);
                targetCivilians = Rand.RangeInclusive(40, 65);
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                targetDefenders = Rand.RangeInclusive(40, 55);
                targetCivilians = Rand.RangeInclusive(15, 25);
            }
            else
            {
                targetDefenders = Rand.RangeInclusive(25, 35);
                targetCivilians = Rand.RangeInclusive(12, 20);
            }

            // Counted before anything spawns, so only pawns already present reduce the target.
            // Example: an industrial target of 50 with 12 existing fighters gives 38 new
            // defenders. If 60 already exist, the clamp gives 0, and no lord is created later.
            int existingCombat = CountCombatPawns(map, faction);
            int defenderCount = Mathf.Clamp(targetDefenders - existingCombat, 0, 100);

            List<Pawn> defenders = new List<Pawn>();

            for (int i = 0; i < defenderCount; i++)
            {
                Pawn defender = GenerateDefenderPawn(map, faction);

                if (defender == null)
                {
                    // A failed generation is skipped rather than retried, so fewer defenders than
                    // planned can spawn.
                    continue;
                }

                // Rearming happens before spawning, so the pawn appears on the map already holding
                // the replacement weapon.
                EnsureDefenderHasWeapon(defender, tech);

                IntVec3 cell = LES_GenUtility.FindValidPawnCellNear(map, center, 45);
                GenSpawn.Spawn(defender, cell, map, WipeMode.Vanish);
                defenders.Add(defender);
            }

            if (defenders.Count > 0)
            {
                // Only pawns spawned in this call join the lord; existing fighters keep whatever
                // lord they had.
                TryGiveDefendLord(map, faction, center, defenders);
            }

            for (int i = 0; i < targetCivilians; i++)
            {
                Pawn civilian = GenerateCivilianPawn(map, faction);

                if (civilian == null)
                {
                    continue;
                }

                // Stripping and marking happen before spawning, so the marker is already present
                // when IsCivilian is checked later.
                PrepareCivilian(civilian);

                IntVec3 cell = LES_GenUtility.FindValidPawnCellNear(map, center, 45);
                GenSpawn.Spawn(civilian, cell, map, WipeMode.Vanish);
                // Must follow Spawn, because KeepPawnWaiting returns early for a pawn without a
                // Map.
                KeepPawnWaiting(civilian);
            }

            // The civilian figure is the target count, not the number that actually spawned, since
            // skipped nulls are not subtracted.
            Log.Message("[Living Enemy Settlements] Added defenders: " + defenders.Count + ", civilians: " + targetCivilians);
        }

        /// <summary>
        /// Counts living humanlike pawns of the faction that lack the civilian marker. Animals and
        /// marked civilians therefore never reduce the defender target.
        /// </summary>
        private static int CountCombatPawns(Map map, Faction faction)
        {
            return map.mapPawns.AllPawnsSpawned
                .Where(p => p != null && !p.Dead && p.Faction == faction && p.RaceProps != null && p.RaceProps.Humanlike && !IsCivilian(p))
                .Count();
        }

        private static Pawn GenerateDefenderPawn(Map map, Faction faction)
        {
            // Falls back to the Colonist kind when the faction defines no basic member kind.
            PawnKindDef kind = faction.def.basicMemberKind ?? PawnKindDefOf.Colonist;

            // Arguments are positional, and age and gender are left null here. The civilian and
            // captive requests differ only in those slots, plus the faction and one flag for
            // captives.
            PawnGenerationRequest request = new PawnGenerationRequest(
                kind,
                faction,
                PawnGenerationContext.NonPlayer,
                map.Tile,
                true,
                false,
                false,
                true,
                false,
                1f,
                false,
                true,
                false,
                true,
                true,
                false,
                false,
                false,
                false,
                0f,
                0f,
                null,
                1f,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                0f,
                DevelopmentalStage.Adult);

            return PawnGenerator.GeneratePawn(request);
        }

        /// <summary>
        /// Decides whether the current primary weapon fits the tech level and, if not, destroys it
        /// and equips a random candidate. The outcome is either the kept weapon, a new weapon, or
        /// no weapon at all.
        /// </summary>
        private static void EnsureDefenderHasWeapon(Pawn pawn, TechLevel tech)
        {
            if (pawn == null || pawn.equipment == null)
            {
                return;
            }

            bool needsWeapon = pawn.equipment.Primary == null;

            // For non-low-tech factions a weapon is kept only if it is not primitive and passes
            // the ranged-gun check. Example: "Bow_Short" lowercases to "bow_short", matches "bow",
            // and is replaced.
            if (!needsWeapon && !LES_GenUtility.IsLowTech(tech))
            {
                ThingDef current = pawn.equipment.Primary.def;

                if (IsPrimitiveWeapon(current) || !IsUsableAdvancedWeapon(current))
                {
                    needsWeapon = true;
                }
            }

            // For low-tech factions only a modern weapon forces a swap. Example: "Gun_Revolver"
            // matches "gun", so a tribal pawn loses it.
            if (!needsWeapon && LES_GenUtility.IsLowTech(tech))
            {
                ThingDef current = pawn.equipment.Primary.def;

                if (IsModernWeapon(current))
                {
                    needsWeapon = true;
                }
            }

            if (!needsWeapon)
            {
                return;
            }

            // The old weapon is destroyed before any candidate is found, so if every later step
            // fails, the pawn ends up unarmed.
            if (pawn.equipment.Primary != null)
            {
                pawn.equipment.Primary.Destroy(DestroyMode.Vanish);
            }

            List<ThingDef> candidates;

            // Low-tech candidates may be melee or ranged as long as they are not modern; advanced
            // candidates must be ranged guns that are not primitive.
            if (LES_GenUtility.IsLowTech(tech))
            {
                candidates = LES_LootUtility.GetDynamicWeaponsForTech(tech)
                    .Where(w => w != null)
                    .Where(w => !IsModernWeapon(w))
                    .ToList();
            }
            else
            {
                candidates = LES_LootUtility.GetDynamicRangedWeaponsForTech(tech)
                    .Where(w => w != null)
                    .Where(w => !IsPrimitiveWeapon(w))
                    .Where(IsUsableAdvancedWeapon)
                    .ToList();

                // The hardcoded vanilla list is used only when the dynamic lookup yields nothing
                // for advanced tech; low-tech factions have no such fallback.
                if (candidates.Count == 0)
                {
                    AddVanillaAdvancedFallbackWeapons(candidates, tech);
                }
            }

            if (candidates == null || candidates.Count == 0)
            {
                return;
            }

            ThingDef selectedWeapon = candidates.RandomElementWithFallback(null);

            if (selectedWeapon == null)
            {
                return;
            }

            // Any exception from making or equipping the weapon is swallowed, leaving the pawn
            // without a primary.
            try
            {
                Thing t = LES_BuildingUtility.MakeThingSafe(selectedWeapon);

                if (t is ThingWithComps weaponThing)
                {
                    pawn.equipment.AddEquipment(weaponThing);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null def counts as primitive, which makes EnsureDefenderHasWeapon replace it. Matching
        /// is by lowercase substring of the def name and then of each weapon tag, so any def name
        /// containing a listed fragment qualifies.
        /// </summary>
        private static bool IsPrimitiveWeapon(ThingDef weapon)
        {
            if (weapon == null)
            {
                return true;
            }

            string defName = weapon.defName.ToLower();

            if (defName.Contains("bow") ||
                defName.Contains("greatbow") ||
                defName.Contains("shortbow") ||
                defName.Contains("recurve") ||
                defName.Contains("pila") ||
                defName.Contains("pilum") ||
                defName.Contains("spear") ||
                defName.Contains("club") ||
                defName.Contains("mace") ||
                defName.Contains("knife") ||
                defName.Contains("gladius") ||
                defName.Contains("longsword") ||
                defName.Contains("shortsword") ||
                defName.Contains("warhammer") ||
                defName.Contains("axe") ||
                defName.Contains("ikwan") ||
                defName.Contains("ikwas") ||
                defName.Contains("horn"))
            {
                return true;
            }

            if (weapon.weaponTags != null)
            {
                foreach (string tag in weapon.weaponTags)
                {
                    string lowerTag = tag.ToLower();

                    // A "melee" tag alone is enough, so any tagged melee weapon counts as
                    // primitive even at high tech.
                    if (lowerTag.Contains("tribal") ||
                        lowerTag.Contains("neolithic") ||
                        lowerTag.Contains("medieval") ||
                        lowerTag.Contains("bow") ||
                        lowerTag.Contains("melee"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike IsPrimitiveWeapon, a null def returns false here, so a missing def never forces a
        /// low-tech swap.
        /// </summary>
        private static bool IsModernWeapon(ThingDef weapon)
        {
            if (weapon == null)
            {
                return false;
            }

            string defName = weapon.defName.ToLower();

            if (defName.Contains("gun") ||
                defName.Contains("rifle") ||
                defName.Contains("pistol") ||
                defName.Contains("revolver") ||
                defName.Contains("shotgun") ||
                defName.Contains("smg") ||
                defName.Contains("lmg") ||
                defName.Contains("minigun") ||
                defName.Contains("sniper") ||
                defName.Contains("charge") ||
                defName.Contains("laser") ||
                defName.Contains("plasma") ||
                defName.Contains("blaster") ||
                defName.Contains("carbine") ||
                defName.Contains("launcher") ||
                defName.Contains("grenade"))
            {
                return true;
            }

            if (weapon.weaponTags != null)
            {
                foreach (string tag in weapon.weaponTags)
                {
                    string lowerTag = tag.ToLower();

                    if (lowerTag.Contains("gun") ||
                        lowerTag.Contains("industrial") ||
                        lowerTag.Contains("spacer") ||
                        lowerTag.Contains("rifle") ||
                        lowerTag.Contains("pistol") ||
                        lowerTag.Contains("charge") ||
                        lowerTag.Contains("laser"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Requires a ranged, non-melee def first and then the same name and tag fragments as
        /// IsModernWeapon, except "grenade". A thrown weapon whose name only contains "grenade"
        /// therefore fails this check but still counts as modern.
        /// </summary>
        private static bool IsUsableAdvancedWeapon(ThingDef weapon)
        {
            if (weapon == null)
            {
                return false;
            }

            if (weapon.IsMeleeWeapon)
            {
                return false;
            }

            if (!weapon.IsRangedWeapon)
            {
                return false;
            }

            string defName = weapon.defName.ToLower();

            if (defName.Contains("gun") ||
                defName.Contains("rifle") ||
                defName.Contains("pistol") ||
                defName.Contains("revolver") ||
                defName.Contains("shotgun") ||
                defName.Contains("smg") ||
                defName.Contains("lmg") ||
                defName.Contains("minigun") ||
                defName.Contains("sniper") ||
                defName.Contains("charge") ||
                defName.Contains("laser") ||
                defName.Contains("plasma") ||
                defName.Contains("blaster") ||
                defName.Contains("carbine") ||
                defName.Contains("launcher"))
            {
                return true;
            }

            if (weapon.weaponTags != null)
            {
                foreach (string tag in weapon.weaponTags)
                {
                    string lowerTag = tag.ToLower();

                    if (lowerTag.Contains("gun") ||
                        lowerTag.Contains("industrial") ||
                        lowerTag.Contains("spacer") ||
                        lowerTag.Contains("rifle") ||
                        lowerTag.Contains("pistol") ||
                        lowerTag.Contains("charge") ||
                        lowerTag.Contains("laser"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Appends vanilla defs by name to the list passed in and changes it in place. Names
        /// missing from the def database are skipped, and Contains stops duplicates.
        /// </summary>
        private static void AddVanillaAdvancedFallbackWeapons(List<ThingDef> weapons, TechLevel tech)
        {
            string[] industrialFallbacks =
            {
                "Gun_Revolver",
                "Gun_Autopistol",
                "Gun_MachinePistol",
                "Gun_Shotgun",
                "Gun_PumpShotgun",
                "Gun_SMG",
                "Gun_AssaultRifle",
                "Gun_LMG",
                "Gun_SniperRifle"
            };

            string[] spacerFallbacks =
            {
                "Gun_ChargeRifle",
                "Gun_ChargeLance",
                "Gun_AssaultRifle",
                "Gun_SniperRifle",
                "Gun_Minigun"
            };

            // Spacer and anything above use the charge-weapon list; every lower level that reaches
            // this method uses the industrial list.
            string[] fallbackList = tech >= TechLevel.Spacer
                ? spacerFallbacks
                : industrialFallbacks;

            foreach (string defName in fallbackList)
            {
                ThingDef thingDef = LES_BuildingUtility.GetThingDef(defName);

                if (thingDef != null && !weapons.Contains(thingDef))
                {
                    weapons.Add(thingDef);
                }
            }
        }

        /// <summary>
        /// With Biotech, 30% of civilians are children of either gender aged 8 to 16. Every adult
        /// civilian is female, aged 18 to 55. Without Biotech, no children are rolled.
        /// </summary>
        private static Pawn GenerateCivilianPawn(Map map, Faction faction)
        {
            bool isChild = ModsConfig.BiotechActive && Rand.Chance(0.30f);

            Gender gender;
            int age;

            if (isChild)
            {
                gender = Rand.Bool ? Gender.Female : Gender.Male;
                age = Rand.RangeInclusive(8, 16);
            }
            else
            {
                gender = Gender.Female;
                age = Rand.RangeInclusive(18, 55);
            }

            PawnKindDef kind = faction.def.basicMemberKind ?? PawnKindDefOf.Colonist;

            PawnGenerationRequest request = new PawnGenerationRequest(
                kind,
                faction,
                PawnGenerationContext.NonPlayer,
                map.Tile,
                true,
                false,
                false,
                true,
                false,
                1f,
                false,
                true,
                false,
                true,
                true,
                false,
                false,
                false,
                false,
                0f,
                0f,
                null,
                1f,
                null,
                null,
                null,
                null,
                null,
                age,
                age,
                gender,
                null,
                null,
                null,
                null,
                false,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                0f,
                // A fixed child age needs the Child stage allowed beside Adult.
                DevelopmentalStage.Child | DevelopmentalStage.Adult);

            return PawnGenerator.GeneratePawn(request);
        }

        /// <summary>
        /// Captives have no faction and use the Colonist kind. A single roll picks the group. With
        /// Biotech, below 0.15 gives a child, 0.15 to 0.575 a woman and the rest a man, roughly
        /// 15%, 42.5% and 42.5%. Without Biotech, a roll of 0.10 falls into the woman branch,
        /// giving 57.5% women and 42.5% men.
        /// </summary>
        public static Pawn GenerateCaptivePawn(Map map)
        {
            float genderRoll = Rand.Value;

            Gender gender;
            int age;

            if (ModsConfig.BiotechActive && genderRoll < 0.15f)
            {
                gender = Rand.Bool ? Gender.Female : Gender.Male;
                age = Rand.RangeInclusive(8, 16);
            }
            else if (genderRoll < 0.575f)
            {
                gender = Gender.Female;
                age = Rand.RangeInclusive(18, 55);
            }
            else
            {
                gender = Gender.Male;
                age = Rand.RangeInclusive(18, 60);
            }

            PawnGenerationRequest request = new PawnGenerationRequest(
                PawnKindDefOf.Colonist,
                null,
                PawnGenerationContext.NonPlayer,
                map.Tile,
                true,
                false,
                false,
                false,
                false,
                1f,
                false,
                true,
                false,
                true,
                true,
                false,
                false,
                false,
                false,
                0f,
                0f,
                null,
                1f,
                null,
                null,
                null,
                null,
                null,
                age,
                age,
                gender,
                null,
                null,
                null,
                null,
                false,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                null,
                0f,
                // A fixed child age needs the Child stage allowed beside Adult.
                DevelopmentalStage.Child | DevelopmentalStage.Adult);

            return PawnGenerator.GeneratePawn(request);
        }

        /// <summary>
        /// Removes weapons and inventory but keeps apparel, then marks the pawn so it is excluded
        /// from combat counts.
        /// </summary>
        public static void PrepareCivilian(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            pawn.equipment?.DestroyAllEquipment();
            pawn.inventory?.DestroyAll();

            AddCivilianMarker(pawn);
        }

        /// <summary>
        /// Unlike PrepareCivilian, this also strips all apparel and replaces it with one simple
        /// garment. Failures during stripping are ignored so that marking still happens.
        /// </summary>
        public static void PrepareCaptive(Pawn pawn)
        {
            if (pawn == null)
            {
                return;
            }

            pawn.equipment?.DestroyAllEquipment();
            pawn.inventory?.DestroyAll();

            try
            {
                pawn.apparel?.DestroyAll();
            }
            catch
            {
            }

            TryGiveCaptiveSimpleClothes(pawn);
            AddCivilianMarker(pawn);
        }

        /// <summary>
        /// Uses the first clothing def found, in the order tribalwear, pants, shirt. Cloth is used
        /// as the material, or else the def's default material. Any failure leaves the captive
        /// without clothes.
        /// </summary>
        private static void TryGiveCaptiveSimpleClothes(Pawn pawn)
        {
            if (pawn?.apparel == null)
            {
                return;
            }

            ThingDef clothingDef = LES_BuildingUtility.GetThingDef("Apparel_Tribalwear") ??
                                   LES_BuildingUtility.GetThingDef("Apparel_Pants") ??
                                   LES_BuildingUtility.GetThingDef("Apparel_Shirt");

            if (clothingDef == null)
            {
                return;
            }

            try
            {
                ThingDef stuff = LES_BuildingUtility.GetThingDef("Cloth") ?? GenStuff.DefaultStuffFor(clothingDef);
                Thing clothingThing = LES_BuildingUtility.MakeThingSafe(clothingDef, stuff);

                if (clothingThing is Apparel apparel)
                {
                    pawn.apparel.Wear(apparel, dropReplacedApparel: false, locked: false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The marker hediff is the only thing IsCivilian checks. If the def is missing, a warning
        /// is logged on every call and no pawn is ever treated as civilian. As a result, civilians
        /// count as fighters and are not kept waiting.
        /// </summary>
        private static void AddCivilianMarker(Pawn pawn)
        {
            HediffDef marker = DefDatabase<HediffDef>.GetNamedSilentFail("LES_Civilian");

            if (marker == null)
            {
                Log.Warning("[Living Enemy Settlements] LES_Civilian HediffDef not found.");
                return;
            }

            if (pawn.health?.hediffSet == null)
            {
                return;
            }

            // The HasHediff check keeps repeated preparation from stacking duplicate markers.
            if (!pawn.health.hediffSet.HasHediff(marker))
            {
                pawn.health.AddHediff(marker, null, null);
            }
        }

        /// <summary>
        /// Returns false for null pawns, pawns without health data, or a missing marker def, so
        /// callers treat all of these as combatants.
        /// </summary>
        public static bool IsCivilian(Pawn pawn)
        {
            if (pawn == null || pawn.health?.hediffSet == null)
            {
                return false;
            }

            HediffDef marker = DefDatabase<HediffDef>.GetNamedSilentFail("LES_Civilian");

            if (marker == null)
            {
                return false;
            }

            return pawn.health.hediffSet.HasHediff(marker);
        }

        /// <summary>
        /// Drops the pawn's current jobs and orders a near-endless wait in place. This keeps the
        /// pawn from wandering or leaving until something else overrides the order.
        /// </summary>
        public static void KeepPawnWaiting(Pawn pawn)
        {
            if (pawn == null || pawn.jobs == null || pawn.Map == null)
            {
                return;
            }

            pawn.jobs.StopAll(false, true);

            IntVec3 cell = pawn.Position;

            // A pawn on an unusable cell is sent to wait at the map center instead.
            if (!cell.InBounds(pawn.Map) || !cell.Standable(pawn.Map))
            {
                cell = pawn.Map.Center;
            }

            Job job = JobMaker.MakeJob(JobDefOf.Wait, cell);
            // 999999 ticks with no override check on expiry keeps the wait from ending early on
            // its own.
            job.expiryInterval = 999999;
            job.checkOverrideOnExpire = false;

            pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag, false);
        }

        /// <summary>
        /// Intended to be called repeatedly, for example on map ticks. It re-issues waits only for
        /// marked pawns that have drifted, and leaves every other pawn alone.
        /// </summary>
        public static void KeepAllCiviliansAndCaptivesOnMap(Map map)
        {
            if (map == null)
            {
                return;
            }

            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                if (pawn == null || pawn.Dead)
                {
                    continue;
                }

                if (!IsCivilian(pawn))
                {
                    continue;
                }

                // Because && binds tighter than ||, this reads as: the current job's def name
                // contains "exit", or the pawn has no job. A pawn already running Wait matches
                // neither case and is left untouched.
                if (pawn.CurJob != null && pawn.CurJob.def != null && pawn.CurJob.def.defName != null && pawn.CurJob.def.defName.ToLower().Contains("exit") || pawn.CurJob == null)
                {
                    KeepPawnWaiting(pawn);
                }
            }
        }

        /// <summary>
        /// Creates one lord that defends the settlement center and includes every new defender. If
        /// creation throws, the defenders stay spawned but have no lord.
        /// </summary>
        private static void TryGiveDefendLord(Map map, Faction faction, IntVec3 center, List<Pawn> defenders)
        {
            try
            {
                LordJob_DefendPoint defendJob = new LordJob_DefendPoint(center);
                LordMaker.MakeNewLord(faction, defendJob, map, defenders);
            }
            catch
            {
            }
        }
    }
}
