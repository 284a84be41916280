/*
 * Makes hostile settlement maps livelier and keeps their civilians from fighting. A map component
 * counts 600 of its own ticks and then, once per map, finds the settlement centre and passes it to
 * the settlement generator and the population code. After that, every 600 game ticks, it asks the
 * pawn utility to keep civilians and captives on the map. A Harmony prefix on Verb.TryStartCastOn
 * turns down any cast by a pawn the pawn utility counts as civilian. LES_GenUtility supplies
 * shared rectangle, template and free-cell geometry, and LES_LootUtility picks defs filtered by
 * faction tech level using name keywords and fixed def-name lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace LivingEnemySettlements
{
    /// <summary>
    /// With no HarmonyPatch target given here, Harmony patches every method that TargetMethods
    /// returns.
    /// </summary>
    [HarmonyPatch]
    public static class LES_Patch_BlockCivilianVerbs
    {
        /// <summary>
        /// GetDeclaredMethods only looks at methods declared on Verb itself, so this catches all
        /// TryStartCastOn overloads there but not overrides declared on subclasses.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            return from method in AccessTools.GetDeclaredMethods(typeof(Verb))
                   where method.Name == "TryStartCastOn"
                   select method;
        }

        /// <summary>
        /// Returning true lets the original method run unchanged; returning false skips it, and
        /// __result then becomes what the caller sees.
        /// </summary>
        public static bool Prefix(Verb __instance, ref bool __result)
        {
            // Verbs whose caster is not a pawn have no CasterPawn, so they always pass through to
            // the original method.
            Pawn caster = __instance?.CasterPawn;
            if (caster == null)
            {
                return true;
            }

            if (!LES_PawnUtility.IsCivilian(caster))
            {
                return true;
            }

            // Reporting false tells callers the cast never started, so a civilian's attack is
            // dropped quietly rather than failing with an error.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Static helpers with no state that the settlement code uses for tech tiers, rectangles and
    /// picking cells.
    /// </summary>
    public static class LES_GenUtility
    {
        /// <summary>
        /// Undefined is not in this set, so a faction or item with TechLevel.Undefined is treated
        /// as advanced by IsAdvancedTech and falls through to the spacer branches elsewhere.
        /// </summary>
        public static bool IsLowTech(TechLevel tech)
        {
            return tech == TechLevel.Animal
                || tech == TechLevel.Neolithic
                || tech == TechLevel.Medieval;
        }

        public static bool IsIndustrial(TechLevel tech)
        {
            return tech == TechLevel.Industrial;
        }

        /// <summary>
        /// Depends on the TechLevel enum order, so Spacer, Ultra and Archotech all pass.
        /// </summary>
        public static bool IsSpacerOrAbove(TechLevel tech)
        {
            return tech >= TechLevel.Spacer;
        }

        public static bool IsAdvancedTech(TechLevel tech)
        {
            return !IsLowTech(tech);
        }

        /// <summary>
        /// Integer halving puts the centre on the middle cell for odd sizes and one cell right of
        /// or above the middle for even ones: centre x 100 with width 11 gives minX 95 and maxX
        /// 105, while width 10 gives 95 to 104.
        /// </summary>
        public static CellRect MakeRectCentered(IntVec3 center, int width, int height)
        {
            int minX = center.x - (width / 2);
            int minZ = center.z - (height / 2);
            return new CellRect(minX, minZ, width, height);
        }

        public static CellRect MakeRectFromMin(IntVec3 min, int width, int height)
        {
            return new CellRect(min.x, min.z, width, height);
        }

        /// <summary>
        /// Takes the mean position of the faction's spawned buildings, rounded to a cell. This can
        /// land between building clusters rather than on a building: buildings at x 10, 12 and 20
        /// give x 14.
        /// </summary>
        public static IntVec3 FindSettlementCenter(Map map, Faction faction)
        {
            List<Thing> anchors = (from t in map.listerThings.AllThings
                                   where t != null
                                         && t.Spawned
                                         && t.Faction == faction
                                         && t.def != null
                                         && t.def.category == ThingCategory.Building
                                   select t).ToList();

            // A map where the faction owns no buildings falls back to the map centre, so callers
            // always get a cell.
            if (anchors.Count == 0)
            {
                return map.Center;
            }

            int avgX = Mathf.RoundToInt((float)anchors.Average(t => t.Position.x));
            int avgZ = Mathf.RoundToInt((float)anchors.Average(t => t.Position.z));
            IntVec3 candidate = new IntVec3(avgX, 0, avgZ);

            if (!candidate.InBounds(map))
            {
                return map.Center;
            }

            return candidate;
        }

        /// <summary>
        /// Returns the smallest rectangle covering all the inputs: (0,0,5,5) and (10,2,3,3) give
        /// minX 0, maxX 12, minZ 0, maxZ 4, so a 13 by 5 rect. Null or empty input gives
        /// CellRect.Empty.
        /// </summary>
        public static CellRect GetBoundingRect(List<CellRect> rects)
        {
            if (rects == null || rects.Count == 0)
            {
                return CellRect.Empty;
            }

            int minX = rects.Min(r => r.minX);
            int maxX = rects.Max(r => r.maxX);
            int minZ = rects.Min(r => r.minZ);
            int maxZ = rects.Max(r => r.maxZ);

            // CellRect max values are inclusive, which is why one is added when turning the
            // extents back into a width and height.
            return new CellRect(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
        }

        /// <summary>
        /// Grows the rect by amount on every side: a 5 by 5 rect at (10,10) grown by 2 becomes 9 by
        /// 9 at (8,8). A negative amount shrinks it.
        /// </summary>
        public static CellRect ExpandRect(CellRect rect, int amount)
        {
            return new CellRect(
                rect.minX - amount,
                rect.minZ - amount,
                rect.Width + amount * 2,
                rect.Height + amount * 2);
        }

        /// <summary>
        /// The rect passes only if it stays at least margin cells from every map edge. With the
        /// default margin of 3 on a 250-wide map, x must lie within 3..246.
        /// </summary>
        public static bool RectInBounds(CellRect rect, Map map, int margin = 3)
        {
            if (map == null)
            {
                return false;
            }

            return rect.minX >= margin
                && rect.minZ >= margin
                && rect.maxX < map.Size.x - margin
                && rect.maxZ < map.Size.z - margin;
        }

        /// <summary>
        /// Keeps two cells away from each edge of the rect, so the range is non-empty only when the
        /// rect is at least 5 cells across in each direction.
        /// </summary>
        public static IntVec3 RandomInteriorCell(CellRect rect)
        {
            return new IntVec3(
                Rand.RangeInclusive(rect.minX + 2, rect.maxX - 2),
                0,
                Rand.RangeInclusive(rect.minZ + 2, rect.maxZ - 2));
        }

        /// <summary>
        /// Samples up to 100 cells in a square of side 2*radius+1 around center. If none is valid
        /// it returns center itself, which has not been checked.
        /// </summary>
        public static IntVec3 RandomCellNear(IntVec3 center, Map map, int radius)
        {
            for (int i = 0; i < 100; i++)
            {
                IntVec3 candidate = center + new IntVec3(
                    Rand.RangeInclusive(-radius, radius),
                    0,
                    Rand.RangeInclusive(-radius, radius));

                if (IsValidPawnCell(candidate, map))
                {
                    return candidate;
                }
            }

            return center;
        }

        /// <summary>
        /// Tries 500 local samples first, then 1000 random cells anywhere on the map, and finally
        /// returns map.Center without checking it. Callers therefore always get a cell, but only
        /// the first two stages promise a valid one.
        /// </summary>
        public static IntVec3 FindValidPawnCellNear(Map map, IntVec3 center, int radius)
        {
            for (int i = 0; i < 500; i++)
            {
                IntVec3 candidate = center + new IntVec3(
                    Rand.RangeInclusive(-radius, radius),
                    0,
                    Rand.RangeInclusive(-radius, radius));

                if (IsValidPawnCell(candidate, map))
                {
                    return candidate;
                }
            }

            for (int i = 0; i < 1000; i++)
            {
                IntVec3 candidate = CellFinder.RandomCell(map);
                if (IsValidPawnCell(candidate, map))
                {
                    return candidate;
                }
            }

            return map.Center;
        }

        /// <summary>
        /// A usable spawn cell is inside the map, standable, not fogged and free of pawns, so two
        /// spawned pawns never share a cell chosen here.
        /// </summary>
        public static bool IsValidPawnCell(IntVec3 cell, Map map)
        {
            if (map == null)
            {
                return false;
            }

            if (!cell.InBounds(map))
            {
                return false;
            }

            if (!cell.Standable(map))
            {
                return false;
            }

            if (cell.Fogged(map))
            {
                return false;
            }

            if (cell.GetFirstPawn(map) != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clips the rect to the map and returns the surviving cells in CellRect enumeration order.
        /// </summary>
        public static List<IntVec3> CellsInRect(CellRect rect, Map map)
        {
            List<IntVec3> cells = new List<IntVec3>();

            foreach (IntVec3 c in rect.Cells)
            {
                if (c.InBounds(map))
                {
                    cells.Add(c);
                }
            }

            return cells;
        }

        /// <summary>
        /// Peels margin cells off every side before clipping: a 7 by 7 rect with margin 1 gives the
        /// inner 5 by 5, or 25 cells, which leaves out a one-cell border ring.
        /// </summary>
        public static List<IntVec3> InteriorCells(CellRect rect, Map map, int margin = 1)
        {
            List<IntVec3> cells = new List<IntVec3>();
            CellRect inner = new CellRect(
                rect.minX + margin,
                rect.minZ + margin,
                rect.Width - margin * 2,
                rect.Height - margin * 2);

            foreach (IntVec3 c in inner.Cells)
            {
                if (c.InBounds(map))
                {
                    cells.Add(c);
                }
            }

            return cells;
        }

        /// <summary>
        /// Each template row is split on single spaces into tokens, one token per column. Row 0
        /// maps to the rect's top edge (maxZ) and column 0 to minX. With minX 10, maxZ 20 and
        /// template {"W . W", ". D ."}, symbol 'D' matches row 1, column 1, which gives cell (11,
        /// 19).
        /// </summary>
        public static List<IntVec3> CellsMatchingTemplate(CellRect rect, string[] template, char symbol, Map map)
        {
            List<IntVec3> cells = new List<IntVec3>();
            if (template == null || template.Length == 0)
            {
                return cells;
            }

            for (int row = 0; row < template.Length; row++)
            {
                if (template[row] == null)
                {
                    continue;
                }

                string[] tokens = template[row].Split(' ');
                for (int col = 0; col < tokens.Length; col++)
                {
                    // Empty tokens from repeated spaces still take up a column because col keeps
                    // advancing, matching how TemplateWidth counts tokens.
                    if (tokens[col].Length == 0)
                    {
                        continue;
                    }

                    // Only the first character of a token is compared, so with symbol 'W' a token
                    // such as "Wd" also matches.
                    if (tokens[col][0] != symbol)
                    {
                        continue;
                    }

                    IntVec3 cell = new IntVec3(rect.minX + col, 0, rect.maxZ - row);
                    if (cell.InBounds(map))
                    {
                        cells.Add(cell);
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Same mapping as the char overload, but the whole token must equal symbol, so
        /// multi-character codes can be told apart. A null or empty symbol returns no cells.
        /// </summary>
        public static List<IntVec3> CellsMatchingTemplate(CellRect rect, string[] template, string symbol, Map map)
        {
            List<IntVec3> cells = new List<IntVec3>();
            if (template == null || template.Length == 0 || string.IsNullOrEmpty(symbol))
            {
                return cells;
            }

            for (int row = 0; row < template.Length; row++)
            {
                if (template[row] == null)
                {
                    continue;
                }

                string[] tokens = template[row].Split(' ');
                for (int col = 0; col < tokens.Length; col++)
                {
                    if (tokens[col] != symbol)
                    {
                        continue;
                    }

                    IntVec3 cell = new IntVec3(rect.minX + col, 0, rect.maxZ - row);
                    if (cell.InBounds(map))
                    {
                        cells.Add(cell);
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Width is the largest token count over all non-null rows, using the same single-space
        /// split as CellsMatchingTemplate, so shorter rows are treated as ending early.
        /// </summary>
        public static int TemplateWidth(string[] template)
        {
            if (template == null || template.Length == 0)
            {
                return 0;
            }

            int width = 0;
            foreach (string row in template)
            {
                if (row == null)
                {
                    continue;
                }

                int cols = row.Split(' ').Length;
                if (cols > width)
                {
                    width = cols;
                }
            }

            return width;
        }

        public static int TemplateHeight(string[] template)
        {
            if (template == null)
            {
                return 0;
            }

            return template.Length;
        }

        /// <summary>
        /// Picks the axis with the larger offset. On a tie, and when from equals to, it falls back
        /// to the vertical axis, so identical cells give South.
        /// </summary>
        public static Rot4 RotationToward(IntVec3 from, IntVec3 to)
        {
            int dx = to.x - from.x;
            int dz = to.z - from.z;

            if (Mathf.Abs(dx) > Mathf.Abs(dz))
            {
                return dx > 0 ? Rot4.East : Rot4.West;
            }

            return dz > 0 ? Rot4.North : Rot4.South;
        }

        /// <summary>
        /// Moves each coordinate into [margin, size - margin - 1]: with margin 3 on a 250-wide map,
        /// x 0 becomes 3 and x 249 becomes 246. The y component is always reset to 0.
        /// </summary>
        public static IntVec3 ClampToMap(IntVec3 cell, Map map, int margin = 3)
        {
            if (map == null)
            {
                return cell;
            }

            int x = Mathf.Clamp(cell.x, margin, map.Size.x - margin - 1);
            int z = Mathf.Clamp(cell.z, margin, map.Size.z - margin - 1);

            return new IntVec3(x, 0, z);
        }
    }

    /// <summary>
    /// Chooses loot and props by faction tech level. Weapon and apparel pools come from scanning
    /// DefDatabase, while body parts, shells, animals and vehicles come from fixed name lists.
    /// </summary>
    public static class LES_LootUtility
    {
        /// <summary>
        /// Only these names are looked up for ground vehicles, and names with no matching def are
        /// dropped by GetVehicleLikeDefs.
        /// </summary>
        private static readonly HashSet<string> FallbackGroundVehicleDefs = new HashSet<string>
        {
            "VVE_Mule", "VVE_Bunsen", "VVE_Roadkill", "VVE_Highwayman", "VVE_Traveller",
            "VVE_Scytheman", "VVE_Roadrunner", "VVE_Wisent", "VVE_Tango", "VVE_Bulldog",
            "VVE_Marshal", "VVE_Paladin", "VVE_Badger", "VVE_Nomad", "VVE_Hermano",
            "VVE_BigRig", "VVE_Udar", "VVE_Burya", "VVE_Prowler"
        };

        private static readonly HashSet<string> FallbackAirVehicleDefs = new HashSet<string>
        {
            "VVE_Goliath", "VVE_Cherokee", "VVE_Louie", "VVE_Mosquito", "VVE_Toad", "VVE_Frog"
        };

        /// <summary>
        /// Keeps weapon defs that can be traded and generated, filtered by the tech rules in
        /// IsWeaponAllowedForTech. The hard-coded fallback list is used only when that scan finds
        /// nothing.
        /// </summary>
        public static List<ThingDef> GetDynamicWeaponsForTech(TechLevel tech)
        {
            List<ThingDef> weapons = DefDatabase<ThingDef>.AllDefs
                .Where(def =>
                    def != null
                    && def.IsWeapon
                    && def.tradeability != Tradeability.None
                    && def.generateCommonality > 0f
                    && IsWeaponAllowedForTech(def, tech)
                )
                .ToList();

            if (weapons.Count == 0)
            {
                weapons = GetFallbackWeaponsForTech(tech);
            }

            return weapons;
        }

        public static List<ThingDef> GetDynamicRangedWeaponsForTech(TechLevel tech)
        {
            // A weapon counts as ranged if any of its verbs is not a melee attack. If none
            // qualify, the full weapon list, which may be all melee, is returned so callers still
            // get something.
            List<ThingDef> rangedWeapons = GetDynamicWeaponsForTech(tech)
                .Where(def => def.Verbs != null && def.Verbs.Any(v => v != null && !v.IsMeleeAttack))
                .ToList();

            if (rangedWeapons.Count == 0)
            {
                return GetDynamicWeaponsForTech(tech);
            }

            return rangedWeapons;
        }

        /// <summary>
        /// Armor and clothing use the same filters apart from LooksLikeArmor, so each apparel def
        /// that passes the shared filters lands in exactly one of the two lists.
        /// </summary>
        public static List<ThingDef> GetDynamicArmorsForTech(TechLevel tech)
        {
            return DefDatabase<ThingDef>.AllDefs
                .Where(def =>
                    def != null
                    && def.apparel != null
                    && def.tradeability != Tradeability.None
                    && def.generateCommonality > 0f
                    && IsTechAllowed(def.techLevel, tech)
                    && LooksLikeArmor(def)
                )
                .ToList();
        }

        public static List<ThingDef> GetDynamicClothesForTech(TechLevel tech)
        {
            return DefDatabase<ThingDef>.AllDefs
                .Where(def =>
                    def != null
                    && def.apparel != null
                    && def.tradeability != Tradeability.None
                    && def.generateCommonality > 0f
                    && IsTechAllowed(def.techLevel, tech)
                    && !LooksLikeArmor(def)
                )
                .ToList();
        }

        /// <summary>
        /// Low-tech factions get crude replacements, industrial ones a mix of simple prosthetics
        /// and bionics, and every other level, Undefined included, gets bionics and archotech
        /// parts. Names with no matching def are dropped.
        /// </summary>
        public static List<ThingDef> GetBodyPartsForTech(TechLevel tech)
        {
            List<string> defNames;

            if (LES_GenUtility.IsLowTech(tech))
            {
                defNames = new List<string> { "PegLeg", "WoodenHand", "Denture" };
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                defNames = new List<string>
                {
                    "SimpleProstheticArm",
                    "SimpleProstheticLeg",
                    "BionicArm",
                    "BionicLeg",
                    "BionicEye",
                    "BionicEar",
                    "Denture"
                };
            }
            else
            {
                defNames = new List<string>
                {
                    "BionicArm",
                    "BionicLeg",
                    "BionicEye",
                    "BionicEar",
                    "BionicHeart",
                    "BionicSpine",
                    "ArchotechArm",
                    "ArchotechLeg",
                    "ArchotechEye"
                };
            }

            return defNames
                .Select(LES_BuildingUtility.GetThingDef)
                .Where(def => def != null)
                .ToList();
        }

        /// <summary>
        /// RandomElementWithFallback returns null when the list is empty, so callers of these four
        /// pickers must handle a null def.
        /// </summary>
        public static ThingDef GetRandomWeaponForTech(TechLevel tech)
        {
            return GetDynamicWeaponsForTech(tech).RandomElementWithFallback();
        }

        public static ThingDef GetRandomRangedWeaponForTech(TechLevel tech)
        {
            return GetDynamicRangedWeaponsForTech(tech).RandomElementWithFallback();
        }

        public static ThingDef GetRandomArmorForTech(TechLevel tech)
        {
            return GetDynamicArmorsForTech(tech).RandomElementWithFallback();
        }

        public static ThingDef GetRandomClothingForTech(TechLevel tech)
        {
            return GetDynamicClothesForTech(tech).RandomElementWithFallback();
        }

        /// <summary>
        /// The low-tech list is used for Animal, Neolithic and Medieval alike. Anything not
        /// low-tech or industrial, Undefined included, gets the spacer list.
        /// </summary>
        private static List<ThingDef> GetFallbackWeaponsForTech(TechLevel tech)
        {
            string[] lowTech =
            {
                "Bow_Short",
                "Bow_Great",
                "MeleeWeapon_Spear",
                "MeleeWeapon_Knife",
                "MeleeWeapon_Gladius",
                "MeleeWeapon_LongSword",
                "MeleeWeapon_Mace"
            };

            string[] industrial =
            {
                "Gun_Pistol",
                "Gun_Revolver",
                "Gun_BoltActionRifle",
                "Gun_PumpShotgun",
                "Gun_AssaultRifle",
                "Gun_SniperRifle",
                "Gun_LMG"
            };

            string[] spacer =
            {
                "Gun_ChargeRifle",
                "Gun_ChargeLance",
                "Gun_AssaultRifle",
                "Gun_SniperRifle",
                "Gun_Minigun"
            };

            string[] defNames =
                LES_GenUtility.IsLowTech(tech) ? lowTech :
                LES_GenUtility.IsIndustrial(tech) ? industrial :
                spacer;

            return defNames
                .Select(LES_BuildingUtility.GetThingDef)
                .Where(def => def != null)
                .ToList();
        }

        /// <summary>
        /// Item tech level sets an upper bound, and name keywords then remove weapons from the
        /// wrong era. For example, "Gun_Pistol" lowercases to contain "gun" and is refused for
        /// low-tech factions, and "MeleeWeapon_LongSword" contains "longsword" and is refused for
        /// industrial ones.
        /// </summary>
        private static bool IsWeaponAllowedForTech(ThingDef def, TechLevel factionTech)
        {
            if (def == null)
            {
                return false;
            }

            string defName = def.defName.ToLower();

            if (LES_GenUtility.IsLowTech(factionTech))
            {
                if (def.techLevel > TechLevel.Medieval)
                {
                    return false;
                }

                if (LooksLikeModernWeapon(defName))
                {
                    return false;
                }

                return true;
            }

            if (LES_GenUtility.IsIndustrial(factionTech))
            {
                if (def.techLevel > TechLevel.Industrial)
                {
                    return false;
                }

                if (LooksLikePrimitiveWeapon(defName))
                {
                    return false;
                }

                return true;
            }

            // Spacer-and-above factions have no tech-level cap, only the primitive-name exclusion.
            if (LooksLikePrimitiveWeapon(defName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Plain substring tests on the lowercased defName, so a keyword anywhere in the name
        /// counts, including inside longer words.
        /// </summary>
        private static bool LooksLikePrimitiveWeapon(string name)
        {
            return name.Contains("bow")
                || name.Contains("spear")
                || name.Contains("club")
                || name.Contains("mace")
                || name.Contains("ikwas")
                || name.Contains("pilum")
                || name.Contains("knife")
                || name.Contains("gladius")
                || name.Contains("longsword")
                || name.Contains("shortsword")
                || name.Contains("axe")
                || name.Contains("horn");
        }

        private static bool LooksLikeModernWeapon(string name)
        {
            return name.Contains("gun")
                || name.Contains("rifle")
                || name.Contains("pistol")
                || name.Contains("revolver")
                || name.Contains("shotgun")
                || name.Contains("smg")
                || name.Contains("lmg")
                || name.Contains("minigun")
                || name.Contains("charge")
                || name.Contains("laser")
                || name.Contains("plasma")
                || name.Contains("blaster")
                || name.Contains("launcher")
                || name.Contains("grenade");
        }

        /// <summary>
        /// Name keywords decide first. Otherwise an abstract sharp armor rating of at least 0.15
        /// marks the def as armor.
        /// </summary>
        private static bool LooksLikeArmor(ThingDef def)
        {
            string name = def.defName.ToLower();

            if (name.Contains("armor")
                || name.Contains("helmet")
                || name.Contains("vest")
                || name.Contains("flak")
                || name.Contains("shield")
                || name.Contains("plate")
                || name.Contains("marine")
                || name.Contains("recon")
                || name.Contains("cataphract"))
            {
                return true;
            }

            // If the stat lookup throws, the def is treated as clothing instead of stopping the
            // whole apparel scan.
            try
            {
                float sharp = def.GetStatValueAbstract(StatDefOf.ArmorRating_Sharp);
                return sharp >= 0.15f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike IsWeaponAllowedForTech, this checks only the tech level and not names. Items with
        /// TechLevel.Undefined pass for every faction because they sort below Medieval.
        /// </summary>
        private static bool IsTechAllowed(TechLevel itemTech, TechLevel factionTech)
        {
            if (LES_GenUtility.IsLowTech(factionTech))
            {
                return itemTech <= TechLevel.Medieval;
            }

            if (LES_GenUtility.IsIndustrial(factionTech))
            {
                return itemTech <= TechLevel.Industrial;
            }

            return true;
        }

        /// <summary>
        /// Cumulative thresholds on one roll in [0,1): below 0.6 gives high explosive (60%), below
        /// 0.9 incendiary (30%), below 0.92 EMP (2%), and the rest antigrain (8%). The result is
        /// null if the chosen def does not exist.
        /// </summary>
        public static ThingDef GetAmmoByWeightedRoll()
        {
            float roll = Rand.Value;

            if (roll < 0.6f)
            {
                return LES_BuildingUtility.GetThingDef("Shell_HighExplosive");
            }

            if (roll < 0.9f)
            {
                return LES_BuildingUtility.GetThingDef("Shell_Incendiary");
            }

            if (roll < 0.92f)
            {
                return LES_BuildingUtility.GetThingDef("Shell_EMP");
            }

            return LES_BuildingUtility.GetThingDef("Shell_AntigrainWarhead");
        }

        /// <summary>
        /// Lists the same four shells the weighted roll can return, keeping only those that resolve
        /// to a def.
        /// </summary>
        public static List<ThingDef> GetSafeAmmoDefs()
        {
            string[] names =
            {
                "Shell_HighExplosive",
                "Shell_Incendiary",
                "Shell_EMP",
                "Shell_AntigrainWarhead"
            };

            return names
                .Select(LES_BuildingUtility.GetThingDef)
                .Where(def => def != null)
                .ToList();
        }

        /// <summary>
        /// GetNamedSilentFail returns null for unknown names without logging, so missing animals
        /// are dropped. The result is null if none resolve.
        /// </summary>
        public static PawnKindDef GetRandomAnimalKind()
        {
            string[] animals =
            {
                "Cow",
                "Horse",
                "Pig",
                "Chicken",
                "Sheep",
                "Alpaca",
                "Dromedary",
                "Goat"
            };

            List<PawnKindDef> kinds = animals
                .Select(name => DefDatabase<PawnKindDef>.GetNamedSilentFail(name))
                .Where(def => def != null)
                .ToList();

            return kinds.RandomElementWithFallback();
        }

        /// <summary>
        /// Resolves one of the two fixed name sets rather than scanning the database, so only defs
        /// named in those sets can come back.
        /// </summary>
        public static List<ThingDef> GetVehicleLikeDefs(bool airOnly)
        {
            HashSet<string> source = airOnly ? FallbackAirVehicleDefs : FallbackGroundVehicleDefs;

            return source
                .Select(LES_BuildingUtility.GetThingDef)
                .Where(def => def != null)
                .ToList();
        }

        /// <summary>
        /// Joins the lowercased defName, label, def type name and thing class name into one string
        /// so the blacklist can match any of them. After that, defName keywords decide whether the
        /// def looks like a vehicle, and defName or label decides air versus ground.
        /// </summary>
        private static bool IsValidVehicleDef(ThingDef def, bool airOnly)
        {
            if (def == null || string.IsNullOrEmpty(def.defName))
            {
                return false;
            }

            string defName = def.defName.ToLower();
            string label = def.label == null ? "" : def.label.ToLower();
            string typeName = def.GetType().FullName == null ? "" : def.GetType().FullName.ToLower();
            string thingClass = def.thingClass == null ? "" : def.thingClass.FullName.ToLower();

            string combined = $"{defName} {label} {typeName} {thingClass}";

            if (IsVehicleBlacklisted(combined))
            {
                return false;
            }

            bool looksLikeVehicle =
                typeName.Contains("vehicle")
                || thingClass.Contains("vehicle")
                || defName.Contains("vehicle")
                || defName.Contains("car")
                || defName.Contains("truck")
                || defName.Contains("tank")
                || defName.Contains("bike")
                || defName.Contains("helicopter")
                || defName.Contains("heli")
                || defName.Contains("plane")
                || defName.Contains("air");

            if (!looksLikeVehicle)
            {
                return false;
            }

            bool looksAir =
                defName.Contains("heli")
                || defName.Contains("helicopter")
                || defName.Contains("air")
                || defName.Contains("plane")
                || label.Contains("heli")
                || label.Contains("helicopter")
                || label.Contains("air")
                || label.Contains("plane");

            // Shuttles are rejected after the vehicle test, so a def whose name contains "shuttle"
            // never qualifies as either air or ground.
            bool hardReject =
                defName.Contains("shuttle")
                || label.Contains("shuttle");

            if (hardReject)
            {
                return false;
            }

            if (airOnly)
            {
                return looksAir;
            }

            // Ground means any vehicle-like def that did not match the air keywords.
            return !looksAir;
        }

        /// <summary>
        /// Substring match on the combined string, so any of these words inside a longer name also
        /// blocks the def.
        /// </summary>
        private static bool IsVehicleBlacklisted(string combined)
        {
            return combined.Contains("blueprint")
                || combined.Contains("frame")
                || combined.Contains("buildable")
                || combined.Contains("wreck")
                || combined.Contains("crash")
                || combined.Contains("crashed")
                || combined.Contains("ruin")
                || combined.Contains("ruined")
                || combined.Contains("destroyed")
                || combined.Contains("damaged")
                || combined.Contains("debris")
                || combined.Contains("chunk")
                || combined.Contains("scrap")
                || combined.Contains("part")
                || combined.Contains("parts")
                || combined.Contains("radiator")
                || combined.Contains("transmission")
                || combined.Contains("engine")
                || combined.Contains("wheel")
                || combined.Contains("tire")
                || combined.Contains("tyre")
                || combined.Contains("component")
                || combined.Contains("incoming")
                || combined.Contains("leaving")
                || combined.Contains("skyfaller")
                || combined.Contains("shuttleincoming")
                || combined.Contains("shuttleleaving")
                || combined.Contains("passengershuttle")
                || combined.Contains("drop")
                || combined.Contains("arrival")
                || combined.Contains("mote")
                || combined.Contains("filth");
        }

        public static ThingDef GetRandomGroundVehicle()
        {
            return GetVehicleLikeDefs(false).RandomElementWithFallback();
        }

        public static ThingDef GetRandomAirVehicle()
        {
            return GetVehicleLikeDefs(true).RandomElementWithFallback();
        }
    }

    /// <summary>
    /// Runs the expansion once per map after a short delay, then keeps civilians and captives on
    /// the map at a fixed interval.
    /// </summary>
    public class LES_MapComponent : MapComponent
    {
        /// <summary>
        /// Saved with the map, so a settlement is expanded at most once even across save and
        /// reload.
        /// </summary>
        private bool processed = false;
        /// <summary>
        /// Also saved, so a save made before 600 ticks resumes the count instead of starting over.
        /// </summary>
        private int ticksAfterLoad = 0;

        public LES_MapComponent(Map map) : base(map)
        {
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref processed, "LES_processed", false);
            Scribe_Values.Look(ref ticksAfterLoad, "LES_ticksAfterLoad", 0);
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();

            // Once processed, this runs every 600 game ticks on every map with this component.
            // That includes maps that ShouldProcessMap rejected, because processed is set before
            // that check.
            if (processed)
            {
                if (Find.TickManager.TicksGame % 600 == 0)
                {
                    LES_PawnUtility.KeepAllCiviliansAndCaptivesOnMap(map);
                }
                return;
            }

            // Counts this component's own ticks, so the 600-tick wait starts when the map begins
            // ticking and not from TicksGame.
            ticksAfterLoad++;
            if (ticksAfterLoad < 600)
            {
                return;
            }

            // Set before the work so a rejected map or an exception is never retried on later
            // ticks.
            processed = true;

            try
            {
                if (!ShouldProcessMap())
                {
                    return;
                }

                Faction faction = map.ParentFaction;
                if (faction == null)
                {
                    return;
                }

                // The centre is computed once and shared, so the expansion and the extra
                // population are placed around the same cell. The settlement is expanded before
                // the population is added.
                IntVec3 center = LES_GenUtility.FindSettlementCenter(map, faction);
                LES_SettlementGenerator.GenerateFullSettlementExpansion(map, faction, center);
                LES_PawnUtility.GenerateExtraPopulation(map, faction, center);

                Log.Message("[Living Enemy Settlements] V4 processed hostile settlement for faction: " + faction.Name);
            }
            catch (Exception ex)
            {
                Log.Error("[Living Enemy Settlements] V4 error while expanding settlement: " + ex);
            }
        }

        /// <summary>
        /// Only non-home maps whose parent is a Settlement owned by a non-player faction hostile to
        /// the player qualify.
        /// </summary>
        private bool ShouldProcessMap()
        {
            if (map == null)
            {
                return false;
            }

            if (map.IsPlayerHome)
            {
                return false;
            }

            if (!(map.Parent is Settlement))
            {
                return false;
            }

            Faction faction = map.ParentFaction;
            // Faction.OfPlayer is checked for null before HostileTo is called with it.
            if (faction == null || Faction.OfPlayer == null)
            {
                return false;
            }

            if (faction == Faction.OfPlayer)
            {
                return false;
            }

            if (!faction.HostileTo(Faction.OfPlayer))
            {
                return false;
            }

            return true;
        }
    }
}
