// Stand-in for the host game: pawns with their trackers, pawn generation, factions, settlements,
// verbs, jobs and lords.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public enum Gender
    {
        None,
        Male,
        Female
    }

    [System.Flags]
    public enum DevelopmentalStage
    {
        None = 0,
        Newborn = 1,
        Baby = 2,
        Child = 4,
        Adult = 8
    }

    public enum PawnGenerationContext
    {
        All,
        PlayerStarter,
        NonPlayer
    }

    public static class ModsConfig
    {
        public static bool BiotechActive { get; set; }
    }

    public class Hediff
    {
        public HediffDef def;
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        public readonly HediffSet hediffSet = new HediffSet();

        public bool Dead { get; set; }

        public Hediff AddHediff(HediffDef def, object part = null, object dinfo = null)
        {
            Hediff hediff = new Hediff { def = def };
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary { get; private set; }

        public void AddEquipment(ThingWithComps thing)
        {
            // Replaces any current primary without a check, where the host game logs an error when
            // a pawn already holds one.
            Primary = thing;
        }

        public void DestroyAllEquipment()
        {
            Primary?.Destroy(DestroyMode.Vanish);
            Primary = null;
        }
    }

    public class Pawn_InventoryTracker
    {
        public readonly List<Thing> innerContainer = new List<Thing>();

        public void DestroyAll()
        {
            innerContainer.ForEach(t => t.Destroy(DestroyMode.Vanish));
            innerContainer.Clear();
        }
    }

    public class Pawn_ApparelTracker
    {
        public readonly List<Apparel> WornApparel = new List<Apparel>();

        public void Wear(Apparel apparel, bool dropReplacedApparel = true, bool locked = false)
        {
            // Both flags are ignored and worn apparel on the same layers is never removed, unlike
            // the host game.
            WornApparel.Add(apparel);
        }

        public void DestroyAll()
        {
            WornApparel.ForEach(a => a.Destroy(DestroyMode.Vanish));
            WornApparel.Clear();
        }
    }

    public class Pawn_JobTracker
    {
        public Job curJob;

        public void StopAll(bool ifLayingKeepLaying = false, bool canReturnToPool = true)
        {
            curJob = null;
        }

        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.NoTag, bool requestQueueing = false)
        {
            // The job starts at once and always succeeds here; the tag and queueing are ignored,
            // where the host game can queue the job or refuse it.
            curJob = job;
            return true;
        }
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public int ageBiologicalYears;
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_JobTracker jobs = new Pawn_JobTracker();

        public bool Dead => health.Dead;
        public RaceProperties RaceProps => def.race;
        public Job CurJob => jobs?.curJob;
    }

    /// <summary>What to generate. Only the kind, faction, tile, fixed ages, fixed gender and allowed stages are read.</summary>
    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public int Tile;
        public float? FixedBiologicalAge;
        public Gender? FixedGender;
        public DevelopmentalStage AllowedDevelopmentalStages;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1,
            bool b4 = false, bool b5 = false, bool b6 = false, bool b7 = true, bool b8 = false, float f9 = 1f,
            bool b10 = false, bool b11 = true, bool b12 = false, bool b13 = true, bool b14 = true, bool b15 = false,
            bool b16 = false, bool b17 = false, bool b18 = false, float f19 = 0f, float f20 = 0f, object o21 = null,
            float f22 = 1f, object o23 = null, object o24 = null, object o25 = null, object o26 = null, object o27 = null,
            float? fixedBiologicalAge = null, float? fixedChronologicalAge = null, Gender? fixedGender = null,
            object o31 = null, object o32 = null, object o33 = null, object o34 = null, bool b35 = false, bool b36 = false,
            bool b37 = false, bool b38 = false, object o39 = null, object o40 = null, object o41 = null, object o42 = null,
            object o43 = null, float f44 = 0f, DevelopmentalStage developmentalStages = DevelopmentalStage.Adult)
        {
            KindDef = kind;
            Faction = faction;
            Tile = tile;
            FixedBiologicalAge = fixedBiologicalAge;
            FixedGender = fixedGender;
            AllowedDevelopmentalStages = developmentalStages;
        }
    }

    public static class PawnGenerator
    {
        /// <summary>Refuses a fixed age whose stage is not allowed; ages under 18 count as Child, as the mod's callers count them.</summary>
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            if (request.FixedBiologicalAge is float age && (request.AllowedDevelopmentalStages & (age < 18 ? DevelopmentalStage.Child : DevelopmentalStage.Adult)) == 0)
            {
                throw new System.ArgumentException("Fixed age " + age + " is outside the allowed developmental stages " + request.AllowedDevelopmentalStages);
            }

            ThingDef race = request.KindDef.race;
            Pawn pawn = (Pawn)ThingMaker.MakeThing(race);
            pawn.kindDef = request.KindDef;
            pawn.SetFaction(request.Faction);
            pawn.gender = request.FixedGender ?? (Rand.Bool ? Gender.Male : Gender.Female);
            // The age defaults to 18 to 60 inclusive, and no name, gear, apparel or traits are
            // made, where the host game generates these from the kind.
            pawn.ageBiologicalYears = (int)(request.FixedBiologicalAge ?? Rand.RangeInclusive(18, 60));
            return pawn;
        }
    }

    public class Verb
    {
        public Pawn CasterPawn { get; set; }
        public Thing CurrentTarget { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartCastOn(Thing target)
        {
            return TryStartCastOn(target, false);
        }

        /// <summary>Starts a cast at a spawned target; a dead or missing caster cannot cast.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartCastOn(Thing target, bool surpriseAttack)
        {
            // Range, line of sight and any caster state other than death go unchecked in this
            // stub, unlike the host game.
            if (CasterPawn == null || CasterPawn.Dead || target == null || !target.Spawned)
            {
                return false;
            }

            CurrentTarget = target;
            return true;
        }
    }
}

namespace Verse.AI
{
    public enum JobTag
    {
        NoTag
    }

    public class Job
    {
        public JobDef def;
        public IntVec3 targetA;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, IntVec3 target)
        {
            return new Job { def = def, targetA = target };
        }
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob
    {
    }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
    }

    public class LordManager
    {
        public readonly List<Lord> lords = new List<Lord>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            Lord lord = new Lord { faction = faction, LordJob = lordJob };
            if (startingPawns != null)
            {
                // Pawns are only listed here; the host game also ties each pawn to the lord and
                // starts the lord's job.
                lord.ownedPawns.AddRange(startingPawns);
            }

            map.lordManager.lords.Add(lord);
            return lord;
        }
    }
}

namespace RimWorld
{
    using Verse;
    using Verse.AI.Group;

    public class Faction
    {
        public FactionDef def;
        private readonly HashSet<Faction> hostile = new HashSet<Faction>();

        public string Name { get; set; }
        public static Faction OfPlayer { get; set; }

        public bool HostileTo(Faction other) => other != null && other != this && (hostile.Contains(other) || other.hostile.Contains(this));

        public void SetHostileTo(Faction other, bool isHostile)
        {
            if (isHostile)
            {
                hostile.Add(other);
            }
            else
            {
                hostile.Remove(other);
                other.hostile.Remove(this);
            }
        }
    }

    public class LordJob_DefendPoint : LordJob
    {
        public IntVec3 Point { get; }

        public LordJob_DefendPoint(IntVec3 point)
        {
            Point = point;
        }
    }
}

namespace RimWorld.Planet
{
    public class MapParent
    {
        public Faction Faction { get; set; }
    }

    public class Settlement : MapParent
    {
    }
}
