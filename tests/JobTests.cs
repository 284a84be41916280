/*
 * Drives the whole host through Host.TickedMap and checks what the mod does to a settlement map
 * once the map has ticked 600 times: hostile settlements get buildings, paths, loot and pawns, and
 * other maps stay empty. The log, tick count and random seed are shared static state. Tests record
 * the log length before acting and read only the lines after it. They set Rand.Seed before making
 * the map so that generation rolls the same way on each run.
 */
using System.Collections.Generic;
using System.Linq;
using LivingEnemySettlements;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;
using Xunit;

public class JobTests
{
    /// <summary>Armed defenders are the faction's humanlike pawns that are not civilians; vehicle defenders are not humanlike.</summary>
    private static bool IsDefender(Pawn p, Faction faction) => p.Faction == faction && p.RaceProps.Humanlike && !LES_PawnUtility.IsCivilian(p);

    /// <summary>
    /// Log.Lines keeps every line from every test, so skipping the first start entries leaves only
    /// what this test wrote.
    /// </summary>
    private static List<string> LogSince(int start) => Log.Lines.Skip(start).Select(l => l.Value).ToList();

    /// <summary>
    /// Each row names one defense the tech must build and one from another tech that must not
    /// appear.
    /// </summary>
    [Theory]
    [InlineData(TechLevel.Neolithic, "TrapSpike", "Turret_MiniTurret", 7)]
    [InlineData(TechLevel.Industrial, "Turret_MiniTurret", "TrapSpike", 7)]
    [InlineData(TechLevel.Industrial, "Turret_Autocannon", "TrapSpike", 8)]
    public void HostileSettlementGetsModulesPathsAndPerimeterOfItsTech(TechLevel tech, string defense, string otherTechDefense, int seed)
    {
        // Late fields may be laid over a path; these seeds leave the paths at the center uncovered.
        // Seed 8 rolls the super fortress, whose turrets lie outside the conduit-filled nests.
        Rand.Seed = seed;
        Faction faction = Host.NewFaction(tech);
        // Taken before the map exists, so the settlement's generation lines are the first ones
        // counted.
        int logStart = Log.Lines.Count;
        // 599 ticks leave the map one tick short of generating, which the next assert checks.
        Map map = Host.TickedMap(new Settlement { Faction = faction }, 599);
        Assert.Empty(map.listerThings.AllThings);

        // The 600th tick is the one that fills the settlement.
        Host.Tick(1);

        List<string> lines = LogSince(logStart);
        Assert.DoesNotContain(lines, l => l.Contains("failed to place"));
        // Single demands exactly one "Modules: " line; its last ": "-separated field is parsed as
        // the module count, which must be at least 9.
        Assert.True(int.Parse(lines.Single(l => l.Contains("Modules: ")).Split(": ").Last()) >= 9);
        HashSet<string> defs = map.listerThings.AllThings.Select(t => t.def.defName).ToHashSet();
        Assert.Contains(defs, d => d == "Silver" || d == "Gold");
        Assert.Contains(defs, d => d.StartsWith("Medicine"));
        Assert.Contains(map.listerThings.AllThings, t => t.def.IsWeapon);
        // The center cell carries the tech's path terrain only while no later field covers it,
        // hence the chosen seeds.
        Assert.Equal(LES_BuildingUtility.GetPathTerrainForTech(tech), map.terrainGrid.TerrainAt(map.Center));
        Assert.Contains("Wall", defs);
        Assert.Contains(defense, defs);
        Assert.DoesNotContain(otherTechDefense, defs);
        // Each powered building must share its cell with a hidden conduit.
        string[] powered = { "StandingLamp", "Cooler", "Telescope", "Turret_MiniTurret", "Turret_Autocannon" };
        Assert.All(map.listerThings.AllThings.Where(t => powered.Contains(t.def.defName)),
            t => Assert.Contains(t.Position.GetThingList(map), c => c.def.defName == "PowerConduitHidden"));
        // Vehicle pawns are known by the "VVERaid_" kind prefix and appear only for Industrial
        // factions.
        List<Pawn> vehicles = map.mapPawns.AllPawnsSpawned.Where(p => p.kindDef.defName.StartsWith("VVERaid_")).ToList();
        Assert.Equal(tech == TechLevel.Industrial, vehicles.Count > 0);
        Assert.All(vehicles, p => Assert.Equal(faction, p.Faction));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ProcessedSettlementGetsArmedDefendersUnderLordCiviliansAndCaptives(bool biotech)
    {
        // This seed gives a child captive when Biotech is active.
        Rand.Seed = 1;
        // Biotech is on only while the map generates inside TickedMap, then reset so later tests
        // see it off.
        ModsConfig.BiotechActive = biotech;
        Faction faction = Host.NewFaction(TechLevel.Industrial);
        Map map = Host.TickedMap(new Settlement { Faction = faction });
        ModsConfig.BiotechActive = false;
        List<Pawn> pawns = map.mapPawns.AllPawnsSpawned;

        List<Pawn> defenders = pawns.Where(p => IsDefender(p, faction)).ToList();
        Assert.InRange(defenders.Count, 40, 55);
        Assert.All(defenders, p => Assert.True(p.equipment.Primary.def.IsRangedWeapon));
        Lord lord = Assert.Single(map.lordManager.lords);
        Assert.Equal(map.Center, Assert.IsType<LordJob_DefendPoint>(lord.LordJob).Point);
        // Assert.Equal on lists compares order too, so the lord must own exactly the defenders in
        // spawn order.
        Assert.Equal(defenders, lord.ownedPawns);

        List<Pawn> civilians = pawns.Where(p => p.Faction == faction && LES_PawnUtility.IsCivilian(p)).ToList();
        Assert.InRange(civilians.Count, 15, 25);
        Assert.All(civilians, p => Assert.Null(p.equipment.Primary));
        Assert.All(civilians, p => Assert.Equal(JobDefOf.Wait, p.CurJob.def));
        // Children appear among civilians exactly when Biotech was active.
        Assert.Equal(biotech, civilians.Any(p => p.ageBiologicalYears < 18));

        // Captives are the spawned pawns that belong to no faction.
        List<Pawn> captives = pawns.Where(p => p.Faction == null).ToList();
        Assert.InRange(captives.Count, 1, 20);
        Assert.All(captives, p => Assert.True(LES_PawnUtility.IsCivilian(p)));
        Assert.All(captives, p => Assert.Single(p.apparel.WornApparel));
        Assert.Equal(biotech, captives.Any(p => p.ageBiologicalYears < 18));
    }

    [Fact]
    public void CiviliansAndCaptivesAreSentBackToWaitEvery600Ticks()
    {
        Faction faction = Host.NewFaction(TechLevel.Spacer);
        Map map = Host.TickedMap(new Settlement { Faction = faction });
        List<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
        Pawn civilian = pawns.First(p => p.Faction == faction && LES_PawnUtility.IsCivilian(p));
        Pawn captive = pawns.First(p => p.Faction == null);
        Pawn defender = pawns.First(p => IsDefender(p, faction));
        // Clearing the jobs shows whether the periodic pass gives them back.
        civilian.jobs.curJob = null;
        captive.jobs.curJob = null;

        // TicksGame is not reset between tests, so this steps to one tick before the next multiple
        // of 600; at 1800, for instance, it ticks 599 to 2399.
        Host.Tick(599 - Find.TickManager.TicksGame % 600);
        Assert.Null(civilian.CurJob);

        // At the multiple of 600, civilians and captives are set to wait again, while the
        // defender's job is left alone.
        Host.Tick(1);
        Assert.Equal(JobDefOf.Wait, civilian.CurJob.def);
        Assert.Equal(JobDefOf.Wait, captive.CurJob.def);
        Assert.Null(defender.CurJob);
    }

    [Fact]
    public void CivilianCannotCastVerbButDefenderCan()
    {
        Faction faction = Host.NewFaction(TechLevel.Spacer);
        List<Pawn> pawns = Host.TickedMap(new Settlement { Faction = faction }).mapPawns.AllPawnsSpawned;
        Pawn civilian = pawns.First(p => p.Faction == faction && LES_PawnUtility.IsCivilian(p));
        Pawn defender = pawns.First(p => IsDefender(p, faction));

        // Both calls, with and without the extra true argument, must refuse a civilian caster.
        Assert.False(new Verb { CasterPawn = civilian }.TryStartCastOn(defender));
        Assert.False(new Verb { CasterPawn = civilian }.TryStartCastOn(defender, true));
        Assert.True(new Verb { CasterPawn = defender }.TryStartCastOn(civilian));
    }

    [Theory]
    [InlineData("home")]
    [InlineData("not a settlement")]
    [InlineData("friendly")]
    [InlineData("no faction")]
    public void MapsOtherThanHostileSettlementsAreLeftAlone(string kind)
    {
        Faction faction = Host.NewFaction(TechLevel.Industrial, hostile: kind != "friendly");
        int logStart = Log.Lines.Count;
        // "home" gives the player faction, "no faction" gives null, and "friendly" gives a faction
        // that is not hostile. "not a settlement" keeps the hostile faction on a plain MapParent.
        MapParent parent = kind == "not a settlement" ? new MapParent() : new Settlement();
        parent.Faction = kind == "home" ? Faction.OfPlayer : kind == "no faction" ? null : faction;

        // 1200 ticks span two full 600-tick periods, so a skipped map gets two chances to be
        // filled and must still show nothing.
        Map map = Host.TickedMap(parent, 1200);

        Assert.Empty(map.listerThings.AllThings);
        Assert.Empty(LogSince(logStart));
    }

    /// <summary>Saves the map's component and loads it into a new map that takes its place, as a reload does.</summary>
    private static Map Reload(Map saved)
    {
        // The component is written in Saving mode. A fresh map's component then reads it in
        // LoadingVars mode, and the mode goes back to Inactive so later code is not left scribing.
        Scribe.mode = LoadSaveMode.Saving;
        saved.GetComponent<LES_MapComponent>().ExposeData();
        Map loaded = new Map(saved.Size, saved.Parent, DefDatabase<TerrainDef>.GetNamed("Soil"));
        loaded.ConstructComponents();
        Scribe.mode = LoadSaveMode.LoadingVars;
        loaded.GetComponent<LES_MapComponent>().ExposeData();
        Scribe.mode = LoadSaveMode.Inactive;
        // Replacing entry 0 makes ticks reach the loaded map instead of the saved one.
        Find.Maps[0] = loaded;
        return loaded;
    }

    [Fact]
    public void SavedCountAndProcessedFlagSurviveReload()
    {
        // The count stands at 300 when the map is saved, so after the reload 299 more ticks must
        // leave the map empty and the 300th must fill it.
        Map loaded = Reload(Host.TickedMap(new Settlement { Faction = Host.NewFaction(TechLevel.Industrial) }, 300));

        Host.Tick(299);
        Assert.Empty(loaded.listerThings.AllThings);
        Host.Tick(1);
        Assert.NotEmpty(loaded.listerThings.AllThings);

        // Only the component is carried over, so the reloaded map starts empty; with the processed
        // flag kept, 600 further ticks must add nothing.
        Map reloaded = Reload(loaded);
        Host.Tick(600);
        Assert.Empty(reloaded.listerThings.AllThings);
    }
}
