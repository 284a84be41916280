using LivingEnemySettlements;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

// The host's state (defs, factions, maps, ticks, log) is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part for the tests: defs from XML, startup, factions, maps and ticks.</summary>
public static class Host
{
    static Host()
    {
        ModLoader.LoadMod(typeof(LES_Startup).Assembly);
        Faction.OfPlayer = new Faction { def = new FactionDef { isPlayer = true, techLevel = TechLevel.Industrial }, Name = "Player" };
    }

    public static Faction NewFaction(TechLevel tech, bool hostile = true)
    {
        Faction faction = new Faction { def = new FactionDef { techLevel = tech }, Name = tech + " faction" };
        faction.SetHostileTo(Faction.OfPlayer, hostile);
        return faction;
    }

    /// <summary>A map made and ticked as the host does, with only this map in the game.</summary>
    public static Map TickedMap(MapParent parent, int ticks = 600)
    {
        Map map = new Map(new IntVec3(200, 1, 200), parent, DefDatabase<TerrainDef>.GetNamed("Soil"));
        map.ConstructComponents();
        Find.Maps.Clear();
        Find.Maps.Add(map);
        Tick(ticks);
        return map;
    }

    public static void Tick(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            Find.TickManager.DoSingleTick();
        }
    }
}
