// Stand-in for the host game: defs, the def database and the DefOf holders the mod names.
using System;
using System.Collections.Generic;
using RimWorld;

namespace Verse
{
    public enum ThingCategory
    {
        None,
        Pawn,
        Item,
        Building,
        Plant
    }

    public enum Traversability
    {
        Standable,
        PassThroughOnly,
        Impassable
    }

    public enum Tradeability
    {
        None,
        Sellable,
        Buyable,
        All
    }

    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public class StuffProperties
    {
        public List<string> categories = new List<string>();
    }

    public class ApparelProperties
    {
    }

    public class VerbProperties
    {
        public bool isMelee;

        public bool IsMeleeAttack => isMelee;
    }

    public class CompProperties
    {
        public Type compClass;
        public float fuelCapacity;
    }

    public class RaceProperties
    {
        public bool humanlike;

        public bool Humanlike => humanlike;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public Traversability passability;
        public TechLevel techLevel;
        public IntVec2 size = new IntVec2(1, 1);
        public bool destroyable = true;
        public int stackLimit = 1;
        public float generateCommonality = 1f;
        public Tradeability tradeability = Tradeability.All;
        public float armorRatingSharp;
        public StuffProperties stuffProps;
        public List<string> stuffCategories;
        public List<string> weaponTags;
        public ApparelProperties apparel;
        public List<VerbProperties> verbs;
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
        /// <summary>A building that fills its cell; conduits are not, so they lie under one.</summary>
        public bool isEdifice = true;

        public List<VerbProperties> Verbs => verbs;
        public bool MadeFromStuff => stuffCategories != null && stuffCategories.Count > 0;
        /// <summary>
        /// Only verbs make a weapon in this stub, while the host game also counts a thing with
        /// melee tools.
        /// </summary>
        public bool IsWeapon => category == ThingCategory.Item && verbs != null && verbs.Count > 0;
        public bool IsMeleeWeapon => IsWeapon && verbs.TrueForAll(v => v.IsMeleeAttack);
        public bool IsRangedWeapon => IsWeapon && !IsMeleeWeapon;
        public bool IsEdifice => category == ThingCategory.Building && isEdifice;
        public bool CanHaveFaction => category == ThingCategory.Building || category == ThingCategory.Pawn;
    }

    public class TerrainDef : Def
    {
        public Traversability passability;
    }

    public class HediffDef : Def
    {
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class RoofDef : Def
    {
    }

    public class JobDef : Def
    {
    }

    public class StatDef : Def
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        private static readonly List<T> all = new List<T>();

        public static IEnumerable<T> AllDefs => all;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out T old))
            {
                all.Remove(old);
            }

            byName[def.defName] = def;
            all.Add(def);
        }

        public static T GetNamedSilentFail(string defName)
        {
            return defName != null && byName.TryGetValue(defName, out T def) ? def : null;
        }

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null)
            {
                Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            }

            return def;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public enum TechLevel : byte
    {
        Undefined,
        Animal,
        Neolithic,
        Medieval,
        Industrial,
        Spacer,
        Ultra,
        Archotech
    }

    public class FactionDef : Def
    {
        public TechLevel techLevel;
        public PawnKindDef basicMemberKind;
        public bool isPlayer;
    }

    public static class StatDefOf
    {
        public static readonly StatDef ArmorRating_Sharp = new StatDef { defName = "ArmorRating_Sharp" };
    }

    public static class StatExtension
    {
        /// <summary>Only the sharp armour rating is a stat the mod reads; it is a field of the def here.</summary>
        public static float GetStatValueAbstract(this ThingDef def, StatDef stat, ThingDef stuff = null)
        {
            // The stuff argument is ignored and every other stat gives 0, where the host game
            // computes each stat from its workers and the stuff.
            return stat == StatDefOf.ArmorRating_Sharp ? def.armorRatingSharp : 0f;
        }
    }

    public static class RoofDefOf
    {
        /// <summary>
        /// Looked up by name on every read here, so a def that was never loaded logs an error and
        /// gives null; the host game binds DefOf fields once at startup.
        /// </summary>
        public static RoofDef RoofConstructed => DefDatabase<RoofDef>.GetNamed("RoofConstructed");
    }

    public static class JobDefOf
    {
        public static JobDef Wait => DefDatabase<JobDef>.GetNamed("Wait");
    }

    public static class PawnKindDefOf
    {
        public static PawnKindDef Colonist => DefDatabase<PawnKindDef>.GetNamed("Colonist");
    }
}
