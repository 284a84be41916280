// Stand-in for the host game: the map grid (things, terrain, roofs, fog per cell), its
// components, game ticks and saving values.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public class Map
    {
        private readonly List<Thing>[] things;
        public readonly TerrainGrid terrainGrid;
        public readonly RoofGrid roofGrid;
        public readonly FogGrid fogGrid;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly List<MapComponent> components = new List<MapComponent>();
        public readonly Verse.AI.Group.LordManager lordManager = new Verse.AI.Group.LordManager();

        public Map(IntVec3 size, MapParent parent, TerrainDef baseTerrain, int tile = 0)
        {
            Size = size;
            Parent = parent;
            Tile = tile;
            things = new List<Thing>[size.x * size.z];
            for (int i = 0; i < things.Length; i++)
            {
                things[i] = new List<Thing>();
            }

            terrainGrid = new TerrainGrid(this, baseTerrain);
            roofGrid = new RoofGrid(this);
            fogGrid = new FogGrid(this);
        }

        public IntVec3 Size { get; }
        public int Tile { get; }
        public MapParent Parent { get; }
        public Faction ParentFaction => Parent?.Faction;
        public bool IsPlayerHome => Parent is Settlement && ParentFaction != null && ParentFaction == Faction.OfPlayer;
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        internal int CellIndex(IntVec3 c) => c.z * Size.x + c.x;

        internal List<Thing> ThingsAt(IntVec3 c) => things[CellIndex(c)];

        /// <summary>Creates one of every MapComponent class with a constructor taking the map, as the host does for each map.</summary>
        public void ConstructComponents()
        {
            IEnumerable<Type> types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract);
            foreach (Type type in types)
            {
                if (!components.Any(c => c.GetType() == type))
                {
                    // A MapComponent class without a constructor taking the map makes Activator
                    // throw here and ends the loop, where the host game logs such a failure and
                    // goes on.
                    components.Add((MapComponent)Activator.CreateInstance(type, this));
                }
            }
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<IntVec3> OccupiedCells(Thing thing)
        {
            return thing is Pawn ? new[] { thing.Position } : GenAdj.OccupiedRect(thing.Position, thing.Rotation, thing.def.size).Cells.Where(c => c.InBounds(this));
        }

        internal void SpawnThing(Thing thing)
        {
            thing.Map = this;
            foreach (IntVec3 c in OccupiedCells(thing))
            {
                ThingsAt(c).Add(thing);
            }

            listerThings.AllThings.Add(thing);
            if (thing is Pawn pawn)
            {
                mapPawns.AllPawnsSpawned.Add(pawn);
            }
        }

        internal void DeSpawn(Thing thing)
        {
            foreach (IntVec3 c in OccupiedCells(thing))
            {
                ThingsAt(c).Remove(thing);
            }

            listerThings.AllThings.Remove(thing);
            if (thing is Pawn pawn)
            {
                mapPawns.AllPawnsSpawned.Remove(pawn);
            }

            thing.Map = null;
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
    }

    /// <summary>One value per map cell.</summary>
    public abstract class CellGrid<T>
    {
        private readonly Map map;
        private readonly T[] grid;

        protected CellGrid(Map map, T initial)
        {
            this.map = map;
            grid = Enumerable.Repeat(initial, map.Size.x * map.Size.z).ToArray();
        }

        protected T this[IntVec3 c]
        {
            get => grid[map.CellIndex(c)];
            set => grid[map.CellIndex(c)] = value;
        }
    }

    public class TerrainGrid : CellGrid<TerrainDef>
    {
        public TerrainGrid(Map map, TerrainDef baseTerrain) : base(map, baseTerrain)
        {
        }

        public TerrainDef TerrainAt(IntVec3 c) => this[c];

        public void SetTerrain(IntVec3 c, TerrainDef def) => this[c] = def;
    }

    public class RoofGrid : CellGrid<RoofDef>
    {
        public RoofGrid(Map map) : base(map, null)
        {
        }

        public RoofDef RoofAt(IntVec3 c) => this[c];

        public void SetRoof(IntVec3 c, RoofDef def) => this[c] = def;
    }

    public class FogGrid : CellGrid<bool>
    {
        public FogGrid(Map map) : base(map, false)
        {
        }

        public bool IsFogged(IntVec3 c) => this[c];

        public void SetFogged(IntVec3 c, bool value) => this[c] = value;
    }

    public abstract class MapComponent
    {
        public Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void ExposeData()
        {
        }

        public virtual void MapComponentTick()
        {
        }
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>Advances the game one tick and ticks every component of every map.</summary>
        public void DoSingleTick()
        {
            // Only map components tick in this stub; things, pawns, jobs and the world do not
            // advance as they do in the host game.
            TicksGame++;
            foreach (Map map in Find.Maps)
            {
                foreach (MapComponent component in map.components.ToList())
                {
                    component.MapComponentTick();
                }
            }
        }
    }

    public static class Find
    {
        public static TickManager TickManager { get; set; } = new TickManager();
        public static List<Map> Maps { get; } = new List<Map>();
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars
    }

    /// <summary>Saving writes values by label into a dictionary; loading reads them back, or the default.</summary>
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static Dictionary<string, object> values = new Dictionary<string, object>();
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Saving stores the value even when it equals the default, which the host game skips
            // writing.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.values[label] = value;
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                value = Scribe.values.TryGetValue(label, out object saved) ? (T)saved : defaultValue;
            }
        }
    }
}
