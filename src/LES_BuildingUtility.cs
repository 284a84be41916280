/*
 * Places the buildings and terrain of a generated enemy base onto a live map, one cell or
 * rectangle at a time. Nearly every building path ends in SpawnBuilding. It clears the rotated
 * footprint through PrepareOccupiedRectForConstruction and PrepareCellForConstruction, rechecks it
 * with CanPlaceBuildingAt, makes the thing through MakeThingSafe and then sets the faction. Room
 * builders, template building, lights, turrets, barricades and fences are thin layers over that
 * path. The stack spawners share a caller-owned ref index so that successive calls fill distinct
 * cells. Defs are looked up by name and come back null when absent, so most material and floor
 * getters are fallback chains. The roof, SetTerrain and conduit helpers swallow their own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;

namespace LivingEnemySettlements
{
    /// <summary>
    /// Holds no fields, so every method works only on the map and the arguments passed in. Order
    /// matters only where one call's clearing or painting has to happen before another's spawn.
    /// </summary>
    public static class LES_BuildingUtility
    {
        /// <summary>
        /// Lays floor over the whole rect, rings its edge with walls and one door, and roofs the
        /// interior. The door goes on the bottom edge (minZ) at the rect's centre column; for a
        /// rect from x=10 to x=16 that is x=13. Walls and door spawn with destroyBuildings=true, so
        /// any building already on the ring is removed first. Plants, items and chunk or rock
        /// buildings are cleared on every spawn regardless.
        /// </summary>
        public static void BuildRoomShell(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech,
            ThingDef wallStuffOverride = null)
        {
            // Null when none of the tech-level floors exists; PrepareTerrainForBase then leaves
            // each cell's terrain as it is.
            TerrainDef floor = GetFloorForTech(tech);

            // Террейн под ногами и только в прямоугольнике.
            // Ничего вокруг не вайпать и не выравнивать.
            foreach (IntVec3 c in rect.Cells)
            {
                PrepareTerrainForBase(c, map, floor);
            }

            ThingDef wallDef = GetThingDef("Wall");
            ThingDef doorDef = GetThingDef("Door");
            // An explicit stuff wins; otherwise wood or stone for low tech and steel or wood above
            // it. MakeThingSafe swaps any stuff the wall def cannot use for that def's default.
            ThingDef wallStuff = wallStuffOverride ?? GetStuffForWalls(tech);

            // Спавним ТОЛЬКО внешний периметр. Больше НИЧЕГО.
            foreach (IntVec3 c in rect.EdgeCells)
            {
                // Only one bottom-row cell has the centre column, so exactly one edge cell becomes
                // a door.
                bool door = c.x == rect.CenterCell.x && c.z == rect.minZ;

                if (door)
                {
                    // SpawnBuilding уже вайпает свою форму в destroyBuildings=true
                    SpawnBuilding(doorDef, map, faction, c, GetStuffForDoor(tech), Rot4.South, true);
                }
                else
                {
                    // A spawn that fails, for example because a pawn stands on the cell, leaves a
                    // gap in the ring, and the loop carries on.
                    SpawnBuilding(wallDef, map, faction, c, wallStuff, Rot4.South, true);
                }
            }

            // Крыша вручную, без руфити.
            AddRoof(map, rect.ContractedBy(1));
        }
        /// <summary>
        /// Builds two nested rings: the outer shell from BuildRoomShell and a second ring one cell
        /// in. Contracting keeps the centre column, so the inner door sits directly behind the
        /// outer one at minZ+1. For a 9x9 rect the rings are 9x9 and 7x7, and the last call roofs
        /// the 5x5 core; the shell call has already roofed the whole 7x7 area including the inner
        /// ring.
        /// </summary>
        public static void BuildDoubleWallRoom(Map map,Faction faction,CellRect rect,TechLevel tech,ThingDef wallStuffOverride=null)
        {
            BuildRoomShell(map,faction,rect,tech,wallStuffOverride);
            BuildWallRing(map,faction,rect.ContractedBy(1),tech,wallStuffOverride);
            AddRoof(map,rect.ContractedBy(2));
        }

        /// <summary>
        /// Adds a third ring two cells in, so the three doors line up on the centre column at minZ,
        /// minZ+1 and minZ+2. A 9x9 rect leaves a 3x3 room, and the rect must be at least 7 wide
        /// and tall for any cell to remain inside the third ring.
        /// </summary>
        public static void BuildTripleWallRoom(Map map,Faction faction,CellRect rect,TechLevel tech,ThingDef wallStuffOverride=null)
        {
            BuildRoomShell(map,faction,rect,tech,wallStuffOverride);
            BuildWallRing(map,faction,rect.ContractedBy(1),tech,wallStuffOverride);
            BuildWallRing(map,faction,rect.ContractedBy(2),tech,wallStuffOverride);
            AddRoof(map,rect.ContractedBy(3));
        }

        /// <summary>
        /// Lays only the perimeter walls and the centred bottom door, with no terrain preparation
        /// and no roof; the callers handle both.
        /// </summary>
        private static void BuildWallRing(Map map,Faction faction,CellRect rect,TechLevel tech,ThingDef wallStuffOverride)
        {
            ThingDef wallDef=GetThingDef("Wall");
            ThingDef doorDef=GetThingDef("Door");
            ThingDef wallStuff=wallStuffOverride ?? GetStuffForWalls(tech);

            foreach(IntVec3 c in rect.EdgeCells)
            {
                bool door=c.x==rect.CenterCell.x && c.z==rect.minZ;
                if(door)
                {
                    SpawnBuilding(doorDef,map,faction,c,GetStuffForDoor(tech),Rot4.South,true);
                }
                else
                {
                    SpawnBuilding(wallDef,map,faction,c,wallStuff,Rot4.South,true);
                }
            }
        }
        /// <summary>
        /// Puts constructed roof on every in-bounds cell of rect. Each cell is tried separately, so
        /// one cell that throws does not stop the rest, and an empty or off-map rect does nothing.
        /// </summary>
        public static void AddRoof(Map map,CellRect rect)
        {
            if(map==null)
            {
                return;
            }

            foreach(IntVec3 c in rect.Cells)
            {
                if(!c.InBounds(map))
                {
                    continue;
                }

                try
                {
                    map.roofGrid.SetRoof(c,RoofDefOf.RoofConstructed);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Mirrors AddRoof; a null roof def removes whatever roof the cell had.
        /// </summary>
        public static void RemoveRoof(Map map,CellRect rect)
        {
            if(map==null)
            {
                return;
            }

            foreach(IntVec3 c in rect.Cells)
            {
                if(!c.InBounds(map))
                {
                    continue;
                }

                try
                {
                    map.roofGrid.SetRoof(c,null);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// With a non-null preferredTerrain, the first branch replaces terrain that is missing,
        /// impassable, or whose lower-cased defName contains water, marsh or mud. The second branch
        /// replaces every remaining cell, which is passable and non-null. So a non-null
        /// preferredTerrain lands on every in-bounds cell, and a null one leaves the cell alone.
        /// </summary>
        public static void PrepareTerrainForBase(IntVec3 cell,Map map,TerrainDef preferredTerrain)
        {
            if(map==null || !cell.InBounds(map))
            {
                return;
            }

            TerrainDef currentTerrain=cell.GetTerrain(map);

            bool currentTerrainIsBad=
                currentTerrain==null ||
                currentTerrain.passability==Traversability.Impassable ||
                currentTerrain.defName.ToLower().Contains("water") ||
                currentTerrain.defName.ToLower().Contains("marsh") ||
                currentTerrain.defName.ToLower().Contains("mud");

            if(preferredTerrain!=null && currentTerrainIsBad)
            {
                map.terrainGrid.SetTerrain(cell,preferredTerrain);
                return;
            }

            // Если terrain опасный — меняем.
            // Если terrain обычный — можно тоже привести к нужному покрытию.
            if(preferredTerrain!=null && currentTerrain!=null && currentTerrain.passability!=Traversability.Impassable)
            {
                map.terrainGrid.SetTerrain(cell,preferredTerrain);
            }
        }
        /// <summary>
        /// Writes one cell after guarding map, terrain and bounds. Unlike PrepareTerrainForBase it
        /// ignores the current terrain, and it swallows any exception from the terrain grid.
        /// </summary>
        public static void SetTerrain(Map map,IntVec3 cell,TerrainDef terrain)
        {
            if(map==null || terrain==null || !cell.InBounds(map))
            {
                return;
            }

            try
            {
                map.terrainGrid.SetTerrain(cell,terrain);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Paints every in-bounds cell of rect; off-map cells are skipped quietly.
        /// </summary>
        public static void SetTerrainInRect(Map map,CellRect rect,TerrainDef terrain)
        {
            if(map==null || terrain==null)
            {
                return;
            }

            foreach(IntVec3 c in rect.Cells)
            {
                if(c.InBounds(map))
                {
                    SetTerrain(map,c,terrain);
                }
            }
        }

        /// <summary>
        /// Clears one cell before something is built on it. It keeps pawns, non-destroyable defs
        /// and any def whose name contains geyser. Plants and items always vanish, and buildings
        /// whose name contains chunk or rock always vanish. Other buildings vanish only when
        /// destroyBuildings is true, and things of any other category stay. DestroyMode.Vanish
        /// leaves no leavings behind.
        /// </summary>
        public static void PrepareCellForConstruction(IntVec3 cell,Map map,bool destroyBuildings)
        {
            if(map==null || !cell.InBounds(map))
            {
                return;
            }

            // Copied to a list because Destroy takes the thing out of the cell's live thing list,
            // which would break the foreach.
            List<Thing> thingsInCell=cell.GetThingList(map).ToList();

            foreach(Thing thing in thingsInCell)
            {
                // Skips entries already destroyed earlier in this same loop and things without a
                // def.
                if(thing==null || thing.Destroyed || thing.def==null)
                {
                    continue;
                }

                // НИКОГДА не трогаем существ и пешек
                if(thing is Pawn)
                {
                    continue;
                }

                // Если def вообще запрещено ломать системой — не трогаем.
                if(!thing.def.destroyable)
                {
                    continue;
                }

                // Lower-cased once so that all the name checks below ignore case.
                string defName=thing.def.defName.ToLower();

                // Отдельно защищаем геизеры даже если вдруг destroyable=true.
                if(defName.Contains("steamgeyser") || defName.Contains("geyser"))
                {
                    continue;
                }

                // Растения, корни, кактусы, трава — всё удаляем
                if(thing.def.category==ThingCategory.Plant)
                {
                    thing.Destroy(DestroyMode.Vanish);
                }

                // Разобранные завалы и мусор
                else if(thing.def.category==ThingCategory.Item)
                {
                    thing.Destroy(DestroyMode.Vanish);
                }

                // Постройки — опционально
                else if(thing.def.category==ThingCategory.Building)
                {
                    // Геизер выше уже защищен, камни удаляем всегда,
                    // всё остальное — только если разрешено
                    if(defName.Contains("chunk") || defName.Contains("rock"))
                    {
                        thing.Destroy(DestroyMode.Vanish);
                    }
                    else if(destroyBuildings)
                    {
                        thing.Destroy(DestroyMode.Vanish);
                    }
                }
            }
        }
        // Жесткая чистка под ТОЧНУЮ форму здания.
        // Нужна для мебели/генераторов/башен/крупных машин.
        // Она учитывает rotation и def.size.
        public static void PrepareOccupiedRectForConstruction(
            ThingDef def,
            IntVec3 cell,
            Rot4 rot,
            Map map,
            bool destroyBuildings)
        {
            // The anchor cell must be on the map; footprint cells that fall off the map are
            // skipped one by one below.
            if(def==null || map==null || !cell.InBounds(map))
            {
                return;
            }

            // OccupiedRect turns anchor, rotation and size into the footprint. A def of size (3,2)
            // facing East covers 2 cells in x and 3 in z, so clearing follows the rotated shape.
            CellRect occupied=GenAdj.OccupiedRect(cell,rot,def.size);

            foreach(IntVec3 c in occupied.Cells)
            {
                if(!c.InBounds(map))
                {
                    continue;
                }

                PrepareCellForConstruction(c,map,destroyBuildings);
            }
        }
        // Проверка, что форма здания вообще может встать.
        // Не проверяет ресурсы, просто занятость клеток.
        public static bool CanPlaceBuildingAt(ThingDef def,IntVec3 cell,Rot4 rot,Map map)
        {
            // Returns false at the first footprint cell that is off the map, has missing or
            // impassable terrain, holds a pawn or holds an edifice. Plants and items do not count
            // here; SpawnBuilding clears them beforehand.
            if(def==null || map==null || !cell.InBounds(map))
            {
                return false;
            }

            CellRect occupied=GenAdj.OccupiedRect(cell,rot,def.size);

            foreach(IntVec3 c in occupied.Cells)
            {
                if(!c.InBounds(map))
                {
                    return false;
                }

                TerrainDef terrain=c.GetTerrain(map);

                if(terrain==null || terrain.passability==Traversability.Impassable)
                {
                    return false;
                }

                if(c.GetFirstPawn(map)!=null)
                {
                    return false;
                }

                Thing edifice=c.GetEdifice(map);
                if(edifice!=null)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// For each cell, clears first and then repaves when floor is non-null, so floor=null keeps
        /// the existing terrain.
        /// </summary>
        public static void PrepareRectForConstruction(CellRect rect,Map map,bool destroyBuildings,TerrainDef floor=null)
        {
            foreach(IntVec3 c in rect.Cells)
            {
                if(!c.InBounds(map))
                {
                    continue;
                }

                PrepareCellForConstruction(c,map,destroyBuildings);

                if(floor!=null)
                {
                    PrepareTerrainForBase(c,map,floor);
                }
            }
        }
        /// <summary>
        /// Checks a single cell only: it must be on the map, have passable terrain and hold no
        /// edifice. Pawns, plants and items are not considered, and a multi-cell footprint is not
        /// checked.
        /// </summary>
        public static bool CanPlaceAt(IntVec3 cell,Map map)
        {
            if(map==null || !cell.InBounds(map))
                return false;

            TerrainDef terrain=cell.GetTerrain(map);

            if(terrain==null || terrain.passability==Traversability.Impassable)
                return false;

            if(cell.GetEdifice(map)!=null)
                return false;

            return true;
        }
        /// <summary>
        /// Accepts rect only if it lies wholly on the map, stays at least spacing cells clear of
        /// every rect in usedRects, and every cell in it is unfogged, passable, pawn-free and
        /// edifice-free. A used rect spanning x=0..4 expanded by spacing 2 reaches x=6, so a
        /// candidate starting at x=6 is rejected while one at x=7 passes that test. usedRects must
        /// not be null, and rect is not added to it.
        /// </summary>
        public static bool CanUseRectForBuilding(Map map,CellRect rect,List<CellRect> usedRects,int spacing)
        {
            if(map==null || !rect.InBounds(map))
                return false;

            foreach(CellRect used in usedRects)
            {
                if(used.ExpandedBy(spacing).Overlaps(rect))
                    return false;
            }

            foreach(IntVec3 c in rect.Cells)
            {
                if(!c.InBounds(map))
                    return false;

                // Fogged cells are rejected even when everything else fits.
                if(c.Fogged(map))
                    return false;

                TerrainDef terrain=c.GetTerrain(map);

                if(terrain==null || terrain.passability==Traversability.Impassable)
                    return false;

                if(c.GetFirstPawn(map)!=null)
                    return false;

                if(c.GetEdifice(map)!=null)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Same as the rotated overload, facing south.
        /// </summary>
        public static void PlaceLight(Map map,Faction faction,IntVec3 cell,TechLevel tech)
        {
            PlaceLight(map,faction,cell,tech,Rot4.South);
        }

        /// <summary>
        /// Low tech gets a torch lamp with no power; any other level gets a standing lamp plus a
        /// conduit under it on the same cell. PlaceThing clears plants, items and chunks but keeps
        /// other buildings, and it fails silently if the cell is blocked.
        /// </summary>
        public static void PlaceLight(Map map,Faction faction,IntVec3 cell,TechLevel tech,Rot4 rot)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                PlaceThing("TorchLamp",map,faction,cell.x,cell.z,null,rot);
            }
            else
            {
                PlaceThing("StandingLamp",map,faction,cell.x,cell.z,null,rot);
                // Forced, because the lamp is already the cell's edifice.
                PlacePowerConduitForced(map,faction,cell);
            }
        }
        /// <summary>
        /// Spawns one conduit of the preferred def on an edifice-free cell and sets the faction
        /// when the def allows one. The edifice test alone does not look for an existing conduit of
        /// the same def; PlacePowerConduitForced does.
        /// </summary>
        public static void PlacePowerConduit(Map map,Faction faction,IntVec3 cell)
        {
            ThingDef conduitDef=GetPreferredPowerConduitDef();

            if(conduitDef==null || map==null || !cell.InBounds(map))
                return;

            if(cell.GetEdifice(map)!=null)
                return;

            try
            {
                Thing conduit=MakeThingSafe(conduitDef);
                GenSpawn.Spawn(conduit,cell,map);

                if(conduit.def.CanHaveFaction)
                    conduit.SetFaction(faction);
            }
            catch
            {
            }
        }
        private static ThingDef GetPreferredPowerConduitDef()
        {
            // Сначала пробуем нормальную скрытую/высокотехнологичную версию,
            // но только если она действительно доступна в текущем моде.
            // Если так и не находится — откатываемся на обычную PowerConduit.
            return
                GetThingDef("PowerConduitHidden") ??
                GetThingDef("HiddenConduit") ??
                GetThingDef("PowerConduit");
        }
        /// <summary>
        /// Does not require an edifice-free cell. It returns early only when a conduit of the same
        /// def is already in the cell, so repeated calls on one cell add at most one.
        /// </summary>
        public static void PlacePowerConduitForced(Map map,Faction faction,IntVec3 cell)
        {
            ThingDef conduitDef=GetPreferredPowerConduitDef();

            if(conduitDef==null || map==null || !cell.InBounds(map))
                return;

            foreach(Thing existing in cell.GetThingList(map))
            {
                if(existing!=null && existing.def==conduitDef)
                    return;
            }

            try
            {
                Thing conduit=MakeThingSafe(conduitDef);

                if(conduit==null)
                    return;

                GenSpawn.Spawn(conduit,cell,map);

                if(conduit.def.CanHaveFaction)
                    conduit.SetFaction(faction);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Lays an L-shaped run, walking along x first and then along z, with a PlacePowerConduit
        /// call on each cell. From (0,0) to (2,3) it covers (0,0), (1,0), (2,0), (2,1), (2,2) and
        /// (2,3). Cells that hold an edifice are skipped, and when from equals to only the final
        /// call runs.
        /// </summary>
        public static void PlacePowerConduitLine(Map map,Faction faction,IntVec3 from,IntVec3 to)
        {
            IntVec3 c=from;

            while(c.x!=to.x)
            {
                PlacePowerConduit(map,faction,c);
                c.x+=c.x<to.x ? 1 : -1;
            }

            while(c.z!=to.z)
            {
                PlacePowerConduit(map,faction,c);
                c.z+=c.z<to.z ? 1 : -1;
            }

            // Both loops stop just before reaching to, so this call places the last cell.
            PlacePowerConduit(map,faction,to);
        }

        /// <summary>
        /// Fills every in-bounds cell of rect, under the same edifice rule as a single conduit.
        /// </summary>
        public static void PlacePowerConduitsInRect(Map map,Faction faction,CellRect rect)
        {
            foreach(IntVec3 c in rect.Cells)
            {
                if(c.InBounds(map))
                {
                    PlacePowerConduit(map,faction,c);
                }
            }
        }
        /// <summary>
        /// Faces south and drops the success result.
        /// </summary>
        public static void PlaceThing(string defName,Map map,Faction faction,int x,int z,ThingDef stuff)
        {
            PlaceThing(defName,map,faction,x,z,stuff,Rot4.South);
        }

        /// <summary>
        /// Resolves defName and spawns it with destroyBuildings=false, so a non-chunk building
        /// already in the footprint makes it return false. The cell is built from x and z with y=0.
        /// </summary>
        public static bool PlaceThing(string defName,Map map,Faction faction,int x,int z,ThingDef stuff,Rot4 rot)
        {
            if(string.IsNullOrEmpty(defName))
            {
                return false;
            }

            ThingDef def=GetThingDef(defName);
            if(def==null)
            {
                return false;
            }

            IntVec3 cell=new IntVec3(x,0,z);
            return SpawnBuilding(def,map,faction,cell,stuff,rot);
        }
        /// <summary>
        /// Tries each rotation in turn and stops at the first one that spawns; with no rotations
        /// given the order is South, North, East, West. Every failed attempt still clears plants,
        /// items and chunks from that rotation's footprint, so ground can be cleared around the
        /// cell even when nothing is placed.
        /// </summary>
        public static bool PlaceThingWithFallbackRotations(
            string defName,
            Map map,
            Faction faction,
            IntVec3 cell,
            ThingDef stuff,
            params Rot4[] rotations)
        {
            if(rotations==null || rotations.Length==0)
            {
                rotations=new[]
                {
                    Rot4.South,
                    Rot4.North,
                    Rot4.East,
                    Rot4.West
                };
            }

            foreach(Rot4 rot in rotations)
            {
                if(PlaceThing(defName,map,faction,cell.x,cell.z,stuff,rot))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Never destroys existing buildings; it faces south.
        /// </summary>
        public static bool SpawnBuilding(ThingDef def,Map map,Faction faction,IntVec3 cell,ThingDef stuff)
        {
            return SpawnBuilding(def,map,faction,cell,stuff,Rot4.South,false);
        }

        /// <summary>
        /// Never destroys existing buildings.
        /// </summary>
        public static bool SpawnBuilding(ThingDef def,Map map,Faction faction,IntVec3 cell,ThingDef stuff,Rot4 rot)
        {
            return SpawnBuilding(def,map,faction,cell,stuff,rot,false);
        }
        /// <summary>
        /// Main spawn path: clear the rotated footprint, recheck it, make the thing with its stuff
        /// (falling back to the def's default), spawn it with the given rotation, and set the
        /// faction where the def allows one. Returns true only after a successful spawn. A bad
        /// input, a blocked footprint or an exception returns false, and an exception also logs a
        /// warning. With destroyBuildings=false an existing wall on the cell blocks the spawn; with
        /// true the wall is removed first.
        /// </summary>
        public static bool SpawnBuilding(
            ThingDef def,
            Map map,
            Faction faction,
            IntVec3 cell,
            ThingDef stuff,
            Rot4 rot,
            bool destroyBuildings)
        {
            if(def==null || map==null || !cell.InBounds(map))
            {
                return false;
            }

            // Has to run before the check, because CanPlaceBuildingAt rejects any edifice; a
            // building to be replaced must already be gone.
            PrepareOccupiedRectForConstruction(def,cell,rot,map,destroyBuildings);

            if(!CanPlaceBuildingAt(def,cell,rot,map))
            {
                return false;
            }

            try
            {
                Thing thing=MakeThingSafe(def,stuff);
                if(thing==null)
                {
                    return false;
                }

                // The footprint was cleared above; the spawn itself passes WipeMode.Vanish and
                // false for both remaining flags.
                GenSpawn.Spawn(thing,cell,map,rot,WipeMode.Vanish,false,false);

                if(thing.def.CanHaveFaction)
                {
                    thing.SetFaction(faction);
                }

                return true;
            }
            catch(Exception e)
            {
                Log.Warning("[Living Enemy Settlements] Failed to spawn "+def.defName+" at "+cell+" rot "+rot+": "+e.Message);
                return false;
            }
        }
        /// <summary>
        /// Searches outward from center for a spot where def fits. It tries the centre first, then
        /// for each radius r from 1 to maxOffset the four orthogonal cells at distance r followed
        /// by the four diagonals, and tries every rotation at each offset. That makes 1 +
        /// 8*maxOffset offsets; maxOffset 4 with four rotations gives 33 offsets and up to 132
        /// attempts. Stuff is null, so stuff-made defs get their default, and off-map candidates
        /// simply fail inside SpawnBuilding.
        /// </summary>
        public static bool TrySpawnLargeThingSmart(
            ThingDef def,
            Map map,
            Faction faction,
            IntVec3 center,
            Rot4[] rotations,
            int maxOffset,
            bool destroyBuildings=false)
        {
            if(def==null || map==null)
            {
                return false;
            }

            // The default order here starts with North; PlaceThingWithFallbackRotations starts
            // with South.
            if(rotations==null || rotations.Length==0)
            {
                rotations=new[]
                {
                    Rot4.North,
                    Rot4.South,
                    Rot4.East,
                    Rot4.West
                };
            }

            List<IntVec3> candidates=new List<IntVec3>();

            candidates.Add(IntVec3.Zero);

            // A maxOffset of 0 or less leaves only the centre as a candidate.
            for(int r=1;r<=maxOffset;r++)
            {
                candidates.Add(new IntVec3(r,0,0));
                candidates.Add(new IntVec3(-r,0,0));
                candidates.Add(new IntVec3(0,0,r));
                candidates.Add(new IntVec3(0,0,-r));

                candidates.Add(new IntVec3(r,0,r));
                candidates.Add(new IntVec3(-r,0,r));
                candidates.Add(new IntVec3(r,0,-r));
                candidates.Add(new IntVec3(-r,0,-r));
            }

            foreach(IntVec3 offset in candidates)
            {
                IntVec3 cell=center+offset;

                foreach(Rot4 rot in rotations)
                {
                    // Each failed attempt still runs the clearing step. With
                    // destroyBuildings=true, it can remove buildings at a candidate that is then
                    // rejected anyway, for example because a pawn stands there.
                    if(SpawnBuilding(def,map,faction,cell,null,rot,destroyBuildings))
                    {
                        return true;
                    }
                }
            }

            Log.Warning("[Living Enemy Settlements] Could not place large thing "+def.defName+" near "+center);
            return false;
        }
        /// <summary>
        /// Places a possibly large def near center with no clearing step; a footprint is accepted
        /// only if it is already free of impassable terrain, pawns and edifices. Offsets are the
        /// centre, then distances 1 and 2 along each axis, then 3 up to maxOffset along each axis,
        /// with no diagonals. The default maxOffset 6 gives 9 + 4*4 = 25 offsets, each tried facing
        /// North, South, East and West. Distances 1 and 2 are tried even when maxOffset is smaller.
        /// </summary>
        public static bool TrySpawnVehicleLike(
            ThingDef vehicleDef,
            Map map,
            Faction faction,
            IntVec3 center,
            int maxOffset=6)
        {
            if(vehicleDef==null || map==null)
            {
                return false;
            }

            // Logs at message level on every call, whether or not a spot is found.
            Log.Message("[Living Enemy Settlements] Trying vehicle spawn: "+vehicleDef.defName+" size="+vehicleDef.size+" thingClass="+(vehicleDef.thingClass==null ? "null" : vehicleDef.thingClass.FullName));

            Rot4[] rotations=
            {
                Rot4.North,
                Rot4.South,
                Rot4.East,
                Rot4.West
            };

            List<IntVec3> candidates=new List<IntVec3>
            {
                IntVec3.Zero,
                new IntVec3(1,0,0),
                new IntVec3(-1,0,0),
                new IntVec3(0,0,1),
                new IntVec3(0,0,-1),
                new IntVec3(2,0,0),
                new IntVec3(-2,0,0),
                new IntVec3(0,0,2),
                new IntVec3(0,0,-2)
            };

            for(int r=3;r<=maxOffset;r++)
            {
                candidates.Add(new IntVec3(r,0,0));
                candidates.Add(new IntVec3(-r,0,0));
                candidates.Add(new IntVec3(0,0,r));
                candidates.Add(new IntVec3(0,0,-r));
            }

            foreach(IntVec3 offset in candidates)
            {
                IntVec3 cell=center+offset;

                if(!cell.InBounds(map))
                {
                    continue;
                }

                foreach(Rot4 rot in rotations)
                {
                    try
                    {
                        // Only checks fit; plants and items in the footprint are not removed
                        // beforehand.
                        if(!CanPlaceLargeThingLoose(vehicleDef,cell,rot,map))
                        {
                            continue;
                        }

                        Thing vehicle=MakeThingSafe(vehicleDef);
                        // A null result ends the whole search at once rather than moving on to the
                        // next candidate.
                        if(vehicle==null)
                        {
                            Log.Warning("[Living Enemy Settlements] Vehicle MakeThing returned null: "+vehicleDef.defName);
                            return false;
                        }

                        GenSpawn.Spawn(vehicle,cell,map,rot,WipeMode.Vanish,false,false);

                        if(vehicle.def.CanHaveFaction)
                        {
                            vehicle.SetFaction(faction);
                        }

                        Log.Message("[Living Enemy Settlements] Vehicle spawned: "+vehicleDef.defName+" at "+cell+" rot "+rot);

                        return true;
                    }
                    catch(Exception e)
                    {
                        // An exception skips only this rotation; the search goes on.
                        Log.Warning("[Living Enemy Settlements] Vehicle spawn exception: "+vehicleDef.defName+" at "+cell+" rot "+rot+" / "+e.Message);
                    }
                }
            }

            Log.Warning("[Living Enemy Settlements] Vehicle spawn failed after all attempts: "+vehicleDef.defName+" near "+center);
            return false;
        }
        /// <summary>
        /// Footprint test with the same rules as CanPlaceBuildingAt: every occupied cell must be on
        /// the map, passable, pawn-free and edifice-free.
        /// </summary>
        private static bool CanPlaceLargeThingLoose(ThingDef def,IntVec3 cell,Rot4 rot,Map map)
        {
            if(def==null || map==null || !cell.InBounds(map))
                return false;

            CellRect occupied=GenAdj.OccupiedRect(cell,rot,def.size);

            foreach(IntVec3 c in occupied.Cells)
            {
                if(!c.InBounds(map))
                    return false;

                TerrainDef terrain=c.GetTerrain(map);

                if(terrain==null || terrain.passability==Traversability.Impassable)
                    return false;

                if(c.GetFirstPawn(map)!=null)
                    return false;

                Thing edifice=c.GetEdifice(map);
                if(edifice!=null)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Uses stuff only when the def is stuff-made. preferredStuff is kept when its stuff
        /// categories share at least one category with the def's; otherwise, or when it is null,
        /// GenStuff.DefaultStuffFor chooses. For example, a def that takes only woody stuff, given
        /// a stony stuff, falls back to the default. For a def not made from stuff, preferredStuff
        /// is ignored.
        /// </summary>
        public static Thing MakeThingSafe(ThingDef def,ThingDef preferredStuff=null)
        {
            if(def==null)
                return null;

            if(def.MadeFromStuff)
            {
                ThingDef stuff=preferredStuff;

                bool stuffUsable=
                    stuff!=null &&
                    stuff.stuffProps!=null &&
                    def.stuffCategories!=null &&
                    def.stuffCategories.Any(cat => stuff.stuffProps.categories.Contains(cat));

                if(!stuffUsable)
                    stuff=GenStuff.DefaultStuffFor(def);

                return ThingMaker.MakeThing(def,stuff);
            }

            return ThingMaker.MakeThing(def);
        }
        /// <summary>
        /// Resolves defName first; an unknown name spawns nothing.
        /// </summary>
        public static void SpawnStack(string defName,int count,Map map,IntVec3 cell)
        {
            ThingDef def=GetThingDef(defName);

            if(def==null)
                return;

            SpawnThingDef(def,count,map,cell);
        }

        /// <summary>
        /// Splits count into stacks of at most stackLimit and puts them all at cell. A stack spawns
        /// on the cell when it holds no edifice or pawn; otherwise it is placed near the cell.
        /// Count 170 with stackLimit 75 makes stacks of 75, 75 and 20. A stackLimit of 0 or less
        /// counts as 1, so each unit becomes its own stack, and any exception stops the remaining
        /// stacks.
        /// </summary>
        public static void SpawnThingDef(ThingDef def,int count,Map map,IntVec3 cell)
        {
            if(def==null || count<=0 || map==null || !cell.InBounds(map))
                return;

            int remaining=count;
            int stackLimit=Math.Max(1,def.stackLimit);

            while(remaining>0)
            {
                int amount=Math.Min(remaining,stackLimit);

                try
                {
                    Thing thing=MakeThingSafe(def);
                    if(thing==null)
                        return;

                    thing.stackCount=amount;

                    if(cell.GetEdifice(map)==null && cell.GetFirstPawn(map)==null)
                    {
                        GenSpawn.Spawn(thing,cell,map);
                    }
                    else
                    {
                        // Near mode lets the game choose a cell at or around the given one.
                        GenPlace.TryPlaceThing(thing,cell,map,ThingPlaceMode.Near);
                    }
                }
                catch
                {
                    return;
                }

                remaining-=amount;
            }
        }
        /// <summary>
        /// Fills the interior of rect starting at the shared index and advances index, so the next
        /// call continues where this one stopped.
        /// </summary>
        public static void SpawnStackInsideRect(string defName,int totalCount,Map map,CellRect rect,ref int index)
        {
            ThingDef def=GetThingDef(defName);

            if(def==null)
                return;

            SpawnThingDefInsideRect(def,totalCount,map,rect,ref index);
        }

        /// <summary>
        /// The interior list is rebuilt on each call, and index points into it row by row from
        /// minZ+1. Callers that reuse index should pass the same rect each time.
        /// </summary>
        public static void SpawnThingDefInsideRect(ThingDef def,int totalCount,Map map,CellRect rect,ref int index)
        {
            if(def==null || totalCount<=0)
                return;

            List<IntVec3> cells=InteriorCells(rect).ToList();

            SpawnThingDefInCells(def,totalCount,map,cells,ref index);
        }

        /// <summary>
        /// Puts one stack per cell, walking cells from index. Cells that are off the map, hold a
        /// pawn or hold an edifice are skipped but still use up an index. The walk stops when the
        /// count is placed or the list runs out, and any remainder is dropped. Example: totalCount
        /// 120, stackLimit 75 and two free cells from index 0 give stacks of 75 and 45 and leave
        /// index at 2.
        /// </summary>
        public static void SpawnThingDefInCells(ThingDef def,int totalCount,Map map,List<IntVec3> cells,ref int index)
        {
            if(def==null || totalCount<=0 || cells==null || cells.Count==0)
                return;

            int remaining=totalCount;
            int stackLimit=Math.Max(1,def.stackLimit);

            while(remaining>0 && index<cells.Count)
            {
                IntVec3 cell=cells[index];
                // Advanced before the checks, so a skipped or failed cell is never retried by a
                // later call that shares index.
                index++;

                if(!cell.InBounds(map) || cell.GetFirstPawn(map)!=null)
                    continue;

                if(cell.GetEdifice(map)!=null)
                    continue;

                int amount=Math.Min(remaining,stackLimit);

                try
                {
                    Thing thing=MakeThingSafe(def);
                    if(thing==null)
                        return;

                    thing.stackCount=amount;
                    GenSpawn.Spawn(thing,cell,map);
                }
                catch
                {
                    // A failure ends placement for this def; index already points past the failed
                    // cell.
                    return;
                }

                remaining-=amount;
            }
        }

        /// <summary>
        /// Spreads several defs over one pool of cells. The pool is filtered once to in-bounds
        /// cells with no edifice or pawn, optionally shuffled, and every tuple then goes through
        /// SpawnThingDefInCells with a single index, so each def takes the next unused cells.
        /// Tuples with a null def or a count of 0 or less are skipped, and once the pool is used up
        /// the remaining tuples get nothing. The order of things decides which def gets cells
        /// first.
        /// </summary>
        public static void SpawnStacksInCells(List<Tuple<ThingDef,int>> things,Map map,List<IntVec3> cells,bool shuffleCells=true)
        {
            if(things==null || cells==null || cells.Count==0)
                return;

            List<IntVec3> usableCells=cells
                .Where(c=>c.InBounds(map) && c.GetEdifice(map)==null && c.GetFirstPawn(map)==null)
                .ToList();

            // Shuffles usableCells in place; the caller's cells list is a separate list and keeps
            // its order.
            if(shuffleCells)
                usableCells.Shuffle();

            int index=0;

            foreach(Tuple<ThingDef,int> tuple in things)
            {
                if(tuple==null || tuple.Item1==null || tuple.Item2<=0)
                    continue;

                SpawnThingDefInCells(tuple.Item1,tuple.Item2,map,usableCells,ref index);

                if(index>=usableCells.Count)
                    break;
            }
        }
        /// <summary>
        /// Yields the cells strictly inside rect's border, row by row from minZ+1 and left to
        /// right. A rect spanning 0 to 4 on both axes gives 9 cells, with x and z from 1 to 3. A
        /// rect narrower or shorter than 3 yields nothing.
        /// </summary>
        public static IEnumerable<IntVec3> InteriorCells(CellRect rect)
        {
            for(int z=rect.minZ+1;z<=rect.maxZ-1;z++)
            {
                for(int x=rect.minX+1;x<=rect.maxX-1;x++)
                {
                    yield return new IntVec3(x,0,z);
                }
            }
        }
        /// <summary>
        /// Spawns through SpawnBuilding facing south, with null stuff and destroyBuildings=false.
        /// Plants and items are cleared, and an edifice or pawn on the footprint stops it without a
        /// message.
        /// </summary>
        public static void TrySpawnLooseThing(ThingDef def,Map map,IntVec3 cell,Faction faction)
        {
            if(def==null)
                return;

            SpawnBuilding(def,map,faction,cell,null);
        }
        /// <summary>
        /// Picks one block def at random among those that exist and spawns the whole count of it
        /// inside rect from index. When none exist, RandomElementWithFallback gives null, nothing
        /// spawns and index stays as it was.
        /// </summary>
        public static void SpawnRandomStoneBlocksInside(Map map,CellRect rect,int count,ref int index)
        {
            string[] blockDefs=
            {
                "BlocksGranite",
                "BlocksLimestone",
                "BlocksSandstone",
                "BlocksSlate",
                "BlocksMarble"
            };

            string def=blockDefs
                .Where(name=>GetThingDef(name)!=null)
                .RandomElementWithFallback();

            if(def!=null)
            {
                SpawnStackInsideRect(def,count,map,rect,ref index);
            }
        }
        /// <summary>
        /// Spawns the def only if it makes a Plant, on an in-bounds cell with no edifice. No
        /// faction is set, nothing on the cell is removed first, and exceptions are swallowed.
        /// </summary>
        public static void PlacePlant(string defName,Map map,IntVec3 cell)
        {
            ThingDef def=GetThingDef(defName);

            if(def==null || map==null || !cell.InBounds(map) || cell.GetEdifice(map)!=null)
                return;

            try
            {
                Plant plant=ThingMaker.MakeThing(def) as Plant;
                if(plant==null)
                    return;

                GenSpawn.Spawn(plant,cell,map);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Paints a road along an L-shaped route, x first and then z, in the same walk as
        /// PlacePowerConduitLine. Each visited cell paints a square brush around it; width 3 gives
        /// 3x3. A null terrain for the tech level means no path is painted.
        /// </summary>
        public static void MakePath(Map map,IntVec3 from,IntVec3 to,TechLevel tech,int width=3)
        {
            TerrainDef pathTerrain=GetPathTerrainForTech(tech);
            if(pathTerrain==null)
            {
                return;
            }

            IntVec3 c=from;

            while(c.x!=to.x)
            {
                PaintPathCell(map,c,pathTerrain,width);
                c.x+=c.x<to.x ? 1 : -1;
            }

            while(c.z!=to.z)
            {
                PaintPathCell(map,c,pathTerrain,width);
                c.z+=c.z<to.z ? 1 : -1;
            }

            PaintPathCell(map,to,pathTerrain,width);
        }

        /// <summary>
        /// The brush side is 2*(width/2)+1, so odd widths are exact and even widths round up.
        /// Widths 4 and 5 both paint 5x5, and widths 0 and 1 both paint a single cell.
        /// </summary>
        private static void PaintPathCell(Map map,IntVec3 center,TerrainDef terrain,int width)
        {
            int halfWidth=width/2;

            for(int dx=-halfWidth;dx<=halfWidth;dx++)
            {
                for(int dz=-halfWidth;dz<=halfWidth;dz++)
                {
                    IntVec3 cell=center+new IntVec3(dx,0,dz);

                    if(!cell.InBounds(map))
                        continue;

                    TerrainDef currentTerrain=cell.GetTerrain(map);

                    // Impassable cells keep their terrain, and things on painted cells are not
                    // touched.
                    if(currentTerrain!=null && currentTerrain.passability!=Traversability.Impassable)
                    {
                        map.terrainGrid.SetTerrain(cell,terrain);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a room from a text grid. template[0] is the top row at rect.maxZ, each later row
        /// is one cell further south, and column i sits at rect.minX+i. Symbols are separated by
        /// single spaces; row 0 "M P M" puts a wall at (minX, maxZ), a door at (minX+1, maxZ) and a
        /// wall at (minX+2, maxZ). M is a wall, P a door and V a cell left empty; any other symbol
        /// runs customActions[symbol] on that cell.
        /// </summary>
        public static void BuildFromTemplate(
            Map map,
            Faction faction,
            CellRect rect,
            string[] template,
            TechLevel tech,
            ThingDef wallStuff,
            ThingDef doorStuff,
            TerrainDef floor,
            Dictionary<string,Action<IntVec3>> customActions=null,
            bool roof=true)
        {
            if(map==null || template==null || template.Length==0)
                return;

            // destroyBuildings=true wipes every building in the rect, not only the ones under
            // template symbols, and lays the floor before anything spawns.
            PrepareRectForConstruction(rect,map,true,floor);

            ThingDef wallDef=GetThingDef("Wall");
            ThingDef doorDef=GetThingDef("Door");

            // First M and P.
            for(int row=0;row<template.Length;row++)
            {
                // Two spaces in a row produce an empty symbol that still takes a column, which
                // shifts later symbols right.
                string[] symbols=template[row].Split(' ');

                for(int col=0;col<symbols.Length;col++)
                {
                    string symbol=symbols[col];
                    // Rows count downward from maxZ; rows beyond the rect's height land below minZ
                    // and are dropped only when they fall off the map.
                    IntVec3 cell=new IntVec3(rect.minX+col,0,rect.maxZ-row);

                    if(!cell.InBounds(map))
                        continue;

                    if(symbol=="M")
                    {
                        SpawnBuilding(wallDef,map,faction,cell,wallStuff,Rot4.South,true);
                    }
                    else if(symbol=="P")
                    {
                        SpawnBuilding(doorDef,map,faction,cell,doorStuff,Rot4.South,true);
                    }
                }
            }

            // Then custom symbols; V, M and P are skipped.
            for(int row=0;row<template.Length;row++)
            {
                // Runs after the whole first pass, so custom actions find every wall and door
                // already spawned.
                string[] symbols=template[row].Split(' ');

                for(int col=0;col<symbols.Length;col++)
                {
                    string symbol=symbols[col];
                    IntVec3 cell=new IntVec3(rect.minX+col,0,rect.maxZ-row);

                    if(!cell.InBounds(map))
                        continue;

                    if(symbol=="V" || symbol=="M" || symbol=="P")
                        continue;

                    // Symbols with no action, including empty strings, are ignored.
                    if(customActions!=null && customActions.ContainsKey(symbol))
                    {
                        customActions[symbol](cell);
                    }
                }
            }

            if(roof)
            {
                // Roofs everything inside the rect's outer ring, whatever the template put there.
                AddRoof(map,rect.ContractedBy(1));
            }
        }
        /// <summary>
        /// Spawns a cooler in steel where available, replacing any building in its footprint, then
        /// lays a conduit under the anchor cell.
        /// </summary>
        public static void PlaceCooler(Map map,Faction faction,IntVec3 cell,Rot4 rot)
        {
            ThingDef def=GetThingDef("Cooler");

            if(def==null)
                return;

            SpawnBuilding(def,map,faction,cell,GetSteelStuff(),rot,true);
            PlacePowerConduitForced(map,faction,cell);
        }
        /// <summary>
        /// Uses Sandbags if that def exists, else Barricade; with neither, SpawnBuilding gets null
        /// and returns false. The stuff chain runs cloth, leather, steel, wood, and MakeThingSafe
        /// replaces any stuff the def cannot take.
        /// </summary>
        public static void PlaceSandbag(Map map,Faction faction,IntVec3 cell)
        {
            // В Core RimWorld есть Sandbags.
            ThingDef def=GetThingDef("Sandbags") ?? GetThingDef("Barricade");
            SpawnBuilding(def,map,faction,cell,GetStuffForSandbags(),Rot4.South,true);
        }

        /// <summary>
        /// Spawns a steel barricade that replaces any building on the cell; a missing def does
        /// nothing.
        /// </summary>
        public static void PlaceBarricadeSteel(Map map,Faction faction,IntVec3 cell)
        {
            ThingDef def=GetThingDef("Barricade");

            if(def==null)
                return;

            SpawnBuilding(def,map,faction,cell,GetSteelStuff(),Rot4.South,true);
        }
        /// <summary>
        /// Spawns a wooden fence, or a wall when no Fence def exists, replacing buildings on the
        /// cell.
        /// </summary>
        public static void PlaceFence(Map map,Faction faction,IntVec3 cell,TechLevel tech)
        {
            // Не используем FenceGate как fallback.
            ThingDef def=GetThingDef("Fence") ?? GetThingDef("Wall");
            SpawnBuilding(def,map,faction,cell,GetWoodStuff(),Rot4.South,true);
        }

        /// <summary>
        /// Spawns a wooden gate, or a door when FenceGate is missing.
        /// </summary>
        public static void PlaceFenceGate(Map map,Faction faction,IntVec3 cell,TechLevel tech)
        {
            // Если FenceGate недоступен — ставим Door.
            ThingDef def=GetThingDef("FenceGate") ?? GetThingDef("Door");
            SpawnBuilding(def,map,faction,cell,GetWoodStuff(),Rot4.South,true);
        }

        /// <summary>
        /// Spawns defName with default stuff, replacing any building in the footprint, then lays a
        /// conduit under the anchor cell; unknown defs do nothing.
        /// </summary>
        public static void PlaceTurret(Map map,Faction faction,IntVec3 cell,string defName,Rot4 rot)
        {
            ThingDef def=GetThingDef(defName);

            if(def==null)
                return;

            SpawnBuilding(def,map,faction,cell,null,rot,true);
            PlacePowerConduitForced(map,faction,cell);
        }

        /// <summary>
        /// Calls PlaceTurret with a fixed def name.
        /// </summary>
        public static void PlaceMiniTurret(Map map,Faction faction,IntVec3 cell,Rot4 rot)
        {
            PlaceTurret(map,faction,cell,"Turret_MiniTurret",rot);
        }

        public static void PlaceAutocannonTurret(Map map,Faction faction,IntVec3 cell,Rot4 rot)
        {
            PlaceTurret(map,faction,cell,"Turret_Autocannon",rot);
        }
        /// <summary>
        /// Searches up to 4 cells out from center, 33 offsets by 4 rotations, without destroying
        /// buildings. Unlike the strict variant it lays no conduit.
        /// </summary>
        public static bool PlaceAutocannonTurretSmart(Map map,Faction faction,IntVec3 center)
        {
            ThingDef def=GetThingDef("Turret_Autocannon");

            if(def==null)
                return false;

            Rot4[] rotations=
            {
                Rot4.North,
                Rot4.South,
                Rot4.East,
                Rot4.West
            };

            return TrySpawnLargeThingSmart(def,map,faction,center,rotations,4,false);
        }

        /// <summary>
        /// Tries only the given cell, in four rotations, without destroying buildings. A conduit
        /// goes under the anchor cell only after a successful spawn, and a warning is logged if every rotation
        /// fails.
        /// </summary>
        public static bool PlaceAutocannonTurretStrict(Map map,Faction faction,IntVec3 cell)
        {
            ThingDef def=GetThingDef("Turret_Autocannon");

            if(def==null)
                return false;

            Rot4[] rotations=
            {
                Rot4.North,
                Rot4.South,
                Rot4.East,
                Rot4.West
            };

            foreach(Rot4 rot in rotations)
            {
                if(SpawnBuilding(def,map,faction,cell,null,rot,false))
                {
                    PlacePowerConduitForced(map,faction,cell);
                    return true;
                }
            }

            Log.Warning("[Living Enemy Settlements] Autocannon strict placement failed at "+cell);
            return false;
        }
        public static void PlaceUraniumSlugTurret(Map map,Faction faction,IntVec3 cell,Rot4 rot)
        {
            PlaceTurret(map,faction,cell,"Turret_UraniumSlug",rot);
        }
        /// <summary>
        /// GetNamedSilentFail returns null for an unknown name rather than logging an error, which
        /// is what lets every lookup here be chained with ??.
        /// </summary>
        public static ThingDef GetThingDef(string defName)
        {
            return DefDatabase<ThingDef>.GetNamedSilentFail(defName);
        }

        public static TerrainDef GetTerrainDef(string defName)
        {
            return DefDatabase<TerrainDef>.GetNamedSilentFail(defName);
        }
        public static ThingDef GetWoodStuff()
        {
            return GetThingDef("WoodLog");
        }
        /// <summary>
        /// Returns the first stone block def that exists, in the order granite, limestone,
        /// sandstone, slate, marble, or null if none do.
        /// </summary>
        public static ThingDef GetStoneStuff()
        {
            return
                GetThingDef("BlocksGranite") ??
                GetThingDef("BlocksLimestone") ??
                GetThingDef("BlocksSandstone") ??
                GetThingDef("BlocksSlate") ??
                GetThingDef("BlocksMarble");
        }

        /// <summary>
        /// Returns granite if present, else the general stone chain.
        /// </summary>
        public static ThingDef GetGraniteStuff()
        {
            return GetThingDef("BlocksGranite") ?? GetStoneStuff();
        }

        public static ThingDef GetLimestoneStuff()
        {
            return GetThingDef("BlocksLimestone") ?? GetStoneStuff();
        }
        public static ThingDef GetSteelStuff()
        {
            return GetThingDef("Steel");
        }

        public static ThingDef GetStuffForSandbags()
        {
            // Мешки с песком в первую очередь тканевые/кожаные.
            // Cloth = обычный ткань; Leather_Plain запасной вариант, если ткань вдруг недоступна.
            return
                GetThingDef("Cloth") ??
                GetThingDef("Leather_Plain") ??
                GetThingDef("Steel") ??
                GetWoodStuff();
        }
        /// <summary>
        /// Low tech gets wood, then stone; any other level gets steel, then wood. Either branch can
        /// return null, and MakeThingSafe then uses the wall's default stuff.
        /// </summary>
        public static ThingDef GetStuffForWalls(TechLevel tech)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                return GetWoodStuff() ?? GetStoneStuff();
            }

            return GetSteelStuff() ?? GetWoodStuff();
        }

        /// <summary>
        /// Prefers stone over wood.
        /// </summary>
        public static ThingDef GetStuffForSensitiveLowTechBuildings()
        {
            return GetStoneStuff() ?? GetWoodStuff();
        }

        /// <summary>
        /// Prefers steel, then stone, then wood.
        /// </summary>
        public static ThingDef GetStuffForSensitiveAdvancedBuildings()
        {
            return GetSteelStuff() ?? GetStoneStuff() ?? GetWoodStuff();
        }

        /// <summary>
        /// Uses the same chains as GetStuffForWalls, so doors match the walls unless a wall stuff
        /// override is given.
        /// </summary>
        public static ThingDef GetStuffForDoor(TechLevel tech)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                return GetWoodStuff() ?? GetStoneStuff();
            }

            return GetSteelStuff() ?? GetWoodStuff();
        }

        /// <summary>
        /// Low tech gets wood only, with no stone fallback.
        /// </summary>
        public static ThingDef GetStuffForFurniture(TechLevel tech)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                return GetWoodStuff();
            }

            return GetSteelStuff() ?? GetWoodStuff();
        }
        /// <summary>
        /// Low tech tries wood plank, sandstone flagstone, then packed dirt; any other level tries
        /// paved tile, concrete, then wood plank. BuildRoomShell lays this floor.
        /// </summary>
        public static TerrainDef GetFloorForTech(TechLevel tech)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                return
                    GetTerrainDef("WoodPlankFloor") ??
                    GetTerrainDef("FlagstoneSandstone") ??
                    GetTerrainDef("PackedDirt");
            }

            return
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("Concrete") ??
                GetTerrainDef("WoodPlankFloor");
        }

        /// <summary>
        /// Tries wood plank, then packed dirt, then plain dirt.
        /// </summary>
        public static TerrainDef GetWoodFloor()
        {
            return
                GetTerrainDef("WoodPlankFloor") ??
                GetTerrainDef("PackedDirt") ??
                GetTerrainDef("Dirt");
        }

        /// <summary>
        /// Tries paved tile, concrete, limestone flagstone, then packed dirt.
        /// </summary>
        public static TerrainDef GetPavedFloor()
        {
            return
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("Concrete") ??
                GetTerrainDef("FlagstoneLimestone") ??
                GetTerrainDef("PackedDirt");
        }

        /// <summary>
        /// Tries concrete before paved tile, then packed dirt.
        /// </summary>
        public static TerrainDef GetConcreteFloor()
        {
            return
                GetTerrainDef("Concrete") ??
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("PackedDirt");
        }

        /// <summary>
        /// Tries granite flagstone, granite tile, paved tile, then concrete; null if none exist.
        /// </summary>
        public static TerrainDef GetGraniteFloor()
        {
            return
                GetTerrainDef("FlagstoneGranite") ??
                GetTerrainDef("TileGranite") ??
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("Concrete");
        }

        /// <summary>
        /// Tries limestone flagstone, sandstone flagstone, paved tile, then packed dirt.
        /// </summary>
        public static TerrainDef GetLimestoneFlagstone()
        {
            return
                GetTerrainDef("FlagstoneLimestone") ??
                GetTerrainDef("FlagstoneSandstone") ??
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("PackedDirt");
        }

        /// <summary>
        /// Tries sandstone flagstone first, then limestone flagstone, then packed dirt.
        /// </summary>
        public static TerrainDef GetSandstoneFlagstone()
        {
            return
                GetTerrainDef("FlagstoneSandstone") ??
                GetTerrainDef("FlagstoneLimestone") ??
                GetTerrainDef("PackedDirt");
        }

        // Vanilla-safe terrain palette for LES outdoor bases.
        // Если нужно только выровнять место перед строительством, используем PrepareTerrainForBase.
        public static TerrainDef GetPathTerrainForTech(TechLevel tech)
        {
            // MakePath gets its terrain only from here. Low tech tries three flagstones, then
            // packed dirt, then dirt; any other level tries paved tile, concrete, then packed
            // dirt.
            if(LES_GenUtility.IsLowTech(tech))
            {
                return
                    GetTerrainDef("FlagstoneLimestone") ??
                    GetTerrainDef("FlagstoneSandstone") ??
                    GetTerrainDef("FlagstoneGranite") ??
                    GetTerrainDef("PackedDirt") ??
                    GetTerrainDef("Dirt");
            }

            return
                GetTerrainDef("PavedTile") ??
                GetTerrainDef("Concrete") ??
                GetTerrainDef("PackedDirt");
        }
        /// <summary>
        /// Low tech gets packed dirt or dirt; any other level gets concrete or packed dirt.
        /// </summary>
        public static TerrainDef GetOutdoorBaseTerrainForTech(TechLevel tech)
        {
            if(LES_GenUtility.IsLowTech(tech))
            {
                return
                    GetTerrainDef("PackedDirt") ??
                    GetTerrainDef("Dirt");
            }

            return
                GetTerrainDef("Concrete") ??
                GetTerrainDef("PackedDirt");
        }
    }
}
