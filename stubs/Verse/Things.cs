// Stand-in for the host game: things on the map, making, spawning and placing them, and the
// per-cell queries the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public enum DestroyMode
    {
        Vanish
    }

    public enum WipeMode
    {
        Vanish
    }

    public enum ThingPlaceMode
    {
        Near
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        private Faction faction;

        public ThingDef Stuff { get; set; }
        public IntVec3 Position { get; set; } = IntVec3.Invalid;
        public Rot4 Rotation { get; set; }
        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }
        public Faction Faction => faction;

        public virtual void SetFaction(Faction newFaction)
        {
            faction = newFaction;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Destroyed)
            {
                return;
            }

            Map?.DeSpawn(this);
            Destroyed = true;
        }

        public virtual T TryGetComp<T>() where T : ThingComp => null;

        public override string ToString() => def?.defName ?? GetType().Name;
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps;

        public override T TryGetComp<T>()
        {
            if (comps == null)
            {
                comps = new List<ThingComp>();
                foreach (CompProperties props in def.comps)
                {
                    ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                    comp.parent = this;
                    comp.props = props;
                    comps.Add(comp);
                }
            }

            return comps.OfType<T>().FirstOrDefault();
        }
    }

    public class Building : ThingWithComps
    {
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.Stuff = def.MadeFromStuff ? stuff : null;
            return thing;
        }
    }

    public static class GenAdj
    {
        /// <summary>
        /// The cells a thing of the given size covers at a cell, turned by the rotation: facing
        /// north an even side reaches one cell further north or east, and turning it about the
        /// cell sends that cell east and south, south and west, or west and north.
        /// </summary>
        public static CellRect OccupiedRect(IntVec3 center, Rot4 rot, IntVec2 size)
        {
            int width = rot.IsHorizontal ? size.z : size.x;
            int height = rot.IsHorizontal ? size.x : size.z;
            int left = rot == Rot4.South || rot == Rot4.West ? width / 2 : (width - 1) / 2;
            int below = rot == Rot4.South || rot == Rot4.East ? height / 2 : (height - 1) / 2;
            return new CellRect(center.x - left, center.z - below, width, height);
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            return Spawn(thing, cell, map, thing.Rotation, wipeMode, false, false);
        }

        /// <summary>
        /// Puts the thing on every cell it covers. Wiping vanishes the things already there that
        /// cannot share a cell with it: an edifice displaces edifices, items and plants; any other
        /// non-pawn thing displaces only things of its own def.
        /// </summary>
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map, Rot4 rot, WipeMode wipeMode, bool respawningAfterLoad, bool forbidLeavingDead)
        {
            if (!cell.InBounds(map))
            {
                throw new InvalidOperationException("Tried to spawn " + thing + " out of bounds at " + cell);
            }

            thing.Rotation = rot;
            thing.Position = cell;
            if (!(thing is Pawn))
            {
                foreach (IntVec3 c in map.OccupiedCells(thing))
                {
                    foreach (Thing old in c.GetThingList(map).Where(t => !(t is Pawn) && (thing.def.IsEdifice
                        ? t.def.IsEdifice || t.def.category == ThingCategory.Item || t.def.category == ThingCategory.Plant
                        : t.def == thing.def)).ToList())
                    {
                        old.Destroy(DestroyMode.Vanish);
                    }
                }
            }

            map.SpawnThing(thing);
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Spawns the thing on the nearest standable cell that holds no other item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            for (int radius = 0; radius < Math.Max(map.Size.x, map.Size.z); radius++)
            {
                foreach (IntVec3 c in new CellRect(center.x, center.z, 1, 1).ExpandedBy(radius).EdgeCells)
                {
                    if (c.InBounds(map) && c.Standable(map) && !c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item))
                    {
                        GenSpawn.Spawn(thing, c, map);
                        return true;
                    }
                }
            }

            return false;
        }
    }

    public static class CellFinder
    {
        public static IntVec3 RandomCell(Map map)
        {
            return new IntVec3(Rand.Range(0, map.Size.x), 0, Rand.Range(0, map.Size.z));
        }
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map)
        {
            return c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        }

        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.ThingsAt(c);

        public static TerrainDef GetTerrain(this IntVec3 c, Map map) => map.terrainGrid.TerrainAt(c);

        public static bool Fogged(this IntVec3 c, Map map) => map.fogGrid.IsFogged(c);

        /// <summary>The edifice on the cell, if any: a building that fills it, not a conduit under one.</summary>
        public static Building GetEdifice(this IntVec3 c, Map map)
        {
            return c.GetThingList(map).OfType<Building>().FirstOrDefault(b => b.def.IsEdifice);
        }

        public static Pawn GetFirstPawn(this IntVec3 c, Map map)
        {
            return c.GetThingList(map).OfType<Pawn>().FirstOrDefault();
        }

        /// <summary>A pawn can stand here: the terrain and any building on the cell let it.</summary>
        public static bool Standable(this IntVec3 c, Map map)
        {
            if (!c.InBounds(map))
            {
                return false;
            }

            TerrainDef terrain = c.GetTerrain(map);
            if (terrain != null && terrain.passability != Traversability.Standable)
            {
                return false;
            }

            return c.GetThingList(map).All(t => t.def.passability == Traversability.Standable);
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Plant : ThingWithComps
    {
    }

    public class Apparel : ThingWithComps
    {
    }

    public class CompPowerBattery : ThingComp
    {
        public float StoredEnergyPct { get; private set; }

        public void SetStoredEnergyPct(float pct)
        {
            StoredEnergyPct = pct;
        }
    }

    public class CompRefuelable : ThingComp
    {
        public float Fuel { get; private set; }

        public CompProperties Props => props;

        public void Refuel(float amount)
        {
            Fuel = Math.Min(Props.fuelCapacity, Fuel + amount);
        }
    }

    public static class GenStuff
    {
        /// <summary>The first stuff def whose categories meet the def's stuff categories.</summary>
        public static ThingDef DefaultStuffFor(ThingDef def)
        {
            if (!def.MadeFromStuff)
            {
                return null;
            }

            return DefDatabase<ThingDef>.AllDefs.FirstOrDefault(s => s.stuffProps != null && s.stuffProps.categories.Any(def.stuffCategories.Contains));
        }
    }
}
