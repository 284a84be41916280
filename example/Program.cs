// Example start: does the host game's part on the stand-in host in stubs/ (load defs, run the
// mod's [StaticConstructorOnStartup] classes, make factions and a settlement map, tick it) and
// prints what the mod made of the map.
using System;
using System.Linq;
using LivingEnemySettlements;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

public static class Program
{
    private const string Usage = "usage: example <tribal|industrial|spacer> [map size] [friendly|home]";

    /// <summary>
    /// Main returns 0 once the report is printed, or 1 after printing the usage line when the
    /// arguments do not fit.
    /// </summary>
    public static int Main(string[] args)
    {
        string[] techNames = { "tribal", "industrial", "spacer" };
        TechLevel[] techLevels = { TechLevel.Neolithic, TechLevel.Industrial, TechLevel.Spacer };
        // The name's position in techNames picks the level at the same position in techLevels:
        // "spacer" gives 2, so Spacer. A missing or unknown name gives -1.
        int techIndex = args.Length > 0 ? Array.IndexOf(techNames, args[0]) : -1;
        int size = 200;
        string kind = args.Length > 2 ? args[2] : "hostile";
        // Rejects an unknown tech, a fourth argument, a size that is not an integer or is below
        // 50, and any kind other than the three listed. For example, "example spacer 40" fails on
        // the size.
        if (techIndex < 0 || args.Length > 3 || (args.Length > 1 && (!int.TryParse(args[1], out size) || size < 50))
            || !new[] { "hostile", "friendly", "home" }.Contains(kind))
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        // This must run first, because the DefDatabase lookups below, starting with Soil, only
        // find defs that this call has read.
        ModLoader.LoadMod(typeof(LES_Startup).Assembly);

        Faction.OfPlayer = new Faction { def = new FactionDef { defName = "PlayerColony", isPlayer = true, techLevel = TechLevel.Industrial }, Name = "Player colony" };
        Faction other = new Faction { def = new FactionDef { defName = "Other", techLevel = techLevels[techIndex] }, Name = args[0] + " faction" };
        // Only "friendly" makes the faction non-hostile; with "home" it stays hostile while the
        // player owns the settlement.
        other.SetHostileTo(Faction.OfPlayer, kind != "friendly");
        Settlement settlement = new Settlement { Faction = kind == "home" ? Faction.OfPlayer : other };

        Map map = new Map(new IntVec3(size, 1, size), settlement, DefDatabase<TerrainDef>.GetNamed("Soil"));
        map.ConstructComponents();
        // Only maps in Find.Maps have their components ticked, so the map is added before the
        // loop.
        Find.Maps.Add(map);
        for (int i = 0; i < 1300; i++)
        {
            Find.TickManager.DoSingleTick();
        }

        var things = map.listerThings.AllThings.Where(t => !(t is Pawn)).ToList();
        Console.WriteLine("Things by def: " + things.Count + " in all");
        foreach (var group in things.GroupBy(t => t.def.defName).OrderByDescending(g => g.Count()))
        {
            Console.WriteLine("  " + group.Key + " " + group.Count());
        }

        Console.WriteLine("Terrain:");
        // Walks every cell by index i, with x = i % size and z = i / size; for size 200, i = 401
        // is cell (1, 0, 2).
        foreach (var group in Enumerable.Range(0, size * size).Select(i => new IntVec3(i % size, 0, i / size)).GroupBy(c => map.terrainGrid.TerrainAt(c).defName).OrderByDescending(g => g.Count()))
        {
            Console.WriteLine("  " + group.Key + " " + group.Count());
        }

        Console.WriteLine("Pawns: " + map.mapPawns.AllPawnsSpawned.Count + " in all");
        var pawns = map.mapPawns.AllPawnsSpawned;
        // Pawns without a faction go under the captives label, and the civilian suffix splits each
        // faction's pawns by LES_PawnUtility.IsCivilian.
        foreach (var group in pawns.GroupBy(p => (p.Faction?.Name ?? "captives, no faction") + (LES_PawnUtility.IsCivilian(p) ? ", LES_Civilian" : "")))
        {
            string weapons = string.Join(", ", group.GroupBy(p => p.equipment.Primary?.def.defName ?? "unarmed").Select(g => g.Key + " " + g.Count()));
            Console.WriteLine("  " + group.Key + ": " + group.Count() + " (" + weapons + "), waiting " + group.Count(p => p.CurJob?.def == JobDefOf.Wait));
        }

        foreach (Lord lord in map.lordManager.lords)
        {
            Console.WriteLine("Lord: " + lord.LordJob.GetType().Name + " of " + lord.faction.Name + " with " + lord.ownedPawns.Count + " pawns");
        }

        Pawn civilian = pawns.FirstOrDefault(p => p.Faction == other && LES_PawnUtility.IsCivilian(p));
        Pawn defender = pawns.FirstOrDefault(p => p.Faction == other && !LES_PawnUtility.IsCivilian(p));
        // Skipped when the other faction has no spawned civilian or no spawned non-civilian, since
        // FirstOrDefault then gives null.
        if (civilian != null && defender != null)
        {
            Console.WriteLine("Civilian casts a verb: " + new Verb { CasterPawn = civilian }.TryStartCastOn(defender));
            Console.WriteLine("Defender casts a verb: " + new Verb { CasterPawn = defender }.TryStartCastOn(civilian));
        }

        return 0;
    }
}
