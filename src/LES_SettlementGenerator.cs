/*
 * Expands an enemy settlement around a center cell. Room modules go to random free spots and are
 * stamped from text templates whose tokens become walls, doors and furniture, or collect cells for
 * loot, captives or animals. Claimed footprints enter usedRects so later placements avoid them,
 * and pathRects lists the modules that get a path from the center. A perimeter around their
 * bounding box then gets walls and spike traps for low tech; otherwise it gets sandbags or a steel
 * fortress, with IEDs, a conduit grid and vehicle defenders. Turret cells must be recorded before
 * the grid is laid, and fields come last so they avoid the defenses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace LivingEnemySettlements
{
    /// <summary>
    /// All working state lives in the three static lists below. GenerateFullSettlementExpansion
    /// clears them at its start, so every helper here gives meaningful results only inside one run
    /// of that method.
    /// </summary>
    public static class LES_SettlementGenerator
    {
        /// <summary>
        /// Footprints claimed in the current run: modules, the animal pen and late fields.
        /// TryFindRect, both field checks, TryFindPowerStationRect and the defender spawn search
        /// test new rects or cells against this list. The perimeter is sized from its bounding box
        /// before any field is added.
        /// </summary>
        private static readonly List<CellRect> usedRects = new List<CellRect>();
        /// <summary>
        /// Modules that get a path from the center in BuildPaths. The animal pen is left out, so it
        /// still counts for spacing and perimeter size but receives no path.
        /// </summary>
        private static readonly List<CellRect> pathRects = new List<CellRect>();
        /// <summary>
        /// Cells where mini turrets or autocannons were placed by defense templates and outer
        /// turret posts. BuildGlobalPowerGrid runs a conduit line from its loop to each one, so
        /// every turret must be recorded before the grid is built.
        /// </summary>
        private static readonly List<IntVec3> modernTurretCells = new List<IntVec3>();

        /// <summary>
        /// One candidate livestock herd for the tribal pen. It holds a pawn kind name that is
        /// looked up at spawn time and an inclusive head-count range passed to Rand.RangeInclusive.
        /// </summary>
        private class HerdOption
        {
            public string pawnKindDefName;
            public int minCount;
            public int maxCount;

            public HerdOption(string pawnKindDefName, int minCount, int maxCount)
            {
                this.pawnKindDefName = pawnKindDefName;
                this.minCount = minCount;
                this.maxCount = maxCount;
            }
        }

        /// <summary>
        /// One vehicle defender choice. Weight is its relative chance in PickWeightedVehicle, and
        /// combatPower is the amount SpawnModernVehicleDefenders subtracts from the budget when
        /// this entry spawns.
        /// </summary>
        private class LESVehicleBudgetEntry
        {
            public string pawnKindDefName;
            public int weight;
            public int combatPower;

            public LESVehicleBudgetEntry(string pawnKindDefName, int weight, int combatPower)
            {
                this.pawnKindDefName = pawnKindDefName;
                this.weight = weight;
                this.combatPower = combatPower;
            }
        }

        /// <summary>
        /// Builds the expansion in a fixed order: mandatory modules, tech-specific modules, houses,
        /// paths, the perimeter with its defenses, then fields. Order sets priority, because each
        /// module searches only for space that earlier ones have not claimed.
        /// </summary>
        public static void GenerateFullSettlementExpansion(Map map, Faction faction, IntVec3 center)
        {
            // When either argument is null the method returns before clearing anything, so the
            // static lists keep whatever the previous run left.
            if (map == null || faction == null)
                return;

            // Clearing all three lists first keeps footprints and turret cells from a previous
            // settlement from blocking placement here or being wired into this grid.
            usedRects.Clear();
            modernTurretCells.Clear();
            pathRects.Clear();

            TechLevel tech = faction.def.techLevel;
            bool lowTech = LES_GenUtility.IsLowTech(tech);

            // Mandatory modules are tried before houses, so they get first choice of space near
            // the center. A failure only logs a warning and the remaining modules still run. Each
            // width and height matches its template, e.g. the treasure room's 11 tokens per row by
            // 11 rows.
            TryPlaceMandatory(map, faction, center, 11, 11, tech, BuildTreasureRoom);
            // The armory width follows the same IsLowTech test that BuildArmory uses to pick its
            // template. A low-tech faction gets a 13-wide rect for the 13-token tribal layout, and
            // others get an 18-wide rect for the 18-token advanced layout.
            TryPlaceMandatory(map, faction, center, lowTech ? 13 : 18, 10, tech, BuildArmory);
            TryPlaceMandatory(map, faction, center, 13, 16, tech, BuildPrison);
            TryPlaceMandatory(map, faction, center, 15, 9, tech, BuildInfirmary);
            TryPlaceMandatory(map, faction, center, 21, 13, tech, BuildMaterialStorage);
            TryPlaceMandatory(map, faction, center, 17, 12, tech, BuildFoodHall);
            TryPlaceMandatory(map, faction, center, 14, 10, tech, BuildWorkshop);

            if (lowTech)
            {
                // Low-tech factions get a 16 by 8 temple with cemetery, a market square with 50%
                // chance, and a 32 by 24 animal pen.
                TryPlaceMandatory(map, faction, center, 16, 8, tech, BuildTempleAndCemetery);
                TryPlaceOptional(map, faction, center, 11, 7, tech, BuildMarketSquare, 0.5f);

                // The pen uses the no-path variant: it is recorded in usedRects but gets no path
                // from BuildPaths.
                TryPlaceMandatoryNoPath(
                    map, faction, center,
                    32, 24,
                    tech,
                    BuildLargeAnimalPen
                );
            }
            else
            {
                // Other tech levels get a mortar position and a generator-and-battery building
                // instead of the temple, market and pen.
                TryPlaceMandatory(map, faction, center, 17, 11, tech, BuildArtilleryPosition);
                TryPlaceMandatory(map, faction, center, 12, 7, tech, BuildPowerStationBuilding);
            }

            // Each house slot is tried once: 5 to 8 slots for low tech, 4 to 7 otherwise. Because
            // the chance passed is 1, a slot stays empty only when TryFindRect finds no free spot.
            int houseCount = lowTech
                ? Rand.RangeInclusive(5, 8)
                : Rand.RangeInclusive(4, 7);

            for (int i = 0; i < houseCount; i++)
            {
                // About 60% of slots become a 9 by 6 family house and the rest an 8 by 6
                // dormitory.
                if (Rand.Chance(0.6f))
                {
                    TryPlaceOptional(map, faction, center, 9, 6, tech, BuildSmallFamilyHouse, 1f);
                }
                else
                {
                    TryPlaceOptional(map, faction, center, 8, 6, tech, BuildCompactDormitory, 1f);
                }
            }

            // Paths are drawn after every module, so pathRects is complete by then. Each path runs
            // from the settlement center to one module's center cell.
            BuildPaths(map, tech, center);

            // With no module placed there is no bounding box, so no perimeter, traps, grid or
            // vehicles are built; fields are still tried.
            if (usedRects.Count > 0)
            {
                CellRect rawBounds = LES_GenUtility.GetBoundingRect(usedRects);
                // The perimeter is the modules' bounding box grown on every side, by 4 cells for
                // low tech and 3 otherwise. For example, modules spanning x 20 to 80 give a
                // low-tech perimeter from x 16 to 84.
                CellRect perimeter =
                    rawBounds.ExpandedBy(lowTech ? 4 : 3);

                perimeter.ClipInsideMap(map);

                if (lowTech)
                {
                    BuildLowTechPerimeter(map, faction, perimeter, tech);
                }
                else
                {
                    BuildAdvancedPerimeter(map, faction, perimeter, tech);
                }
            }
            // Low-tech settlements get 10 to 15 field searches and others 1 to 3. Each search may
            // place nothing.
            int fieldAttempts = lowTech
                ? Rand.RangeInclusive(10, 15)
                : Rand.RangeInclusive(1, 3);

            for (int i = 0; i < fieldAttempts; i++)
            {
                // Fields run after the perimeter, so CanUseRectForLateField can see the walls,
                // traps, sandbags and conduits and keep crops off them.
                TryPlaceFieldLate(map, faction, center, tech, lowTech);
            }

            // The logged count covers every footprint in usedRects, late fields included.
            Log.Message(
                "[Living Enemy Settlements] V8 settlement expansion generated. Modules: "
                + usedRects.Count
            );
        }

        /// <summary>
        /// Finds a free spot for a module, claims it in both lists and builds it. Returns the rect,
        /// or logs the builder's method name and returns CellRect.Empty when no spot is found.
        /// </summary>
        private static CellRect TryPlaceMandatory(
            Map map,
            Faction faction,
            IntVec3 center,
            int width,
            int height,
            TechLevel tech,
            Action<Map, Faction, CellRect, TechLevel> builder
        )
        {
            CellRect rect;

            if (!TryFindRect(map, center, width, height, out rect))
            {
                Log.Warning(
                    "[Living Enemy Settlements] Mandatory building failed to place: "
                    + builder.Method.Name
                );

                return CellRect.Empty;
            }

            // The rect is claimed before the builder runs, so every later TryFindRect call, houses
            // included, keeps clear of it.
            usedRects.Add(rect);
            pathRects.Add(rect);

            builder(map, faction, rect, tech);

            return rect;
        }

        /// <summary>
        /// Same search, warning and return value as TryPlaceMandatory; used here for the animal
        /// pen.
        /// </summary>
        private static CellRect TryPlaceMandatoryNoPath(
            Map map,
            Faction faction,
            IntVec3 center,
            int width,
            int height,
            TechLevel tech,
            Action<Map, Faction, CellRect, TechLevel> builder
        )
        {
            CellRect rect;

            if (!TryFindRect(map, center, width, height, out rect))
            {
                Log.Warning(
                    "[Living Enemy Settlements] Mandatory no-path building failed to place: "
                    + builder.Method.Name
                );

                return CellRect.Empty;
            }

            // The pen still enters usedRects, so it takes part in spacing checks and in the
            // bounding box that sizes the perimeter.
            usedRects.Add(rect);

            // Отличие TryPlaceMandatoryNoPath от TryPlaceMandatory:
            // здание всё равно строится, но путь к нему НЕ ведётся.
            builder(map, faction, rect, tech);

            return rect;
        }

        /// <summary>
        /// Rolls the chance first and searches only if the roll passes. A failed search is silent
        /// and claims nothing. A chance of 1 always reaches the search.
        /// </summary>
        private static void TryPlaceOptional(
            Map map,
            Faction faction,
            IntVec3 center,
            int width,
            int height,
            TechLevel tech,
            Action<Map, Faction, CellRect, TechLevel> builder,
            float chance
        )
        {
            if (!Rand.Chance(chance))
                return;

            CellRect rect;

            if (TryFindRect(map, center, width, height, out rect))
            {
                usedRects.Add(rect);
                pathRects.Add(rect);

                builder(map, faction, rect, tech);
            }
        }

        /// <summary>
        /// Tries up to 900 random centers, offset by -45 to 45 cells from center on each axis, so
        /// candidates fall in a 91 by 91 square. Returns the first rect that CanUseRectForBuilding
        /// accepts against the current usedRects. Returns false with CellRect.Empty when all 900
        /// tries are refused.
        /// </summary>
        private static bool TryFindRect(
            Map map,
            IntVec3 center,
            int width,
            int height,
            out CellRect rect
        )
        {
            for (int attempt = 0; attempt < 900; attempt++)
            {
                IntVec3 newCenter =
                    center + new IntVec3(
                        Rand.RangeInclusive(-45, 45),
                        0,
                        Rand.RangeInclusive(-45, 45)
                    );

                // MakeRectCentered builds the candidate footprint around the random point, so the
                // module's center lands near that point rather than at its corner.
                rect = LES_GenUtility.MakeRectCentered(
                    newCenter,
                    width,
                    height
                );

                if (LES_BuildingUtility.CanUseRectForBuilding(
                    map,
                    rect,
                    usedRects,
                    2
                ))
                {
                    return true;
                }
            }

            rect = CellRect.Empty;
            return false;
        }

        /// <summary>
        /// Draws one path from the settlement center to the center cell of each module in
        /// pathRects, in the order the modules were placed.
        /// </summary>
        private static void BuildPaths(
            Map map,
            TechLevel tech,
            IntVec3 center
        )
        {
            foreach (CellRect rect in pathRects)
            {
                LES_BuildingUtility.MakePath(
                    map,
                    center,
                    rect.CenterCell,
                    tech,
                    3
                );
            }
        }

        /// <summary>
        /// Wall material for rooms that hold valuables or captives: the treasure room and the
        /// prison. The actual material for each tech band comes from LES_BuildingUtility.
        /// </summary>
        private static ThingDef SensitiveStuffForTech(TechLevel tech)
        {
            if (LES_GenUtility.IsLowTech(tech))
                return LES_BuildingUtility.GetStuffForSensitiveLowTechBuildings();

            return LES_BuildingUtility.GetStuffForSensitiveAdvancedBuildings();
        }

        /// <summary>
        /// Default wall material for ordinary rooms. Low tech uses wood, with stone if no wood def
        /// is found; others use steel, with wood if no steel def is found.
        /// </summary>
        private static ThingDef NormalStuffForTech(TechLevel tech)
        {
            if (LES_GenUtility.IsLowTech(tech))
                return LES_BuildingUtility.GetWoodStuff()
                    ?? LES_BuildingUtility.GetStoneStuff();

            return LES_BuildingUtility.GetSteelStuff()
                ?? LES_BuildingUtility.GetWoodStuff();
        }

        /// <summary>
        /// Family house: one double bed, one table with two chairs, a light and one small sculpture
        /// inside a 9 by 6 shell.
        /// </summary>
        private static void BuildSmallFamilyHouse(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // Each row holds 9 space-separated tokens and there are 6 rows, matching the 9 by 6
            // rect that GenerateFullSettlementExpansion reserves. Changing the layout means
            // changing that size as well.
            string[] template =
            {
                "M M M M M M M M M",
                "M V Cg V V V V DB M",
                "M T Cg V V V V V M",
                "M V V V V V V V M",
                "M Art V V V L V V M",
                "M M M M P M M M M"
            };

            // Walls come from NormalStuffForTech, while furniture uses its own tech-based stuff.
            ThingDef stuff =
                NormalStuffForTech(tech);

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            // These flags limit the double bed, the table and the sculpture to one each, no matter
            // how many times their actions are called.
            bool doubleBedPlaced = false;
            bool tablePlaced = false;
            bool artPlaced = false;

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "DB",
                        cell =>
                        {
                            // Only the first DB call places the bed. South is passed first and the
                            // other three rotations after it.
                            if (!doubleBedPlaced)
                            {
                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    "DoubleBed",
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.South,
                                    Rot4.North,
                                    Rot4.East,
                                    Rot4.West
                                );

                                doubleBedPlaced = true;
                            }
                        }
                    },

                    {
                        "T",
                        cell =>
                        {
                            if (!tablePlaced)
                            {
                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    "Table1x2c",
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.East,
                                    Rot4.South,
                                    Rot4.North,
                                    Rot4.West
                                );

                                tablePlaced = true;
                            }
                        }
                    },

                    {
                        "Cg",
                        cell =>
                        {
                            // Chairs use one fixed rotation, West, with no fallback rotations.
                            LES_BuildingUtility.PlaceThing(
                                "DiningChair",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.West
                            );
                        }
                    },

                    {
                        "L",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    },

                    {
                        "Art",
                        cell =>
                        {
                            // Only the first Art call places the sculpture.
                            if (!artPlaced)
                            {
                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    "SculptureSmall",
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.South,
                                    Rot4.East,
                                    Rot4.North,
                                    Rot4.West
                                );

                                artPlaced = true;
                            }
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );
        }

        /// <summary>
        /// Dormitory: four L cells each try a single bed, one table has two chairs facing North,
        /// and X is a light, inside an 8 by 6 shell.
        /// </summary>
        private static void BuildCompactDormitory(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // L appears at columns 1 and 6 of rows 1 and 3, four bed spots in all. The two C chair
            // cells sit in row 2 under the T cell's row.
            string[] template =
            {
                "M M M M M M M M",
                "M L V T V V L M",
                "M V V C C V V M",
                "M L V V V V L M",
                "M V V V X V V M",
                "M M M P M M M M"
            };

            ThingDef stuff =
                NormalStuffForTech(tech);

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            // Only the first T call places the table.
            bool tablePlaced = false;

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "L",
                        cell =>
                        {
                            // Every L cell tries a bed, with North passed first and the other
                            // rotations after it.
                            LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                "Bed",
                                map,
                                faction,
                                cell,
                                furnitureStuff,
                                Rot4.North,
                                Rot4.South,
                                Rot4.East,
                                Rot4.West
                            );
                        }
                    },

                    {
                        "T",
                        cell =>
                        {
                            if (!tablePlaced)
                            {
                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    "Table1x2c",
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.East,
                                    Rot4.South,
                                    Rot4.North,
                                    Rot4.West
                                );

                                tablePlaced = true;
                            }
                        }
                    },

                    {
                        "C",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "DiningChair",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.North
                            );
                        }
                    },

                    {
                        "X",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );
        }

        /// <summary>
        /// Treasure room: an 11 by 11 vault with doubled walls and a light on T. Precious stacks
        /// are then spread over the V cells, which are read back from the same template after the
        /// build.
        /// </summary>
        private static void BuildTreasureRoom(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // Two M rings surround a 7 by 7 block in which 48 cells are V, the remaining one being
            // T. One more V sits in front of the single door, giving up to 49 loot cells.
            string[] template =
            {
                "M M M M M M M M M M M",
                "M M M M M M M M M M M",
                "M M V V V V V V V M M",
                "M M V V V V V V V M M",
                "M M V V V V V V V M M",
                "M M V V V V V V V M M",
                "M M V V V V V V V M M",
                "M M V V V V V V V M M",
                "M M T V V V V V V M M",
                "M M M M M V M M M M M",
                "M M M M M P M M M M M"
            };

            // Uses the sensitive wall stuff, shared with the prison.
            ThingDef stuff =
                SensitiveStuffForTech(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetGraniteFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "T",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // CellsMatchingTemplate scans the same template for V tokens, so the loot cells line
            // up with the floor that was just built.
            List<IntVec3> valuableCells =
                LES_GenUtility.CellsMatchingTemplate(
                    rect,
                    template,
                    'V',
                    map
                );

            // Shuffling scatters the stacks over random V cells instead of filling them in
            // template order.
            valuableCells.Shuffle();

            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            // Three tiers. Low tech gets silver, gold and jade. Industrial gets larger silver and
            // gold ranges. The remaining levels get the largest, e.g. 25000 to 45000 silver.
            if (LES_GenUtility.IsLowTech(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Silver"),
                    Rand.RangeInclusive(8000, 15000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Gold"),
                    Rand.RangeInclusive(2500, 5000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Jade"),
                    Rand.RangeInclusive(600, 1800)
                ));
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Silver"),
                    Rand.RangeInclusive(15000, 30000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Gold"),
                    Rand.RangeInclusive(3000, 6000)
                ));
            }
            else
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Silver"),
                    Rand.RangeInclusive(25000, 45000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Gold"),
                    Rand.RangeInclusive(4000, 8000)
                ));
            }

            // The loot list is passed together with the shuffled cells. How each count is split
            // into stacks over those cells is decided by SpawnStacksInCells.
            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                valuableCells,
                true
            );
        }

        /// <summary>
        /// Uses the same low-tech test as the width chosen in GenerateFullSettlementExpansion, so
        /// each template lands in a rect of its own width.
        /// </summary>
        private static void BuildArmory(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            if (LES_GenUtility.IsLowTech(tech))
            {
                BuildTribalArmory(
                    map,
                    faction,
                    rect,
                    tech
                );
            }
            else
            {
                BuildAdvancedArmory(
                    map,
                    faction,
                    rect,
                    tech
                );
            }
        }

        /// <summary>
        /// Tribal armory: a 13 by 10 hall with wooden shelves on R, a light on T, and 35 to 55
        /// single weapon or armor items on the V cells.
        /// </summary>
        private static void BuildTribalArmory(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // R shelves fill columns 1 to 4 of the first and last inner rows. Everything else
            // inside is V except the one T cell.
            string[] template =
            {
                "M M M M M M M M M M M M M",
                "M R R R R V T V V V V V M",
                "M V V V V V V V V V V V M",
                "M V V V V V V V V V V V M",
                "M V V V V V V V V V V V M",
                "M V V V V V V V V V V V M",
                "M V V V V V V V V V V V M",
                "M V V V V V V V V V V V M",
                "M R R R R V V V V V V V M",
                "M M M M M M P M M M M M M"
            };

            // Walls use the low-tech sensitive stuff and shelves use wood, whatever tech level is
            // passed in.
            ThingDef stuff =
                LES_BuildingUtility.GetStuffForSensitiveLowTechBuildings();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetWoodStuff();

            TerrainDef floor =
                LES_BuildingUtility.GetWoodFloor();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "R",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "Shelf",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "T",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // V cells are read back from the template after the build, so loot never lands on a
            // shelf, the light or a wall cell.
            List<IntVec3> valuableCells =
                LES_GenUtility.CellsMatchingTemplate(
                    rect,
                    template,
                    'V',
                    map
                );

            // FillArmoryLoot returns early if no V cell was found.
            FillArmoryLoot(
                map,
                tech,
                valuableCells,
                35,
                55
            );
        }

        /// <summary>
        /// Advanced armory: an 18 by 10 steel building. A weapons hall on the left holds shelves
        /// and loot, and an ammo room of D cells on the right is reached through the P in the
        /// dividing wall.
        /// </summary>
        private static void BuildAdvancedArmory(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // Column 12 is the dividing wall. D fills columns 13 to 16 of rows 1 to 8, 32 cells,
            // and the dividing wall's door sits in row 7.
            string[] template =
            {
                "M M M M M M M M M M M M M M M M M M",
                "M R R R R V T V V V V V M D D D D M",
                "M V V V V V V V V V V V M D D D D M",
                "M V V V V V V V V V V V M D D D D M",
                "M V V V V V V V V V V V M D D D D M",
                "M V V V V V V V V V V V M D D D D M",
                "M V V V V V V V V V V V M D D D D M",
                "M V V V V V V V V V V V P D D D D M",
                "M R R R R V V V V V V V M D D D D M",
                "M M M M M M P M M M M M M M M M M M"
            };

            ThingDef stuff =
                LES_BuildingUtility.GetSteelStuff();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetSteelStuff();

            TerrainDef floor =
                LES_BuildingUtility.GetPavedFloor();

            // Filled by the D action during the build and read by FillAmmoRoom afterwards.
            List<IntVec3> ammoCells =
                new List<IntVec3>();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "R",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "Shelf",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "D",
                        cell =>
                        {
                            // D cells only record their position. Shells are spawned after the
                            // build, once the walls exist.
                            ammoCells.Add(cell);
                        }
                    },

                    {
                        "T",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    }
                };

            // Doors are steel here instead of using GetStuffForDoor.
            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetSteelStuff(),
                floor,
                marks,
                true
            );

            List<IntVec3> valuableCells =
                LES_GenUtility.CellsMatchingTemplate(
                    rect,
                    template,
                    'V',
                    map
                );

            // Rolls 45 to 70 items, more than the tribal armory's 35 to 55.
            FillArmoryLoot(
                map,
                tech,
                valuableCells,
                45,
                70
            );

            // Spacer and higher get more ammo rolls in FillAmmoRoom.
            FillAmmoRoom(
                map,
                ammoCells,
                LES_GenUtility.IsSpacerOrAbove(tech)
            );
        }

        /// <summary>
        /// Rolls between minItems and maxItems single items. Each item has an 18% chance to be
        /// armor when the tech's armor list is non-empty, and is otherwise a weapon. A null pick is
        /// skipped, so fewer items may spawn than were rolled.
        /// </summary>
        private static void FillArmoryLoot(
            Map map,
            TechLevel tech,
            List<IntVec3> cells,
            int minItems,
            int maxItems
        )
        {
            // Nothing is built when there is nowhere to put it, which also skips the weapon and
            // armor lookups.
            if (cells == null || cells.Count == 0)
                return;

            List<ThingDef> weapons =
                LES_LootUtility.GetDynamicWeaponsForTech(tech);

            List<ThingDef> armors =
                LES_LootUtility.GetDynamicArmorsForTech(tech);

            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            int count =
                Rand.RangeInclusive(
                    minItems,
                    maxItems
                );

            for (int i = 0; i < count; i++)
            {
                // Checking armors.Count keeps an empty armor list from turning armor rolls into
                // skipped items; those rolls fall back to weapons. At 18%, 50 rolls give about 9
                // pieces of armor on average.
                bool pickArmor =
                    Rand.Chance(0.18f)
                    && armors.Count > 0;

                ThingDef def =
                    pickArmor
                        ? armors.RandomElementWithFallback()
                        : weapons.RandomElementWithFallback();

                // RandomElementWithFallback yields null for an empty weapon list, and that roll
                // adds nothing.
                if (def == null)
                    continue;

                loot.Add(
                    Tuple.Create(
                        def,
                        1
                    )
                );
            }

            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                cells,
                true
            );
        }

        /// <summary>
        /// Rolls 16 to 24 ammo picks for spacer and higher, 12 to 18 otherwise, and gives each a
        /// stack size. Null results from GetAmmoByWeightedRoll are skipped.
        /// </summary>
        private static void FillAmmoRoom(
            Map map,
            List<IntVec3> cells,
            bool spacer
        )
        {
            if (cells == null || cells.Count == 0)
                return;

            int attempts =
                spacer
                    ? Rand.RangeInclusive(16, 24)
                    : Rand.RangeInclusive(12, 18);

            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            for (int i = 0; i < attempts; i++)
            {
                ThingDef def =
                    LES_LootUtility.GetAmmoByWeightedRoll();

                if (def == null)
                    continue;

                int stack;

                // Antigrain warheads and EMP shells get stacks of 10 to 30. Every other ammo def
                // gets 20 to 60.
                if (def.defName == "Shell_AntigrainWarhead")
                {
                    stack = Rand.RangeInclusive(10, 30);
                }
                else if (def.defName == "Shell_EMP")
                {
                    stack = Rand.RangeInclusive(10, 30);
                }
                else
                {
                    stack = Rand.RangeInclusive(20, 60);
                }

                loot.Add(Tuple.Create(def, stack));
            }

            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                cells,
                true
            );
        }

        /// <summary>
        /// Prison: a 13 by 16 block with an upper hall of X cells behind one door, then four bands
        /// of side cells off a central corridor. X cells receive captives and L cells receive beds.
        /// </summary>
        private static void BuildPrison(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // X appears 6 times in each of the first two inner rows and twice in each of the four
            // side-cell rows, 20 in all, which equals the captive cap below. L appears at columns
            // 1 and 11 in eight rows.
            string[] template =
            {
                "M M M M M M M M M M M M M",
                "M X V X V X V X V X V X M",
                "M X V X V X V X V X V X M",
                "M M M M M M P M M M M M M",

                "M L V X M V V V M X V L M",
                "M L V V P V V V P V V L M",
                "M M M M M V V V M M M M M",
                "M L V X M V V V M X V L M",
                "M L V V P V V V P V V L M",
                "M M M M M V V V M M M M M",
                "M L V X M V V V M X V L M",
                "M L V V P V V V P V V L M",
                "M M M M M V V V M M M M M",
                "M L V X M V V V M X V L M",
                "M L V V P V V V P V V L M",
                "M M M M M M P M M M M M M"
            };

            ThingDef stuff =
                SensitiveStuffForTech(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetGraniteFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            // Both lists are filled during the build and used only after it, so beds and captives
            // arrive once walls and doors exist.
            List<IntVec3> captiveCells =
                new List<IntVec3>();

            List<IntVec3> bedCells =
                new List<IntVec3>();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "L",
                        cell =>
                        {
                            bedCells.Add(cell);
                        }
                    },

                    {
                        "X",
                        cell =>
                        {
                            captiveCells.Add(cell);
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // Each side cell has two stacked L cells, in template rows 4 and 5, 7 and 8, 10 and
            // 11, 13 and 14. Grouping by x and row / 3 merges each pair into one bed, whatever the
            // parity of z, and keeps the first one seen, the upper cell.
            List<IntVec3> uniqueBedStarts =
            bedCells
                .GroupBy(c => new { c.x, group = (rect.maxZ - c.z) / 3 })
                .Select(g => g.First())
                .ToList();

            // Each remaining start cell tries a bed, with North passed first.
            foreach (IntVec3 bedStartCell in uniqueBedStarts)
            {
                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                    "Bed",
                    map,
                    faction,
                    bedStartCell,
                    furnitureStuff,
                    Rot4.North,
                    Rot4.South,
                    Rot4.East,
                    Rot4.West
                );
            }

            // Two lights on the center column at minZ + 7 and minZ + 11. Column 6 is the corridor,
            // which is V in every side-cell row.
            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                new IntVec3(
                    rect.CenterCell.x,
                    0,
                    rect.minZ + 7
                ),
                tech
            );

            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                new IntVec3(
                    rect.CenterCell.x,
                    0,
                    rect.minZ + 11
                ),
                tech
            );

            // At most 20 captives, one per X cell, in the order the cells were collected.
            int captiveCount =
                Math.Min(
                    20,
                    captiveCells.Count
                );

            for (int i = 0; i < captiveCount; i++)
            {
                // A null captive leaves its cell empty; later captives keep their own cells
                // because the index is not shifted.
                Pawn captive =
                    LES_PawnUtility.GenerateCaptivePawn(map);

                if (captive == null)
                    continue;

                // WipeMode.Vanish removes whatever already occupies the captive's cell.
                GenSpawn.Spawn(
                    captive,
                    captiveCells[i],
                    map,
                    WipeMode.Vanish
                );

                // Both calls run after Spawn, so they act on a pawn that is already on the map.
                LES_PawnUtility.PrepareCaptive(captive);

                LES_PawnUtility.KeepPawnWaiting(captive);
            }
        }

        /// <summary>
        /// Infirmary: a 15 by 9 ward with six bed spots and six end tables, a pharmacy block behind
        /// its own door, and a research bench. Medicine and body parts are stocked according to
        /// tech.
        /// </summary>
        private static void BuildInfirmary(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // L comes in vertical pairs at columns 1, 4 and 7 of rows 1 to 2 and 5 to 6, 12 cells
            // in all. TC sits beside them six times. The 3 by 3 Pharma block in columns 11 to 13
            // gives 9 storage cells.
            string[] template =
            {
                "M M M M M M M M M M M M M M M",
                "M L V V L V V L V V M Pharma Pharma Pharma M",
                "M L TC V L TC V L TC V M Pharma Pharma Pharma M",
                "M V V V I V V V V V M Pharma Pharma Pharma M",
                "M V V V V V V V V V M P M M M",
                "M L V V L V V L V V V V V V M",
                "M L TC V L TC V L TC V V V Rech V M",
                "M V V V V V V V V V V V V V M",
                "M M M M M M M M M M P M M M M"
            };

            ThingDef stuff =
                NormalStuffForTech(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            List<IntVec3> pharmaCells =
                new List<IntVec3>();

            List<IntVec3> rechCells =
                new List<IntVec3>();

            List<IntVec3> bedCells =
                new List<IntVec3>();

            List<IntVec3> endTableCells =
                new List<IntVec3>();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "L",
                        cell =>
                        {
                            bedCells.Add(cell);
                        }
                    },

                    {
                        "TC",
                        cell =>
                        {
                            endTableCells.Add(cell);
                        }
                    },

                    {
                        "I",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    },

                    {
                        "Pharma",
                        cell =>
                        {
                            pharmaCells.Add(cell);
                        }
                    },

                    {
                        "Rech",
                        cell =>
                        {
                            rechCells.Add(cell);
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // The pairs sit in template rows 1 and 2, 5 and 6, so grouping by x and (row - 1) / 2
            // merges each pair whatever the parity of z. Each group keeps its cell with the
            // highest z: for a pair at z 40 and 41, the bed starts at 41.
            List<IntVec3> uniqueBedStarts =
            bedCells
                .GroupBy(c => new { c.x, group = (rect.maxZ - c.z - 1) / 2 })
                .Select(g => g.OrderByDescending(c => c.z).First())
                .ToList();

            foreach (IntVec3 bedStartCell in uniqueBedStarts)
            {
                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                    "Bed",
                    map,
                    faction,
                    bedStartCell,
                    furnitureStuff,
                    Rot4.North,
                    Rot4.South,
                    Rot4.East,
                    Rot4.West
                );
            }

            // Every TC cell, six in this layout, gets an end table with South passed first.
            foreach (IntVec3 tableCell in endTableCells)
            {
                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                    "EndTable",
                    map,
                    faction,
                    tableCell,
                    furnitureStuff,
                    Rot4.South,
                    Rot4.North,
                    Rot4.East,
                    Rot4.West
                );
            }

            // Ordering by x, then z, picks the cell with the lowest x and breaks ties by the
            // lowest z. With the layout's single Rech token, that is simply its cell.
            if (rechCells.Count > 0)
            {
                IntVec3 rechCell =
                    rechCells
                        .OrderBy(c => c.x)
                        .ThenBy(c => c.z)
                        .First();

                // The bench always uses SimpleResearchBench with the tech's furniture stuff,
                // facing East.
                LES_BuildingUtility.PlaceThing(
                    "SimpleResearchBench",
                    map,
                    faction,
                    rechCell.x,
                    rechCell.z,
                    furnitureStuff,
                    Rot4.East
                );
            }

            // Medicine by tier. Low tech gets 80 to 180 herbal. Industrial gets 80 to 180
            // industrial plus 10 to 35 ultratech. The remaining levels get 100 to 220 and 25 to
            // 60.
            List<Tuple<ThingDef, int>> pharmaLoot =
                new List<Tuple<ThingDef, int>>();

            if (LES_GenUtility.IsLowTech(tech))
            {
                pharmaLoot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineHerbal"),
                    Rand.RangeInclusive(80, 180)
                ));
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                pharmaLoot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineIndustrial"),
                    Rand.RangeInclusive(80, 180)
                ));

                pharmaLoot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineUltratech"),
                    Rand.RangeInclusive(10, 35)
                ));
            }
            else
            {
                pharmaLoot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineIndustrial"),
                    Rand.RangeInclusive(100, 220)
                ));

                pharmaLoot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineUltratech"),
                    Rand.RangeInclusive(25, 60)
                ));
            }

            List<ThingDef> bodyParts =
                LES_LootUtility.GetBodyPartsForTech(tech);

            // Adds 2 to 4 single body parts from the tech's list. An empty list yields null, and
            // that roll is skipped.
            int partStacks =
                Rand.RangeInclusive(2, 4);

            for (int i = 0; i < partStacks; i++)
            {
                ThingDef def =
                    bodyParts.RandomElementWithFallback();

                if (def == null)
                    continue;

                pharmaLoot.Add(Tuple.Create(
                    def,
                    1
                ));
            }

            // All pharmacy loot goes only to the 9 Pharma cells.
            LES_BuildingUtility.SpawnStacksInCells(
                pharmaLoot,
                map,
                pharmaCells,
                true
            );
        }
        /// <summary>
        /// Material storage: a plain walled room with no template, floored inside and lit at the
        /// center. It is filled with bulk resources spread over shuffled interior cells.
        /// </summary>
        private static void BuildMaterialStorage(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            ThingDef stuff =
                NormalStuffForTech(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            LES_BuildingUtility.BuildRoomShell(
                map,
                faction,
                rect,
                tech,
                stuff
            );

            // ContractedBy(1) floors only the interior and leaves the wall ring's terrain as it
            // is. A 21 by 13 rect gets a 19 by 11 floor.
            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect.ContractedBy(1),
                floor
            );

            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                rect.CenterCell,
                tech
            );

            // InteriorCells supplies the stack positions. The shuffle below keeps the stacks from
            // filling those cells in a fixed order.
            List<IntVec3> cells =
                LES_BuildingUtility.InteriorCells(rect)
                    .ToList();

            cells.Shuffle();

            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            // Low tech gets the most wood and stone. Industrial gets the most steel. The remaining
            // levels get the most plasteel and uranium, e.g. 7000 to 10000 plasteel and 5000 to
            // 6000 uranium.
            if (LES_GenUtility.IsLowTech(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("WoodLog"),
                    Rand.RangeInclusive(11000, 16000)
                ));

                loot.Add(Tuple.Create(
                    GetRandomStoneBlock(),
                    Rand.RangeInclusive(7000, 11000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Cloth"),
                    Rand.RangeInclusive(1400, 3600)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Leather_Plain"),
                    Rand.RangeInclusive(1000, 3000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Steel"),
                    Rand.RangeInclusive(800, 2400)
                ));
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("WoodLog"),
                    Rand.RangeInclusive(1600, 4400)
                ));

                loot.Add(Tuple.Create(
                    GetRandomStoneBlock(),
                    Rand.RangeInclusive(1600, 3600)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Cloth"),
                    Rand.RangeInclusive(1400, 3600)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Leather_Plain"),
                    Rand.RangeInclusive(1000, 3000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Steel"),
                    Rand.RangeInclusive(11000, 16000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Plasteel"),
                    Rand.RangeInclusive(1000, 2800)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Uranium"),
                    Rand.RangeInclusive(500, 2000)
                ));
            }
            else
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("WoodLog"),
                    Rand.RangeInclusive(600, 2000)
                ));

                loot.Add(Tuple.Create(
                    GetRandomStoneBlock(),
                    Rand.RangeInclusive(800, 2400)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Cloth"),
                    Rand.RangeInclusive(1000, 2400)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Leather_Plain"),
                    Rand.RangeInclusive(600, 1800)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Steel"),
                    Rand.RangeInclusive(7000, 14000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Plasteel"),
                    Rand.RangeInclusive(7000, 10000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Uranium"),
                    Rand.RangeInclusive(5000, 6000)
                ));
            }

            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                cells,
                true
            );
        }

        /// <summary>
        /// Picks one stone-block def at random among the five names that resolve to a def. Names
        /// that fail lookup are dropped, and null is returned when none resolve.
        /// </summary>
        private static ThingDef GetRandomStoneBlock()
        {
            string[] names =
            {
                "BlocksGranite",
                "BlocksLimestone",
                "BlocksSandstone",
                "BlocksSlate",
                "BlocksMarble"
            };

            return names
                .Select(
                    LES_BuildingUtility.GetThingDef
                )
                .Where(
                    def => def != null
                )
                .RandomElementWithFallback();
        }

        /// <summary>
        /// Food hall: a 17 by 12 building with a storage strip of S cells, dining tables and
        /// chairs, and recreation items. Above low tech it adds coolers, a television and a
        /// telescope outside the walls.
        /// </summary>
        private static void BuildFoodHall(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // The two layouts differ only in the first row, where columns 3 to 5 hold C cooler
            // marks in the advanced one.
            string[] template;

            if (LES_GenUtility.IsLowTech(tech))
            {
                template = new string[]
                {
                    "M M M M M M M M M M M M M M M M M",
                    "M S S S S S S S S S S S S S S S M",
                    "M S S S S S S S S S S S S S S S M",
                    "M S S S S S S S S S S S S S S S M",
                    "M M M M M M M M M M M P M M M M M",
                    "M V D T T G V D T T G V V V V V M",
                    "M TVD D T T G V D T T G V V V V V M",
                    "M V D T T G V D T T G V V B V V M",
                    "M V D T T G V D T T G V V V V V M",
                    "M V V V V V V V V V V V V V V V M",
                    "M H V V V V V V V V V V D Ech G V M",
                    "M M M M M M M M P M M M M M M M M"
                };
            }
            else
            {
                template = new string[]
                {
                    "M M M C C C M M M M M M M M M M M",
                    "M S S S S S S S S S S S S S S S M",
                    "M S S S S S S S S S S S S S S S M",
                    "M S S S S S S S S S S S S S S S M",
                    "M M M M M M M M M M M P M M M M M",
                    "M V D T T G V D T T G V V V V V M",
                    "M TVD D T T G V D T T G V V V V V M",
                    "M V D T T G V D T T G V V B V V M",
                    "M V D T T G V D T T G V V V V V M",
                    "M V V V V V V V V V V V V V V V M",
                    "M H V V V V V V V V V V D Ech G V M",
                    "M M M M M M M M P M M M M M M M M"
                };
            }

            // Walls use wood for low tech and steel otherwise rather than NormalStuffForTech, so
            // no stone fallback applies.
            ThingDef stuff =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodStuff()
                    : LES_BuildingUtility.GetSteelStuff();

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            // The S action fills this list during the build, and FillFoodStorage reads it
            // afterwards.
            List<IntVec3> foodCells =
                new List<IntVec3>();

            bool billiardsPlaced = false;

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "C",
                        cell =>
                        {
                            // The C action checks tech again, so a C token in a low-tech layout
                            // would still place nothing.
                            if (!LES_GenUtility.IsLowTech(tech))
                            {
                                LES_BuildingUtility.PlaceCooler(
                                    map,
                                    faction,
                                    cell,
                                    Rot4.South
                                );
                            }
                        }
                    },

                    {
                        "S",
                        cell =>
                        {
                            foodCells.Add(cell);
                        }
                    },

                    {
                        "D",
                        cell =>
                        {
                            // D chairs face East and G chairs face West. In the dining rows they
                            // sit at columns 2 and 7 and at 5 and 10, on the two sides of the T
                            // pairs at columns 3 to 4 and 8 to 9.
                            LES_BuildingUtility.PlaceThing(
                                "DiningChair",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.East
                            );
                        }
                    },

                    {
                        "G",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "DiningChair",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.West
                            );
                        }
                    },

                    {
                        "T",
                        cell =>
                        {
                            // Every T cell tries a 1x2 table, with East passed first and the other
                            // rotations after it.
                            LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                "Table1x2c",
                                map,
                                faction,
                                cell,
                                furnitureStuff,
                                Rot4.East,
                                Rot4.South,
                                Rot4.North,
                                Rot4.West
                            );
                        }
                    },

                    {
                        "TVD",
                        cell =>
                        {
                            // Low tech gets no television. Spacer and higher get a flatscreen, and
                            // other non-low levels a tube set.
                            if (!LES_GenUtility.IsLowTech(tech))
                            {
                                string televisionDef =
                                    LES_GenUtility.IsSpacerOrAbove(tech)
                                        ? "FlatscreenTelevision"
                                        : "TubeTelevision";

                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    televisionDef,
                                    map,
                                    faction,
                                    cell,
                                    LES_BuildingUtility.GetSteelStuff(),
                                    Rot4.East,
                                    Rot4.South,
                                    Rot4.North,
                                    Rot4.West
                                );
                            }
                        }
                    },

                    {
                        "B",
                        cell =>
                        {
                            // Only the first B call places the billiards table.
                            if (!billiardsPlaced)
                            {
                                LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    "BilliardsTable",
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.South,
                                    Rot4.East,
                                    Rot4.North,
                                    Rot4.West
                                );

                                billiardsPlaced = true;
                            }
                        }
                    },

                    {
                        "H",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "HorseshoesPin",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "Ech",
                        cell =>
                        {
                            // The game board is GameOfUr for low tech and ChessTable otherwise.
                            // Every Ech cell gets one.
                            string boardDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "GameOfUr"
                                    : "ChessTable";
                            LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                    boardDef,
                                    map,
                                    faction,
                                    cell,
                                    furnitureStuff,
                                    Rot4.South,
                                    Rot4.East,
                                    Rot4.North,
                                    Rot4.West
                                );
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // backZone covers every row from minZ + 5 to the top, across the full width. It is
            // re-floored with wood after the template at every tech level; for a 12-high hall that
            // is 7 rows.
            CellRect backZone =
                new CellRect(
                    rect.minX,
                    rect.minZ + 5,
                    rect.Width,
                    rect.Height - 5
                );

            LES_BuildingUtility.SetTerrainInRect(
                map,
                backZone,
                LES_BuildingUtility.GetWoodFloor()
            );

            // Two extra lights at opposite corners, each two cells in from both edges.
            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                new IntVec3(
                    rect.minX + 2,
                    0,
                    rect.maxZ - 2
                ),
                tech
            );

            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                new IntVec3(
                    rect.maxX - 2,
                    0,
                    rect.minZ + 2
                ),
                tech
            );

            // S cells were collected during the build. Low tech stocks raw crops and pemmican;
            // others stock mostly prepared meals.
            FillFoodStorage(
                map,
                tech,
                foodCells
            );

            if (!LES_GenUtility.IsLowTech(tech))
            {
                // The telescope goes two rows below minZ, just left of the center column, outside
                // the hall. So it is checked against map bounds first and given a conduit under it.
                IntVec3 telescopeCell =
                    new IntVec3(
                        rect.CenterCell.x - 2,
                        0,
                        rect.minZ - 2
                    );

                if (telescopeCell.InBounds(map))
                {
                    LES_BuildingUtility.PlaceThing(
                        "Telescope",
                        map,
                        faction,
                        telescopeCell.x,
                        telescopeCell.z,
                        LES_BuildingUtility.GetSteelStuff(),
                        Rot4.South
                    );

                    LES_BuildingUtility.PlacePowerConduitForced(
                        map,
                        faction,
                        telescopeCell
                    );
                }
            }
        }

        /// <summary>
        /// Builds tiered food stacks and spreads them over the S cells. Low tech gets 3000 to 6000
        /// each of potatoes, rice and corn plus pemmican. Industrial and higher get survival packs,
        /// simple and fine meals plus corn, in different ranges.
        /// </summary>
        private static void FillFoodStorage(
            Map map,
            TechLevel tech,
            List<IntVec3> foodCells
        )
        {
            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            if (LES_GenUtility.IsLowTech(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("RawPotatoes"),
                    Rand.RangeInclusive(3000, 6000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("RawRice"),
                    Rand.RangeInclusive(3000, 6000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("RawCorn"),
                    Rand.RangeInclusive(3000, 6000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Pemmican"),
                    Rand.RangeInclusive(2000, 5000)
                ));
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealSurvivalPack"),
                    Rand.RangeInclusive(320, 720)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealSimple"),
                    Rand.RangeInclusive(280, 600)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealFine"),
                    Rand.RangeInclusive(160, 440)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("RawCorn"),
                    Rand.RangeInclusive(2000, 4400)
                ));
            }
            else
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealSurvivalPack"),
                    Rand.RangeInclusive(500, 1000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealSimple"),
                    Rand.RangeInclusive(240, 520)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MealFine"),
                    Rand.RangeInclusive(300, 700)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("RawCorn"),
                    Rand.RangeInclusive(1600, 3600)
                ));
            }

            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                foodCells,
                true
            );
        }

        /// <summary>
        /// Workshop: a 14 by 10 room with a storage block, one research bench and four crafting
        /// benches chosen by tech. It is then stocked with materials, clothing and weapons.
        /// </summary>
        private static void BuildWorkshop(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // S fills columns 1 to 8 of rows 1 to 5, giving 40 storage cells. R, A, B, C and D
            // each appear once.
            string[] template =
            {
                "M M M M M M M M M M M M M M",
                "M S S S S S S S S V V V V M",
                "M S S S S S S S S V V D V M",
                "M S S S S S S S S V V V V M",
                "M S S S S S S S S V V C V M",
                "M S S S S S S S S V V V V M",
                "M V V V V V V V V V V B V M",
                "M V V R V V V V V V V V V M",
                "M V V V V V V V V V V A V M",
                "M M M M M M M M P M M M M M"
            };

            ThingDef stuff =
                NormalStuffForTech(tech);

            TerrainDef floor =
                LES_GenUtility.IsLowTech(tech)
                    ? LES_BuildingUtility.GetWoodFloor()
                    : LES_BuildingUtility.GetPavedFloor();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);

            List<IntVec3> storageCells =
                new List<IntVec3>();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "R",
                        cell =>
                        {
                            // Low tech gets the simple research bench and every other level the
                            // hi-tech one.
                            string researchDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "SimpleResearchBench"
                                    : "HiTechResearchBench";

                            LES_BuildingUtility.PlaceThing(
                                researchDef,
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "A",
                        cell =>
                        {
                            // A is a fueled smithy for low tech, a machining table for industrial,
                            // and a fabrication bench above that. B shifts the same way, so higher
                            // levels still get a machining table through B.
                            string craftingDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "FueledSmithy"
                                    : LES_GenUtility.IsIndustrial(tech)
                                        ? "TableMachining"
                                        : "FabricationBench";

                            LES_BuildingUtility.PlaceThing(
                                craftingDef,
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "B",
                        cell =>
                        {
                            string craftingDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "HandTailoringBench"
                                    : LES_GenUtility.IsIndustrial(tech)
                                        ? "ElectricSmithy"
                                        : "TableMachining";

                            LES_BuildingUtility.PlaceThing(
                                craftingDef,
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "C",
                        cell =>
                        {
                            // C and D have only two options each, split on low tech.
                            string craftingDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "ButcherTable"
                                    : "ElectricTailoringBench";

                            LES_BuildingUtility.PlaceThing(
                                craftingDef,
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "D",
                        cell =>
                        {
                            string craftingDef =
                                LES_GenUtility.IsLowTech(tech)
                                    ? "Brewery"
                                    : "DrugLab";

                            LES_BuildingUtility.PlaceThing(
                                craftingDef,
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "S",
                        cell =>
                        {
                            storageCells.Add(cell);
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // One more light at the rect center, added after the template.
            LES_BuildingUtility.PlaceLight(
                map,
                faction,
                rect.CenterCell,
                tech
            );

            FillWorkshopStorage(
                map,
                tech,
                storageCells
            );
        }

        /// <summary>
        /// Adds tiered raw materials, then 4 to 8 clothing items and 3 to 9 weapons as single
        /// items. Null clothing or weapon picks are dropped, so fewer items may spawn than were
        /// rolled.
        /// </summary>
        private static void FillWorkshopStorage(
            Map map,
            TechLevel tech,
            List<IntVec3> storageCells
        )
        {
            List<Tuple<ThingDef, int>> loot =
                new List<Tuple<ThingDef, int>>();

            // Low tech gets a few components and herbal medicine with cloth and leather.
            // Industrial and higher get industrial and spacer components, neutroamine, plasteel,
            // uranium and chemfuel, with larger ranges for the remaining levels.
            if (LES_GenUtility.IsLowTech(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("ComponentIndustrial"),
                    Rand.RangeInclusive(5, 20)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Neutroamine"),
                    Rand.RangeInclusive(20, 80)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("MedicineHerbal"),
                    Rand.RangeInclusive(20, 80)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Cloth"),
                    Rand.RangeInclusive(150, 400)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Leather_Plain"),
                    Rand.RangeInclusive(150, 400)
                ));
            }
            else if (LES_GenUtility.IsIndustrial(tech))
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("ComponentIndustrial"),
                    Rand.RangeInclusive(80, 200)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("ComponentSpacer"),
                    Rand.RangeInclusive(5, 25)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Neutroamine"),
                    Rand.RangeInclusive(80, 180)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Plasteel"),
                    Rand.RangeInclusive(200, 700)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Uranium"),
                    Rand.RangeInclusive(100, 400)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Chemfuel"),
                    Rand.RangeInclusive(100, 300)
                ));
            }
            else
            {
                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("ComponentIndustrial"),
                    Rand.RangeInclusive(100, 250)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("ComponentSpacer"),
                    Rand.RangeInclusive(20, 70)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Neutroamine"),
                    Rand.RangeInclusive(100, 250)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Plasteel"),
                    Rand.RangeInclusive(400, 1000)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Uranium"),
                    Rand.RangeInclusive(200, 700)
                ));

                loot.Add(Tuple.Create(
                    LES_BuildingUtility.GetThingDef("Chemfuel"),
                    Rand.RangeInclusive(150, 400)
                ));
            }

            int clothingCount =
                Rand.RangeInclusive(4, 8);

            for (int i = 0; i < clothingCount; i++)
            {
                ThingDef clothing =
                    LES_LootUtility.GetRandomClothingForTech(tech);

                if (clothing != null)
                {
                    loot.Add(Tuple.Create(
                        clothing,
                        1
                    ));
                }
            }

            int weaponCount =
                Rand.RangeInclusive(3, 9);

            for (int i = 0; i < weaponCount; i++)
            {
                ThingDef weapon =
                    LES_LootUtility.GetRandomWeaponForTech(tech);

                if (weapon != null)
                {
                    loot.Add(Tuple.Create(
                        weapon,
                        1
                    ));
                }
            }

            // Everything goes into the 40 S cells.
            LES_BuildingUtility.SpawnStacksInCells(
                loot,
                map,
                storageCells,
                true
            );
        }

        /// <summary>
        /// Temple with cemetery: a 16 by 8 rect split by a wall column at index 6. On the left is a
        /// walled shrine with a large sculpture and two braziers; on the right is an open graveyard
        /// of G cells whose roof is removed.
        /// </summary>
        private static void BuildTempleAndCemetery(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // The shrine occupies columns 0 to 6, with its door in the last row. Columns 7 to 15
            // hold four rows of four graves each, 16 G cells, with plain rows between them.
            string[] template =
            {
                "M M M M M M M V V V G G V G G V",
                "M V V V V V M V V V V V V V V V",
                "M V V GDS V V M V V V G G V G G V",
                "M V V V V V M V V V V V V V V V",
                "M V V V V V M V V V G G V G G V",
                "M V V V V V M V V V V V V V V V",
                "M B V V V B M V V V G G V G G V",
                "M M M P M M M V V V V V V V V V"
            };

            ThingDef stuff =
                NormalStuffForTech(tech);

            // Floor is limestone flagstone at every tech level.
            TerrainDef floor =
                LES_BuildingUtility.GetLimestoneFlagstone();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetStuffForFurniture(tech);
            // Only the first GDS call places the sculpture.
            bool stelePlaced = false;

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "GDS",
                        cell =>
                        {
                        if (!stelePlaced)
                        {
                            LES_BuildingUtility.PlaceThingWithFallbackRotations(
                                "SculptureLarge",
                                map,
                                faction,
                                cell,
                                furnitureStuff,
                                Rot4.South,
                                Rot4.East,
                                Rot4.North,
                                Rot4.West
                            );

                            stelePlaced = true;
                        }
                        }
                    },

                    {
                        "B",
                        cell =>
                        {
                            // Falls back to a torch lamp when no Brazier def exists. Both B cells
                            // sit at the ends of the shrine's last inner row.
                            ThingDef brazierDef =
                                LES_BuildingUtility.GetThingDef("Brazier")
                                ?? LES_BuildingUtility.GetThingDef("TorchLamp");

                            LES_BuildingUtility.SpawnBuilding(
                                brazierDef,
                                map,
                                faction,
                                cell,
                                furnitureStuff,
                                Rot4.South,
                                true
                            );
                        }
                    },

                    {
                        "G",
                        cell =>
                        {
                            // Graves are placed with null stuff and a fixed South rotation.
                            LES_BuildingUtility.PlaceThing(
                                "Grave",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                null,
                                Rot4.South
                            );
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                LES_BuildingUtility.GetStuffForDoor(tech),
                floor,
                marks,
                true
            );

            // graveyardRect starts at column 7, just past the divider, and spans the rest of the
            // width. For a rect from x 100 to 115, it unroofs x 107 to 115.
            CellRect graveyardRect =
                new CellRect(
                    rect.minX + 7,
                    rect.minZ,
                    rect.Width - 7,
                    rect.Height
                );

            LES_BuildingUtility.RemoveRoof(
                map,
                graveyardRect
            );
        }

        /// <summary>
        /// Market square: an open 11 by 7 plaza with no walls. Flagstone covers the whole rect,
        /// with eight stools on T, eight shelves on R and one light.
        /// </summary>
        private static void BuildMarketSquare(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            string[] template =
            {
                "V V T V T V T V T V V",
                "V V R V R V R V R V V",
                "V V V V V V V V V V V",
                "V V V V L V V V V V V",
                "V V V V V V V V V V V",
                "V V R V R V R V R V V",
                "V V T V T V T V T V V"
            };

            TerrainDef floor =
                LES_BuildingUtility.GetSandstoneFlagstone();

            // The whole rect is floored before BuildFromTemplate, and the same floor is passed to
            // it as well.
            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect,
                floor
            );

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetWoodStuff();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "T",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "Stool",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "R",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceThing(
                                "Shelf",
                                map,
                                faction,
                                cell.x,
                                cell.z,
                                furnitureStuff,
                                Rot4.South
                            );
                        }
                    },

                    {
                        "L",
                        cell =>
                        {
                            LES_BuildingUtility.PlaceLight(
                                map,
                                faction,
                                cell,
                                tech
                            );
                        }
                    }
                };

            // Wood is passed as both wall and door stuff. The last argument is false only here,
            // while every walled module passes true.
            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                LES_BuildingUtility.GetWoodStuff(),
                LES_BuildingUtility.GetWoodStuff(),
                floor,
                marks,
                false
            );
        }

        /// <summary>
        /// Artillery position: a concrete pad ringed by a gapped sandbag line, with three mortars
        /// on the center row. Each mortar gets a stack of high-explosive shells two cells north of
        /// it.
        /// </summary>
        private static void BuildArtilleryPosition(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            TerrainDef floor =
                LES_BuildingUtility.GetConcreteFloor();

            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect,
                floor
            );

            // Each edge cell gets a sandbag with 70% chance, so the ring has random gaps. A 17 by
            // 11 rect has 52 edge cells, about 36 of them bagged on average.
            foreach (IntVec3 cell in rect.EdgeCells)
            {
                if (Rand.Chance(0.7f))
                {
                    LES_BuildingUtility.PlaceSandbag(
                        map,
                        faction,
                        cell
                    );
                }
            }

            // Mortars sit at minX + 4, + 8 and + 12. In the 17-wide rect that leaves 4 columns to
            // the right edge, so all three stay inside.
            for (int i = 0; i < 3; i++)
            {
                int x =
                    rect.minX + 4 + (i * 4);

                int z =
                    rect.CenterCell.z;

                LES_BuildingUtility.PlaceThing(
                    "Turret_Mortar",
                    map,
                    faction,
                    x,
                    z,
                    null,
                    Rot4.South
                );

                // Shells go to z + 2 of each mortar. That is still inside the 11-high rect,
                // because the center row is minZ + 5.
                LES_BuildingUtility.SpawnStack(
                    "Shell_HighExplosive",
                    Rand.RangeInclusive(16, 32),
                    map,
                    new IntVec3(x, 0, z + 2)
                );
            }
        }

        /// <summary>
        /// Generator house: a 12 by 7 steel room. Each G cell spawns a fueled generator and each B
        /// cell a charged battery, each with a conduit under it, and then every cell of the rect
        /// gets a conduit.
        /// </summary>
        private static void BuildPowerStationBuilding(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // G appears six times and B seven times. Row 4 holds a run of six batteries.
            string[] template =
            {
                "M M M M M M P M M M M M",
                "M V G V G B V V G V G M",
                "M V V V V V V V V V V M",
                "M V V V V V V V V V V M",
                "M B B B B B B V G V G M",
                "M V V V V V V V V V V M",
                "M M M M M M M M M M M M"
            };

            ThingDef stuff =
                LES_BuildingUtility.GetSteelStuff();

            ThingDef furnitureStuff =
                LES_BuildingUtility.GetSteelStuff();

            TerrainDef floor =
                LES_BuildingUtility.GetPavedFloor();

            Dictionary<string, Action<IntVec3>> marks =
                new Dictionary<string, Action<IntVec3>>
                {
                    {
                        "G",
                        cell =>
                        {
                            // A missing generator def or a null result from MakeThingSafe skips
                            // this cell without placing anything.
                            ThingDef def =
                                LES_BuildingUtility.GetThingDef(
                                    "ChemfuelPoweredGenerator"
                                );

                            if (def == null)
                                return;

                            Thing generator =
                                LES_BuildingUtility.MakeThingSafe(
                                    def,
                                    LES_BuildingUtility.GetSteelStuff()
                                );

                            if (generator == null)
                                return;

                            // Spawning, faction, fuel and conduit share one try block. Any
                            // exception is swallowed, so one bad cell does not stop the rest of
                            // the template.
                            try
                            {
                                GenSpawn.Spawn(
                                    generator,
                                    cell,
                                    map,
                                    Rot4.South,
                                    WipeMode.Vanish,
                                    false,
                                    false
                                );

                                // Faction is set only when the def allows one.
                                if (generator.def.CanHaveFaction)
                                {
                                    generator.SetFaction(
                                        faction
                                    );
                                }

                                // Fuel is added after spawning, so the generator starts with a
                                // full tank.
                                TryFillRefuelable(generator);

                                // The forced conduit under the generator is part of the same try
                                // block, so it is skipped if the spawn throws.
                                LES_BuildingUtility.PlacePowerConduitForced(
                                    map,
                                    faction,
                                    cell
                                );
                            }
                            catch { }
                        }
                    },

                    {
                        "B",
                        cell =>
                        {
                            ThingDef def =
                                LES_BuildingUtility.GetThingDef("Battery");

                            if (def == null)
                                return;

                            Thing battery =
                                LES_BuildingUtility.MakeThingSafe(
                                    def,
                                    LES_BuildingUtility.GetSteelStuff()
                                );

                            if (battery == null)
                                return;

                            // Same pattern as the generator, except the battery is charged to full
                            // instead of fueled.
                            try
                            {
                                GenSpawn.Spawn(
                                    battery,
                                    cell,
                                    map,
                                    Rot4.South,
                                    WipeMode.Vanish,
                                    false,
                                    false
                                );

                                if (battery.def.CanHaveFaction)
                                {
                                    battery.SetFaction(
                                        faction
                                    );
                                }

                                TryFillBattery(battery);

                                LES_BuildingUtility.PlacePowerConduitForced(
                                    map,
                                    faction,
                                    cell
                                );
                            }
                            catch { }
                        }
                    }
                };

            LES_BuildingUtility.BuildFromTemplate(
                map,
                faction,
                rect,
                template,
                tech,
                stuff,
                furnitureStuff,
                floor,
                marks,
                true
            );

            // A forced conduit is laid on every in-bounds cell of the rect, so the generator and
            // battery cells sit inside one solid block of conduit cells.
            FillConduitsInRect(
                map,
                faction,
                rect
            );
        }

        /// <summary>
        /// Sets a battery to full charge if the thing has a CompPowerBattery. Null things and
        /// things without that comp are left alone, and exceptions are ignored.
        /// </summary>
        private static void TryFillBattery(Thing thing)
        {
            if (thing == null)
                return;

            try
            {
                var battery =
                    thing.TryGetComp<CompPowerBattery>();

                if (battery != null)
                {
                    battery.SetStoredEnergyPct(1f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the comp's full fuel capacity to a thing with CompRefuelable. Null things and
        /// things without that comp are skipped, and exceptions are ignored.
        /// </summary>
        private static void TryFillRefuelable(Thing thing)
        {
            if (thing == null)
                return;

            try
            {
                var refuelable =
                    thing.TryGetComp<CompRefuelable>();

                if (refuelable != null)
                {
                    refuelable.Refuel(
                        refuelable.Props.fuelCapacity
                    );
                }
            }
            catch { }
        }

        /// <summary>
        /// Vehicle garage: a 15 by 8 concrete lot with two marked parking bays. One or two vehicles
        /// are parked on the bays' A cells.
        /// </summary>
        private static void BuildVehicleGarage(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // R cells outline two 5 by 6 bays and take the mark terrain. B and A cells inside get
            // plain concrete, and A marks each bay's parking cell.
            string[] template =
            {
                "V V V V V V V V V V V V V V V",
                "V R R R R R V R R R R R V V V",
                "V R B B B R V R B B B R V V V",
                "V R B B B R V R B B B R V V V",
                "V R B A B R V R B A B R V V V",
                "V R B B B R V R B B B R V V V",
                "V R R R R R V R R R R R V V V",
                "V V V V V V V V V V V V V V V"
            };

            TerrainDef baseFloor =
                LES_BuildingUtility.GetConcreteFloor();

            TerrainDef parkingMarkFloor =
                GetParkingMarkTerrain();

            // The whole rect is concreted first, then marked cells are re-terrained.
            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect,
                baseFloor
            );

            List<IntVec3> parkingCells =
                new List<IntVec3>();
            
            // The template is read directly here rather than through BuildFromTemplate, so only
            // terrain changes and no walls or doors are built.
            for (int zIndex = 0; zIndex < template.Length; zIndex++)
            {
                string[] symbols =
                    template[zIndex].Split(' ');

                for (int xIndex = 0; xIndex < symbols.Length; xIndex++)
                {
                    string symbol =
                        symbols[xIndex];

                    // Row zIndex maps to z = maxZ - zIndex, so the first string is the top row.
                    // With maxZ 50, the last of the eight rows lands on z 43.
                    IntVec3 cellPos =
                        new IntVec3(
                            rect.minX + xIndex,
                            0,
                            rect.maxZ - zIndex
                        );

                    // Off-map cells are skipped one by one, so a lot partly outside the map still
                    // marks its visible part.
                    if (!cellPos.InBounds(map))
                        continue;

                    if (symbol == "R")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            parkingMarkFloor
                        );
                    }
                    else if (symbol == "B")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            baseFloor
                        );
                    }
                    else if (symbol == "A")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            baseFloor
                        );

                        parkingCells.Add(cellPos);
                    }
                }
            }

            List<ThingDef> vehicleDefs =
                LES_LootUtility.GetVehicleLikeDefs(false);

            parkingCells.Shuffle();

            // Spawns one or two vehicles, never more than the parking cells found. The layout has
            // two A cells, so both can be filled.
            int vehiclesToSpawn =
                Math.Min(
                    parkingCells.Count,
                    Rand.RangeInclusive(1, 2)
                );

            for (int i = 0; i < vehiclesToSpawn; i++)
            {
                ThingDef vehicleDef =
                    vehicleDefs.RandomElementWithFallback();

                if (vehicleDef == null)
                    continue;

                // Each vehicle goes to its own shuffled parking cell. A null def leaves that cell
                // empty.
                LES_BuildingUtility.TrySpawnVehicleLike(
                    vehicleDef,
                    map,
                    faction,
                    parkingCells[i],
                    3
                );
            }
        }

        /// <summary>
        /// Parking-mark terrain with fallbacks: sterile tile, then paved tile, then concrete.
        /// </summary>
        private static TerrainDef GetParkingMarkTerrain()
        {
            return
                LES_BuildingUtility.GetTerrainDef("TileSterile")
                ?? LES_BuildingUtility.GetTerrainDef("PavedTile")
                ?? LES_BuildingUtility.GetConcreteFloor();
        }

        /// <summary>
        /// Landing pad: an 11 by 11 concrete square whose C border and H stripes get the mark
        /// terrain, with one random air vehicle at the center.
        /// </summary>
        private static void BuildLandingPad(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            // C forms a 9 by 9 ring one cell in from the edge. H forms two vertical stripes at
            // columns 4 and 6 joined by a bar in row 5.
            string[] template =
            {
                "V V V V V V V V V V V",
                "V C C C C C C C C C V",
                "V C V V H V H V V C V",
                "V C V V H V H V V C V",
                "V C V V H V H V V C V",
                "V C H H H H H H H C V",
                "V C V V H V H V V C V",
                "V C V V H V H V V C V",
                "V C V V H V H V V C V",
                "V C C C C C C C C C V",
                "V V V V V V V V V V V"
            };

            TerrainDef baseFloor =
                LES_BuildingUtility.GetConcreteFloor();

            TerrainDef parkingMarkFloor =
                GetParkingMarkTerrain();

            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect,
                baseFloor
            );

            for (int zIndex = 0; zIndex < template.Length; zIndex++)
            {
                string[] symbols =
                    template[zIndex].Split(' ');

                for (int xIndex = 0; xIndex < symbols.Length; xIndex++)
                {
                    string symbol =
                        symbols[xIndex];

                    IntVec3 cellPos =
                        new IntVec3(
                            rect.minX + xIndex,
                            0,
                            rect.maxZ - zIndex
                        );

                    if (!cellPos.InBounds(map))
                        continue;

                    // C and H both get the same mark terrain, and V cells keep the concrete.
                    if (symbol == "C" || symbol == "H")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            parkingMarkFloor
                        );
                    }
                }
            }

            // Nothing is spawned when GetRandomAirVehicle returns null.
            ThingDef airVehicle =
                LES_LootUtility.GetRandomAirVehicle();

            if (airVehicle != null)
            {
                LES_BuildingUtility.TrySpawnVehicleLike(
                    airVehicle,
                    map,
                    faction,
                    rect.CenterCell,
                    4
                );
            }
        }

        /// <summary>
        /// Field search with up to 220 random centers within 60 cells. Low tech draws 20 to 30 by
        /// 16 to 24 and others 12 to 16 by 10 to 14. The first rect that CanUseRectForBuilding
        /// accepts is soiled, planted and claimed; when all tries fail, nothing is placed.
        /// </summary>
        private static void TryPlaceField(
            Map map,
            Faction faction,
            IntVec3 center,
            TechLevel tech,
            bool lowTech
        )
        {
            for (int attempt = 0; attempt < 220; attempt++)
            {
                IntVec3 fieldCenter =
                    center + new IntVec3(
                        Rand.RangeInclusive(-60, 60),
                        0,
                        Rand.RangeInclusive(-60, 60)
                    );

                CellRect rect =
                    LES_GenUtility.MakeRectCentered(
                        fieldCenter,
                        lowTech
                            ? Rand.RangeInclusive(20, 30)
                            : Rand.RangeInclusive(12, 16),
                        lowTech
                            ? Rand.RangeInclusive(16, 24)
                            : Rand.RangeInclusive(10, 14)
                    );

                if (!LES_BuildingUtility.CanUseRectForBuilding(
                    map,
                    rect,
                    usedRects,
                    1
                ))
                {
                    continue;
                }

                // One crop is chosen for the whole field.
                string plant =
                    Rand.Element(
                        "Plant_Rice",
                        "Plant_Potato",
                        "Plant_Corn"
                    );

                // Soil is preferred, and dirt is used when no soil def exists.
                TerrainDef fieldFloor =
                    LES_BuildingUtility.GetTerrainDef("Soil")
                    ?? LES_BuildingUtility.GetTerrainDef("Dirt");

                foreach (IntVec3 cell in rect.Cells)
                {
                    LES_BuildingUtility.PrepareTerrainForBase(
                        cell,
                        map,
                        fieldFloor
                    );

                    // Each cell is planted with 0.78 chance, so a 20 by 16 field of 320 cells gets
                    // about 250 plants.
                    if (Rand.Chance(0.78f))
                    {
                        LES_BuildingUtility.PlacePlant(
                            plant,
                            map,
                            cell
                        );
                    }
                }

                // Claiming the field keeps later placements clear of it, and break ends the search
                // after one field.
                usedRects.Add(rect);

                break;
            }
        }

        /// <summary>
        /// Field search run after the perimeter: up to 300 random centers within 65 cells, checked
        /// by CanUseRectForLateField. The first accepted rect is soiled and planted with one of
        /// three crops; when all 300 are refused, nothing is placed.
        /// </summary>
        private static void TryPlaceFieldLate(
            Map map,
            Faction faction,
            IntVec3 center,
            TechLevel tech,
            bool lowTech
        )
        {
            for (int attempt = 0; attempt < 300; attempt++)
            {
                IntVec3 fieldCenter =
                    center + new IntVec3(
                        Rand.RangeInclusive(-65, 65),
                        0,
                        Rand.RangeInclusive(-65, 65)
                    );

                // Low tech draws 16 to 24 by 12 to 18, and others 10 to 14 by 8 to 12, smaller
                // than in TryPlaceField.
                CellRect rect =
                    LES_GenUtility.MakeRectCentered(
                        fieldCenter,
                        lowTech
                            ? Rand.RangeInclusive(16, 24)
                            : Rand.RangeInclusive(10, 14),
                        lowTech
                            ? Rand.RangeInclusive(12, 18)
                            : Rand.RangeInclusive(8, 12)
                    );

                if (!CanUseRectForLateField(map, rect))
                    continue;

                string plant =
                    Rand.Element(
                        "Plant_Rice",
                        "Plant_Potato",
                        "Plant_Corn"
                    );

                TerrainDef fieldFloor =
                    LES_BuildingUtility.GetTerrainDef("Soil")
                    ?? LES_BuildingUtility.GetTerrainDef("Dirt");

                foreach (IntVec3 cell in rect.Cells)
                {
                    if (!cell.InBounds(map))
                        continue;

                    // Terrain is set directly here, where TryPlaceField goes through
                    // PrepareTerrainForBase.
                    LES_BuildingUtility.SetTerrain(
                        map,
                        cell,
                        fieldFloor
                    );

                    if (Rand.Chance(0.78f))
                    {
                        LES_BuildingUtility.PlacePlant(
                            plant,
                            map,
                            cell
                        );
                    }
                }

                // Adding the field to usedRects makes later fields keep the 2-cell gap from it as
                // well.
                usedRects.Add(rect);

                break;
            }
        }

        /// <summary>
        /// Accepts a field rect only if it lies inside the map, keeps 2 cells from every used rect,
        /// and every cell is unfogged, free of pawns, edifices, buildings and defense-like things,
        /// and on passable terrain.
        /// </summary>
        private static bool CanUseRectForLateField(
        Map map,
        CellRect rect
        )
        {
            if (map == null)
                return false;

            if (!rect.InBounds(map))
                return false;

            foreach (CellRect used in usedRects)
            {
                // ExpandedBy(2) keeps two clear cells between a field and any module or earlier
                // field. A module ending at x 50 blocks any field starting at x 52 or less whose
                // rows overlap it.
                if (used.ExpandedBy(2).Overlaps(rect))
                    return false;
            }

            foreach (IntVec3 cell in rect.Cells)
            {
                if (!cell.InBounds(map))
                    return false;

                // Fogged cells are refused, as are cells holding any pawn.
                if (cell.Fogged(map))
                    return false;
                
                if (cell.GetFirstPawn(map) != null)
                    return false;

                if (cell.GetEdifice(map) != null)
                    return false;

                foreach (Thing thing in cell.GetThingList(map))
                {
                    if (thing == null || thing.def == null)
                        continue;

                    // Any thing of building category blocks the field, not only edifices.
                    if (thing.def.category == ThingCategory.Building)
                        return false;

                    // Lowercased substring matching on def names catches traps, mines, IEDs,
                    // sandbags, barricades and conduits, including those the building check above
                    // did not already refuse.
                    string defName =
                        thing.def.defName.ToLower();

                    if (
                        defName.Contains("trap")
                        || defName.Contains("mine")
                        || defName.Contains("ied")
                        || defName.Contains("sandbag")
                        || defName.Contains("barricade")
                        || defName.Contains("conduit")
                    )
                    {
                        return false;
                    }
                }

                TerrainDef terrain =
                    cell.GetTerrain(map);

                if (terrain == null)
                    return false;

                if (terrain.passability == Traversability.Impassable)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Animal pen: a soil rect fenced on every edge, with four gates at the edge midpoints. A
        /// wooden feed room holding hay sits near the maxZ edge on the minX side, and two or three
        /// herds are added.
        /// </summary>
        private static void BuildLargeAnimalPen(
            Map map,
            Faction faction,
            CellRect rect,
            TechLevel tech
        )
        {
            bool lowTech =
                LES_GenUtility.IsLowTech(tech);

            TerrainDef penFloor =
                LES_BuildingUtility.GetTerrainDef("Soil")
                ?? LES_BuildingUtility.GetTerrainDef("Dirt");

            LES_BuildingUtility.SetTerrainInRect(
                map,
                rect,
                penFloor
            );

            foreach (IntVec3 cell in rect.EdgeCells)
            {
            // A cell is a gate when it is the center column on the minZ or maxZ edge, or the
            // center row on the minX or maxX edge; && binds tighter than ||. For a 32 by 24 rect
            // at (0,0), CenterCell is (16,12), and gates are (16,0), (16,23), (0,12) and (31,12).
            bool gate =
                    cell.x == rect.CenterCell.x
                    && (cell.z == rect.minZ || cell.z == rect.maxZ)

                    || cell.z == rect.CenterCell.z
                    && (cell.x == rect.minX || cell.x == rect.maxX);

            if (gate)
            {
                LES_BuildingUtility.PlaceFenceGate(
                    map,
                    faction,
                    cell,
                    tech
                );
            }
            else
            {
                    LES_BuildingUtility.PlaceFence(
                        map,
                        faction,
                        cell,
                        tech
                    );
                }
            }

            // The feed room is 12 by 5, starting one column in from minX and spanning z from maxZ
            // - 6 to maxZ - 2, so it stays off the fence line.
            CellRect feedRoom =
                new CellRect(
                    rect.minX + 1,
                    rect.maxZ - 6,
                    12,
                    5
                );

            LES_BuildingUtility.BuildRoomShell(
                map,
                faction,
                feedRoom,
                tech,
                LES_BuildingUtility.GetWoodStuff()
            );

            int hayCellIndex =
                0;

            // 20000 to 30000 hay goes into the feed room. hayCellIndex starts at 0 and is passed by
            // reference.
            LES_BuildingUtility.SpawnStackInsideRect(
                "Hay",
                Rand.RangeInclusive(20000, 30000),
                map,
                feedRoom,
                ref hayCellIndex
            );

            // Herds are spread over interior cells of the pen below the feed room: the rect given
            // ends at maxZ - 6, the room's lowest row, and its interior stops at maxZ - 8.
            SpawnTribalHerds(
                map,
                faction,
                new CellRect(rect.minX, rect.minZ, rect.Width, rect.Height - 6)
            );
        }

        /// <summary>
        /// Spawns two or three different herds for the faction. Options whose pawn kind exists are
        /// shuffled, the first herdCount are taken, and each herd's size is drawn from its own
        /// range.
        /// </summary>
        private static void SpawnTribalHerds(
            Map map,
            Faction faction,
            CellRect penRect
        )
        {
            List<HerdOption> options =
                new List<HerdOption>
                {
                    new HerdOption(
                        "Cow",
                        8,
                        12
                    ),
                    new HerdOption(
                        "Horse",
                        8,
                        12
                    ),
                    new HerdOption(
                        "Pig",
                        12,
                        18
                    ),
                    new HerdOption(
                        "Chicken",
                        20,
                        30
                    ),
                    new HerdOption(
                        "Sheep",
                        14,
                        22
                    ),
                    new HerdOption(
                        "Alpaca",
                        12,
                        18
                    ),
                    new HerdOption(
                        "Dromedary",
                        8,
                        12
                    ),
                    new HerdOption(
                        "Goat",
                        14,
                        22
                    )
                };

            // Options whose PawnKindDef is missing are dropped. If none remain, no animals spawn
            // at all.
            options =
                options
                    .Where(
                        o =>
                            DefDatabase<PawnKindDef>.GetNamedSilentFail(
                                o.pawnKindDefName
                            ) != null
                    )
                    .ToList();

            if (options.Count == 0)
                return;

            // Shuffling before taking the first herdCount entries gives each run a random set of
            // species without repeats.
            options.Shuffle();

            int herdCount =
                Rand.RangeInclusive(2, 3);

            // Capping at the option count keeps the index in range when fewer kinds than herdCount
            // exist. For example, two surviving kinds and a roll of 3 give two herds.
            herdCount =
                Math.Min(herdCount, options.Count);

            for (int i = 0; i < herdCount; i++)
            {
                HerdOption option =
                    options[i];

                PawnKindDef kind =
                    DefDatabase<PawnKindDef>.GetNamedSilentFail(
                        option.pawnKindDefName
                    );

                if (kind == null)
                    continue;

                // Head count per herd, e.g. 20 to 30 chickens or 8 to 12 cows.
                int count =
                    Rand.RangeInclusive(
                        option.minCount,
                        option.maxCount
                    );

                for (int j = 0; j < count; j++)
                {
                    PawnGenerationRequest request =
                        new PawnGenerationRequest(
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
                            null
                        );

                    // Each animal is generated for the faction with the map's tile before it is
                    // placed.
                    Pawn animal =
                        PawnGenerator.GeneratePawn(request);

                    // WipeMode.Vanish removes whatever occupies the chosen interior cell.
                    GenSpawn.Spawn(
                        animal,
                        LES_GenUtility.RandomInteriorCell(penRect),
                        map,
                        WipeMode.Vanish
                    );
                }
            }
        }

        /// <summary>
        /// Chooses wooden walls with 67% chance, otherwise a three-ring granite castle.
        /// </summary>
        private static void BuildLowTechPerimeter(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            bool wooden =
                Rand.Chance(0.67f);

            if (wooden)
            {
                BuildWoodenPerimeter(
                    map,
                    faction,
                    perimeter,
                    tech
                );
            }
            else
            {
                BuildCastlePerimeter(
                    map,
                    faction,
                    perimeter,
                    tech
                );
            }
        }

        /// <summary>
        /// Wooden stockade: one ring of wooden walls on the perimeter edge with a 5-cell gap
        /// centered on the maxZ side, a gatehouse over that gap, and 10 to 22 spike traps outside.
        /// </summary>
        private static void BuildWoodenPerimeter(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            ThingDef wall =
                LES_BuildingUtility.GetThingDef("Wall");

            ThingDef wood =
                LES_BuildingUtility.GetWoodStuff();

            foreach (IntVec3 cell in perimeter.EdgeCells)
            {
                // The gap covers x from center - 2 to center + 2 on the maxZ edge.
                // BuildWoodGateOpening then walls the outer two cells on each side, leaving a
                // 3-cell lane.
                bool northGate =
                    cell.z == perimeter.maxZ
                    && Math.Abs(cell.x - perimeter.CenterCell.x) <= 2;

                if (northGate)
                    continue;

                ForceWall(
                    map,
                    faction,
                    cell,
                    wall,
                    wood,
                    tech
                );
            }

            // The gatehouse is stamped after the ring, so its walls and floor fill the gap the
            // ring left.
            BuildWoodGateOpening(
                map,
                faction,
                perimeter,
                tech
            );

            // False selects the wooden trap counts and distances.
            PlaceLowTechTraps(
                map,
                faction,
                perimeter,
                tech,
                false
            );
        }

        /// <summary>
        /// Gatehouse stamped over the wall gap: 9 by 8 cells starting at center - 4, with rows from
        /// maxZ - 6 up to maxZ + 1. Flagstone goes under every non-V cell, with a 3-wide C lane
        /// through the middle.
        /// </summary>
        private static void BuildWoodGateOpening(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            // With row 0 at the top, row 1 lands on the wall line. Its M tokens at columns 1, 2, 6
            // and 7 put walls at center ± 2 and ± 3, narrowing the 5-cell gap to the C lane from
            // center - 1 to center + 1.
            string[] template =
            {
                "V V V C C C V V V",
                "V M M C C C M M V",
                "V M V C C C V M V",
                "M M V C C C V M M",
                "M M V C C C V M M",
                "V M V C C C V M V",
                "V M M C C C M M V",
                "V V V C C C V V V"
            };

            // minX = center - 4 centers the 9-wide template on the perimeter, and minZ = maxZ - 6
            // makes its 8 rows end one row outside the wall.
            int minX =
                perimeter.CenterCell.x - 4;

            int minZ =
                perimeter.maxZ - 6;

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                false,
                false,
                LES_BuildingUtility.GetWoodStuff(),
                LES_BuildingUtility.GetWoodStuff(),
                LES_BuildingUtility.GetLimestoneFlagstone(),
                tech
            );
        }

        /// <summary>
        /// A solid 3 by 3 wooden block in a 6 by 6 template, placed with optional mirroring. The V
        /// cells around it are left untouched.
        /// </summary>
        private static void BuildWoodFullCorner(
            Map map,
            Faction faction,
            int minX,
            int minZ,
            bool mirrorX,
            bool mirrorZ
        )
        {
            string[] template =
            {
                "V V V V V V",
                "V M M M V V",
                "V M M M V V",
                "V M M M V V",
                "V V V V V V",
                "V V V V V V"
            };

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                mirrorX,
                mirrorZ,
                LES_BuildingUtility.GetWoodStuff(),
                LES_BuildingUtility.GetWoodStuff(),
                LES_BuildingUtility.GetWoodFloor(),
                TechLevel.Neolithic
            );
        }

        /// <summary>
        /// Castle: three concentric granite wall rings, each with its own 5-cell gap on its maxZ
        /// side, then a gatehouse and 32 to 55 spike traps farther out.
        /// </summary>
        private static void BuildCastlePerimeter(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            ThingDef wall =
                LES_BuildingUtility.GetThingDef("Wall");

            ThingDef granite =
                LES_BuildingUtility.GetGraniteStuff();

            // ContractedBy(inset) for 0, 1 and 2 gives three adjacent rings, a wall 3 cells thick.
            // Each ring computes its gap from its own center.
            for (int inset = 0; inset < 3; inset++)
            {
                CellRect ring =
                    perimeter.ContractedBy(inset);

                foreach (IntVec3 cell in ring.EdgeCells)
                {
                    bool gate =
                        cell.z == ring.maxZ
                        && Math.Abs(cell.x - ring.CenterCell.x) <= 2;

                    if (gate)
                        continue;

                    ForceWall(
                        map,
                        faction,
                        cell,
                        wall,
                        granite,
                        tech
                    );
                }
            }

            // The gatehouse goes over the three gaps after all rings exist.
            BuildCastleGate(
                map,
                faction,
                perimeter,
                tech
            );

            PlaceLowTechTraps(
                map,
                faction,
                perimeter,
                tech,
                true
            );
        }
        /// <summary>
        /// Castle gatehouse: a 20 by 10 granite template starting at center - 10 and covering rows
        /// maxZ - 8 to maxZ + 1. It has paired doors on the C lane and steel barricades beside it.
        /// </summary>
        private static void BuildCastleGate(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            string[] template =
            {
                "V V V V V V V V V V C C V V V V V V V V",
                "V V V V V M M M M M P P M M M M M V V V",
                "V V V V V M V V M V C C V M V V M V V V",
                "M M M M M M V V B V C C V B V V M M M M",
                "M M M M M M V V M V C C V M V V M M M M",
                "M M M M M M V V B V C C V B V V M M M M",
                "V V V V V M M M M M P P M M M M M V V V",
                "V V V V V V V V V V C C V V V V V V V V",
                "V V V V V V V V V V C C V V V V V V V V",
                "V V V V V V V V V V C C V V V V V V V V"
            };

            // With row 0 at maxZ + 1, the first door row lands on the outer wall line at x center
            // and center + 1. The second door row lands on maxZ - 5, inside the three rings.
            int minX =
                perimeter.CenterCell.x - 10;

            int minZ =
                perimeter.maxZ - 8;

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                false,
                false,
                LES_BuildingUtility.GetGraniteStuff(),
                LES_BuildingUtility.GetGraniteStuff(),
                LES_BuildingUtility.GetGraniteFloor(),
                tech
            );
        }

        /// <summary>
        /// Scatters spike traps in a band outside the perimeter. A candidate is dropped rather than
        /// retried if it is off-map, holds an edifice, is not standable, or lies in the gate
        /// approach, so fewer traps than rolled may appear.
        /// </summary>
        private static void PlaceLowTechTraps(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech,
            bool castle
        )
        {
            ThingDef spike =
                LES_BuildingUtility.GetThingDef("TrapSpike");

            // Without a TrapSpike def no traps are placed, and the wood lookup is skipped.
            if (spike == null)
                return;

            ThingDef wood =
                LES_BuildingUtility.GetWoodStuff();

            // Castles roll 32 to 55 traps 5 to 13 cells out; wooden walls roll 10 to 22 traps 3 to
            // 8 cells out.
            int count =
                castle
                    ? Rand.RangeInclusive(32, 55)
                    : Rand.RangeInclusive(10, 22);

            for (int i = 0; i < count; i++)
            {
                IntVec3 cell =
                    RandomCellOutsidePerimeter(
                        map,
                        perimeter,
                        castle ? 5 : 3,
                        castle ? 13 : 8
                    );

                if (!cell.InBounds(map))
                    continue;

                if (cell.GetEdifice(map) != null)
                    continue;

                if (!cell.Standable(map))
                    continue;

                // Cells within 2 columns of the center and above maxZ - 12 stay clear for the
                // gate. Since candidates lie outside the perimeter, for perimeters over 12 rows
                // tall this affects only the band beyond the maxZ edge.
                bool gateProtected =
                    Math.Abs(cell.x - perimeter.CenterCell.x) <= 2
                    && cell.z > perimeter.maxZ - 12;

                if (gateProtected)
                    continue;
                
                LES_BuildingUtility.SpawnBuilding(
                    spike,
                    map,
                    faction,
                    cell,
                    wood,
                    Rot4.South,
                    true
                );
            }
        }

        /// <summary>
        /// Builds the steel super fortress with 20% chance, otherwise the sandbag fort.
        /// </summary>
        private static void BuildAdvancedPerimeter(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            bool superFortress =
                Rand.Chance(0.2f);

            if (superFortress)
            {
                BuildSuperFortress(
                    map,
                    faction,
                    perimeter,
                    tech
                );
            }
            else
            {
                BuildSandbagFort(
                    map,
                    faction,
                    perimeter,
                    tech
                );
            }
        }

        /// <summary>
        /// Sandbag fort: sandbags on every perimeter edge except a 7-cell gap on the minZ side, a
        /// gate lane with two turret pockets, four turret corners, 5 to 12 IEDs, the conduit grid
        /// and vehicle defenders.
        /// </summary>
        private static void BuildSandbagFort(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            foreach (IntVec3 cell in perimeter.EdgeCells)
            {
                // |dx| <= 3 leaves x from center - 3 to center + 3 open on the minZ edge, 7 cells.
                bool southGate =
                    cell.z == perimeter.minZ
                    && Math.Abs(cell.x - perimeter.CenterCell.x)
                        <= 3;

                if (southGate)
                    continue;

                LES_BuildingUtility.PlaceSandbag(
                    map,
                    faction,
                    cell
                );
            }

            BuildSandbagGate(
                map,
                faction,
                perimeter,
                tech
            );

            // Four 5 by 5 corner nests. Those on the max sides start at maxX - 4 or maxZ - 4, so
            // they end on the edge as the min-side ones start on it, and are mirrored on that axis.
            BuildSandbagCorner(
                map,
                faction,
                perimeter.minX,
                perimeter.minZ,
                false,
                false
            );

            BuildSandbagCorner(
                map,
                faction,
                perimeter.maxX - 4,
                perimeter.minZ,
                true,
                false
            );

            BuildSandbagCorner(
                map,
                faction,
                perimeter.minX,
                perimeter.maxZ - 4,
                false,
                true
            );

            BuildSandbagCorner(
                map,
                faction,
                perimeter.maxX - 4,
                perimeter.maxZ - 4,
                true,
                true
            );
            // IEDs, grid and vehicles come after the gate and corners, because the grid needs the
            // turret cells those templates recorded.
            PlaceIEDs(
                map,
                faction,
                perimeter,
                false
            );

            BuildDefensePowerGrid(
                map,
                faction,
                perimeter
            );

            SpawnModernVehicleDefenders(
                map,
                faction,
                perimeter,
                false
            );
        }

        /// <summary>
        /// Paves a 3-wide lane through the minZ gap, from 5 rows outside to 8 rows inside, and
        /// places a turret pocket on each side of it.
        /// </summary>
        private static void BuildSandbagGate(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            int centerX =
                perimeter.CenterCell.x;

            int southZ =
                perimeter.minZ;

            TerrainDef gatePath =
                LES_BuildingUtility.GetPathTerrainForTech(
                    tech
                );

            // z runs from -5 to 8 (14 rows) and x from -1 to 1 around the center column.
            for (int z = -5; z <= 8; z++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    LES_BuildingUtility.SetTerrain(
                        map,
                        new IntVec3(
                            centerX + x,
                            0,
                            southZ + z
                        ),
                        gatePath
                    );
                }
            }

            // Pockets span x from center - 8 to center - 4 and from center + 4 to center + 8, rows
            // minZ + 1 to minZ + 4, just inside the sandbag line. The right one is mirrored.
            BuildSandbagGatePocket(
                map,
                faction,
                centerX - 8,
                southZ + 1,
                false
            );

            BuildSandbagGatePocket(
                map,
                faction,
                centerX + 4,
                southZ + 1,
                true
            );
        }

        /// <summary>
        /// Turret pocket: a 5 by 4 sandbag nest with one mini turret and a shelf, conduits on every
        /// cell and a stack of 20 to 40 shells.
        /// </summary>
        private static void BuildSandbagGatePocket(
            Map map,
            Faction faction,
            int minX,
            int minZ,
            bool mirror
        )
        {
            string[] template =
            {
                "S S S S S",
                "S R V T S",
                "S V V S S",
                "S S S S V"
            };

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                mirror,
                false,
                null,
                null,
                LES_BuildingUtility.GetConcreteFloor(),
                TechLevel.Industrial
            );

            // Conduits cover the whole 5 by 4 footprint after the template, so the turret cell is
            // included.
            FillConduitsInRect(
                map,
                faction,
                new CellRect(
                    minX,
                    minZ,
                    5,
                    4
                )
            );

            // minZ + 1 is the template's third row, and column 1 is a V cell inside the nest; the
            // mirrored pocket reads column 1 at minX + 3.
            IntVec3 ammoCell =
                new IntVec3(
                    mirror ? minX + 3 : minX + 1,
                    0,
                    minZ + 1
                );

            LES_BuildingUtility.SpawnStack(
                "Shell_HighExplosive",
                Rand.RangeInclusive(20, 40),
                map,
                ammoCell
            );
        }

        /// <summary>
        /// Corner nest: a 5 by 5 sandbag box with three mini turrets and a central shelf, conduits
        /// on every cell and 40 to 80 shells.
        /// </summary>
        private static void BuildSandbagCorner(
            Map map,
            Faction faction,
            int minX,
            int minZ,
            bool mirrorX,
            bool mirrorZ
        )
        {
            string[] template =
            {
                "S S S S S",
                "S T V T S",
                "S V R V S",
                "S T V V S",
                "S S V V S"
            };

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                mirrorX,
                mirrorZ,
                null,
                null,
                LES_BuildingUtility.GetConcreteFloor(),
                TechLevel.Industrial
            );

            FillConduitsInRect(
                map,
                faction,
                new CellRect(
                    minX,
                    minZ,
                    5,
                    5
                )
            );

            // minX + 2, minZ + 2 is the template's center cell, the R shelf, and it stays there
            // under any mirroring.
            IntVec3 ammoCell =
                new IntVec3(
                    minX + 2,
                    0,
                    minZ + 2
                );

            LES_BuildingUtility.SpawnStack(
                "Shell_HighExplosive",
                Rand.RangeInclusive(40, 80),
                map,
                ammoCell
            );
        }

        /// <summary>
        /// Super fortress: three steel wall rings with gaps on the maxZ side, a large gatehouse
        /// with two autocannons, four mirrored turret corners, outer turret posts every 30 cells,
        /// 35 to 70 IEDs, the conduit grid and vehicle defenders.
        /// </summary>
        private static void BuildSuperFortress(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            ThingDef wall =
                LES_BuildingUtility.GetThingDef("Wall");

            ThingDef steel =
                LES_BuildingUtility.GetSteelStuff();

            // Same three-ring layout as the castle, in steel.
            for (int inset = 0; inset < 3; inset++)
            {
                CellRect ring =
                    perimeter.ContractedBy(inset);

                foreach (IntVec3 cell in ring.EdgeCells)
                {
                    bool gate =
                        cell.z == ring.maxZ
                        && Math.Abs(cell.x - ring.CenterCell.x) <= 2;

                    if (gate)
                        continue;

                    ForceWall(
                        map,
                        faction,
                        cell,
                        wall,
                        steel,
                        tech
                    );
                }
            }

            BuildSuperGate(
                map,
                faction,
                perimeter,
                tech
            );

            // Each corner is 16 by 14 and reaches past the perimeter. The maxX ones start at maxX
            // - 9 and span to maxX + 6; the minX ones start at minX - 6 with mirrored columns, and
            // z works the same way.
            BuildSuperCorner(
                map,
                faction,
                perimeter.maxX - 9,
                perimeter.maxZ - 7,
                false,
                false,
                perimeter.maxX - 5,
                perimeter.maxZ - 3
            );

            BuildSuperCorner(
                map,
                faction,
                perimeter.minX - 6,
                perimeter.maxZ - 7,
                true,
                false,
                perimeter.minX + 1,
                perimeter.maxZ - 3
            );

            BuildSuperCorner(
                map,
                faction,
                perimeter.maxX - 9,
                perimeter.minZ - 6,
                false,
                true,
                perimeter.maxX - 5,
                perimeter.minZ + 1
            );

            BuildSuperCorner(
                map,
                faction,
                perimeter.minX - 6,
                perimeter.minZ - 6,
                true,
                true,
                perimeter.minX + 1,
                perimeter.minZ + 1
            );

            // Outer posts record their turrets too, so they must come before
            // BuildDefensePowerGrid.
            BuildIntermediateTurretPosts(
                map,
                faction,
                perimeter,
                tech
            );
            PlaceIEDs(
                map,
                faction,
                perimeter,
                true
            );

            BuildDefensePowerGrid(
                map,
                faction,
                perimeter
            );

            SpawnModernVehicleDefenders(
                map,
                faction,
                perimeter,
                true
            );
        }

        /// <summary>
        /// Super gatehouse: a 31 by 19 steel template centered on the perimeter, from maxZ - 13 up
        /// to maxZ + 5, with sandbag nests, mini turrets and a 2-wide C lane. Two autocannons are
        /// then placed in front of it.
        /// </summary>
        private static void BuildSuperGate(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            // minX = center - 15 centers the 31-wide template, and minZ = maxZ - 13 makes its 19
            // rows end five rows outside the wall.
            int minX =
                perimeter.CenterCell.x - 15;

            int minZ =
                perimeter.maxZ - 13;

            string[] template =
            {
                "V V V V V V V V V V V V V V C C V V V V V V V V V V V V V V V",
                "V V V V V V V V V V S S S S C C S S S S V V V V V V V V V V V",
                "V V V V V V V V V V S V V M P P M V V S V V V V V V V V V V V",
                "M M M M M M M M M M M V V M C C M V V M M M M M M M M M M M M",
                "M M M M M M M M M M M M M M C C M M M M M M M M M M M M M M M",
                "M M M M M M M M M M M M M M C C M M M M M M M M M M M M M M M",
                "V V V V V V V V M M T S V V C C V V S T M M V V V V V V V V V",
                "V V V V V V V V M M T S V V C C V V S T M M V V V V V V V V V",
                "V V V V V V V V M M M M M V C C V M M M M M V V V V V V V V V",
                "V V V V V V V V M M M M M V C C V M M M M M V V V V V V V V V",
                "V V V V V V V V V V V M M V C C V M M V V V V V V V V V V V V",
                "V V V V V V V V V V V M M S C C S M M V V V V V V V V V V V V",
                "V V V V V V V V V V V M M T C C T M M V V V V V V V V V V V V",
                "V V V V V V V V V V V M M M C C M M M V V V V V V V V V V V V",
                "V V V V V V V V V V V M M M P P M M M V V V V V V V V V V V V",
                "V V V V V V V V V V V V V V C C V V V V V V V V V V V V V V V",
                "V V V V V V V V V V V V V V C C V V V V V V V V V V V V V V V",
                "V V V V V V V V V V V V V V C C V V V V V V V V V V V V V V V",
                "V V V V V V V V V V V V V V C C V V V V V V V V V V V V V V V"
            };

            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                false,
                false,
                LES_BuildingUtility.GetSteelStuff(),
                LES_BuildingUtility.GetSteelStuff(),
                LES_BuildingUtility.GetConcreteFloor(),
                tech
            );

            // minX + 11 and minX + 17 are center - 4 and center + 2, and minZ + 15 is maxZ + 2. In
            // the template's fourth row those columns are V cells on either side of the lane. Like
            // template autocannons, each is recorded for the conduit grid only when it is placed.
            IntVec3 leftAutocannon =
                new IntVec3(minX + 11, 0, minZ + 15);

            IntVec3 rightAutocannon =
                new IntVec3(minX + 17, 0, minZ + 15);

            if (LES_BuildingUtility.PlaceAutocannonTurretStrict(
                map,
                faction,
                leftAutocannon
            ))
                modernTurretCells.Add(leftAutocannon);

            if (LES_BuildingUtility.PlaceAutocannonTurretStrict(
                map,
                faction,
                rightAutocannon
            ))
                modernTurretCells.Add(rightAutocannon);
        }

        /// <summary>
        /// Fortress corner: a 16 by 14 steel template with walls, sandbags, barricades, mini
        /// turrets and one autocannon, mirrored to suit each corner.
        /// </summary>
        private static void BuildSuperCorner(
            Map map,
            Faction faction,
            int minX,
            int minZ,
            bool mirrorX,
            bool mirrorZ,
            int autocannonX,
            int autocannonZ
        )
        {
            string[] template =
            {
                "V V V V V V V V V V V V V V V V",
                "V V S S S S S S S S S S S V V V",
                "V V S T V V V T B B B T S V V V",
                "M M M M M M B B V V V B S V V V",

                "M M M M M M M M V A V B S V V V",
                "M M M M M M M M V V V B S V V V",

                "V V V V M M M M M M B T S V M V",
                "V V V V V M M M M M B V S V M V",
                "V V V V V V M M M M M V S V M V",
                "V V V V V V V M M M M V S V M V",

                "V V V V V V V V M M M T S V M V",
                "V V V V V V V V M M M S S V M V",
                "V V V V V V V V M M M V V V M V",
                "V V V V V V V V M M M V V V M V"
            };

            // TechLevel.Spacer is passed regardless of the faction's own level.
            PlaceDefenseTemplate(
                map,
                faction,
                template,
                minX,
                minZ,
                mirrorX,
                mirrorZ,
                LES_BuildingUtility.GetSteelStuff(),
                LES_BuildingUtility.GetSteelStuff(),
                LES_BuildingUtility.GetConcreteFloor(),
                TechLevel.Spacer
            );
        }

        /// <summary>
        /// Places outer mini-turret posts every 30 cells along each side, starting 30 cells from
        /// the corner.
        /// </summary>
        private static void BuildIntermediateTurretPosts(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech
        )
        {
            int spacing = 30;

            // x starts at minX + 30 and must stay below maxX - 30. For minX 0 and maxX 99, posts
            // go at x 30 and 60, and a perimeter 61 cells wide or less gets none on that axis.
            for (
                int x = perimeter.minX + spacing;
                x < perimeter.maxX - spacing;
                x += spacing
            )
            {
                // Every post is centered three cells outside its side, so its sandbags stay one
                // cell clear of the outer wall line.
                BuildOuterMiniTurretPostNorth(
                    map,
                    faction,
                    new IntVec3(
                        x,
                        0,
                        perimeter.maxZ + 3
                    )
                );

                BuildOuterMiniTurretPostSouth(
                    map,
                    faction,
                    new IntVec3(
                        x,
                        0,
                        perimeter.minZ - 3
                    )
                );
            }

            for (
                int z = perimeter.minZ + spacing;
                z < perimeter.maxZ - spacing;
                z += spacing
            )
            {
                BuildOuterMiniTurretPostWest(
                    map,
                    faction,
                    new IntVec3(
                        perimeter.minX - 3,
                        0,
                        z
                    )
                );

                BuildOuterMiniTurretPostEast(
                    map,
                    faction,
                    new IntVec3(
                        perimeter.maxX + 3,
                        0,
                        z
                    )
                );
            }
        }

        /// <summary>
        /// Surrounds the center cell with 8 sandbags, puts a south-facing mini turret in the middle
        /// and records the center for the conduit grid.
        /// </summary>
        private static void BuildOuterMiniTurretPostUniversal(
            Map map,
            Faction faction,
            IntVec3 center
        )
        {
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    IntVec3 cell =
                        center + new IntVec3(x, 0, z);

                    // Skipping the center leaves the turret cell free of sandbags.
                    if (x == 0 && z == 0)
                        continue;

                    LES_BuildingUtility.PlaceSandbag(
                        map,
                        faction,
                        cell
                    );
                }
            }

            LES_BuildingUtility.PlaceMiniTurret(
                map,
                faction,
                center,
                Rot4.South
            );
            modernTurretCells.Add(center);
        }

        /// <summary>
        /// All four direction variants pass their origin unchanged to the universal post.
        /// </summary>
        private static void BuildOuterMiniTurretPostNorth(
            Map map,
            Faction faction,
            IntVec3 origin
        )
        {
            BuildOuterMiniTurretPostUniversal(
                map,
                faction,
                origin
            );
        }

        private static void BuildOuterMiniTurretPostSouth(
            Map map,
            Faction faction,
            IntVec3 origin
        )
        {
            BuildOuterMiniTurretPostUniversal(
                map,
                faction,
                origin
            );
        }

        private static void BuildOuterMiniTurretPostWest(
            Map map,
            Faction faction,
            IntVec3 origin
        )
        {
            BuildOuterMiniTurretPostUniversal(
                map,
                faction,
                origin
            );
        }

        private static void BuildOuterMiniTurretPostEast(
            Map map,
            Faction faction,
            IntVec3 origin
        )
        {
            BuildOuterMiniTurretPostUniversal(
                map,
                faction,
                origin
            );
        }

        /// <summary>
        /// Power house inside the perimeter. The super fortress version is 12 by 8 with 4 to 6
        /// generators and 6 to 10 batteries; the other is 9 by 6 with 2 generators and 2 to 5
        /// batteries. Each device gets a forced conduit, then every cell gets one.
        /// </summary>
        private static void BuildPowerStation(
            Map map,
            Faction faction,
            CellRect perimeter,
            TechLevel tech,
            bool superFortress
        )
        {
            int width =
                superFortress ? 12 : 9;

            int height =
                superFortress ? 8 : 6;

            CellRect rect;

            if (!TryFindPowerStationRect(
                map,
                perimeter,
                width,
                height,
                out rect))
            {
                // When no candidate origin fits, nothing is claimed or built.
                Log.Warning("[Living Enemy Settlements] Could not place power station.");
                return;
            }

            usedRects.Add(rect);

            LES_BuildingUtility.BuildRoomShell(
                map,
                faction,
                rect,
                tech,
                LES_BuildingUtility.GetSteelStuff()
            );

            int generators =
                superFortress
                    ? Rand.RangeInclusive(4, 6)
                    : 2;

            int batteries =
                superFortress
                    ? Rand.RangeInclusive(6, 10)
                    : Rand.RangeInclusive(2, 5);

            for (int i = 0; i < generators; i++)
            {
                // Generators fill a grid three across with 3-cell spacing from minX + 2, minZ + 2.
                // For example, i = 4 lands at minX + 5, minZ + 5.
                IntVec3 cell =
                    new IntVec3(
                        rect.minX + 2 + ((i % 3) * 3),
                        0,
                        rect.minZ + 2 + ((i / 3) * 3)
                    );

                LES_BuildingUtility.PlaceThing(
                    "ChemfuelPoweredGenerator",
                    map,
                    faction,
                    cell.x,
                    cell.z,
                    LES_BuildingUtility.GetSteelStuff(),
                    Rot4.South
                );

                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    cell
                );
            }

            for (int i = 0; i < batteries; i++)
            {
                // Batteries fill rows of four with 2-cell spacing, working down from maxZ - 2. For
                // example, i = 5 lands at minX + 4, maxZ - 4.
                IntVec3 cell =
                    new IntVec3(
                        rect.minX + 2 + ((i % 4) * 2),
                        0,
                        rect.maxZ - 2 - ((i / 4) * 2)
                    );

                LES_BuildingUtility.PlaceThing(
                    "Battery",
                    map,
                    faction,
                    cell.x,
                    cell.z,
                    LES_BuildingUtility.GetSteelStuff(),
                    Rot4.South
                );

                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    cell
                );
            }

            FillConduitsInRect(
                map,
                faction,
                rect
            );
        }

        /// <summary>
        /// Tries six fixed origins 4 cells inside the perimeter: the four corners, then the middle
        /// of the minZ and maxZ sides. Returns the first in-bounds rect that keeps 2 cells from
        /// every used rect.
        /// </summary>
        private static bool TryFindPowerStationRect(
            Map map,
            CellRect perimeter,
            int width,
            int height,
            out CellRect rect
        )
        {
            List<IntVec3> candidates =
                new List<IntVec3>
                {
                    new IntVec3(
                        perimeter.minX + 4,
                        0,
                        perimeter.minZ + 4
                    ),
                    new IntVec3(
                        perimeter.maxX - width - 4,
                        0,
                        perimeter.minZ + 4
                    ),
                    new IntVec3(
                        perimeter.minX + 4,
                        0,
                        perimeter.maxZ - height - 4
                    ),
                    new IntVec3(
                        perimeter.maxX - width - 4,
                        0,
                        perimeter.maxZ - height - 4
                    ),
                    new IntVec3(
                        perimeter.CenterCell.x - width / 2,
                        0,
                        perimeter.minZ + 4
                    ),
                    new IntVec3(
                        perimeter.CenterCell.x - width / 2,
                        0,
                        perimeter.maxZ - height - 4
                    )
                };

            foreach (IntVec3 candidate in candidates)
            {
                rect =
                    new CellRect(
                        candidate.x,
                        candidate.z,
                        width,
                        height
                    );

                if (!rect.InBounds(map))
                    continue;

                bool overlaps =
                    false;

                foreach (CellRect used in usedRects)
                {
                    if (used.ExpandedBy(2).Overlaps(rect))
                    {
                        overlaps = true;
                        break;
                    }
                }

                if (!overlaps)
                    return true;
            }

            rect =
                CellRect.Empty;

            return false;
        }

        /// <summary>
        /// Lays a forced conduit on every in-bounds cell of the rect, walls and devices included.
        /// </summary>
        private static void FillConduitsInRect(
            Map map,
            Faction faction,
            CellRect rect
        )
        {
            foreach (IntVec3 cell in rect.Cells)
            {
                if (!cell.InBounds(map))
                    continue;

                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    cell
                );
            }
        }
        /// <summary>
        /// Forwards to BuildGlobalPowerGrid with the same arguments.
        /// </summary>
        private static void BuildDefensePowerGrid(
            Map map,
            Faction faction,
            CellRect perimeter
        )
        {
            BuildGlobalPowerGrid(
                map,
                faction,
                perimeter
            );
        }

        /// <summary>
        /// Lays a conduit loop 2 cells inside the perimeter, a lattice of lines every 8 cells in
        /// both directions, and a line from the nearest loop point to each recorded turret.
        /// </summary>
        private static void BuildGlobalPowerGrid(
            Map map,
            Faction faction,
            CellRect perimeter
        )
        {
            if (map == null)
                return;
            
            int leftX =
                perimeter.minX + 2;

            int rightX =
                perimeter.maxX - 2;

            int bottomZ =
                perimeter.minZ + 2;

            int topZ =
                perimeter.maxZ - 2;

            // Bottom and top rows of the loop, then its left and right columns; corner cells are
            // laid twice.
            for (int x = leftX; x <= rightX; x++)
            {
                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    new IntVec3(x, 0, bottomZ)
                );

                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    new IntVec3(x, 0, topZ)
                );
            }

            for (int z = bottomZ; z <= topZ; z++)
            {
                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    new IntVec3(leftX, 0, z)
                );

                LES_BuildingUtility.PlacePowerConduitForced(
                    map,
                    faction,
                    new IntVec3(rightX, 0, z)
                );
            }

            int latticeSpacing =
                8;

            // Lattice columns start at leftX and step by 8. For leftX 12 and rightX 40 they fall
            // at 12, 20, 28 and 36, with 40 already on the loop.
            for (int x = leftX; x <= rightX; x += latticeSpacing)
            {
                for (int z = bottomZ; z <= topZ; z++)
                {
                    LES_BuildingUtility.PlacePowerConduitForced(
                        map,
                        faction,
                        new IntVec3(x, 0, z)
                    );
                }
            }

            // Lattice rows use the same 8-cell step upward from bottomZ.
            for (int z = bottomZ; z <= topZ; z += latticeSpacing)
            {
                for (int x = leftX; x <= rightX; x++)
                {
                    LES_BuildingUtility.PlacePowerConduitForced(
                        map,
                        faction,
                        new IntVec3(x, 0, z)
                    );
                }
            }

            // Each recorded turret is joined to the grid by a conduit line from the loop point
            // that ClosestPointOnDefensePowerLoop returns for it.
            foreach (IntVec3 turretCell in modernTurretCells)
            {
                IntVec3 connector =
                    ClosestPointOnDefensePowerLoop(
                        turretCell,
                        leftX,
                        rightX,
                        bottomZ,
                        topZ
                    );

                LES_BuildingUtility.PlacePowerConduitLine(
                    map,
                    faction,
                    connector,
                    turretCell
                );
            }
        }

        /// <summary>
        /// Picks the loop side nearest to from and returns from's coordinate clamped onto that
        /// side. Ties go to bottom, then top, left and right.
        /// </summary>
        private static IntVec3 ClosestPointOnDefensePowerLoop(
            IntVec3 from,
            int leftX,
            int rightX,
            int bottomZ,
            int topZ
        )
        {
            int clampedX =
                Math.Max(
                    leftX,
                    Math.Min(rightX, from.x)
                );

            int clampedZ =
                Math.Max(
                    bottomZ,
                    Math.Min(topZ, from.z)
                );

            // Distances are measured to the full lines, not the clamped segments. For a loop from
            // x 10 to 50 and z 10 to 40 and a turret at (60, 25): bottom 15, top 15, left 50,
            // right 10, so the result is (50, 25).
            int distToBottom =
                Math.Abs(from.z - bottomZ);

            int distToTop =
                Math.Abs(from.z - topZ);

            int distToLeft =
                Math.Abs(from.x - leftX);

            int distToRight =
                Math.Abs(from.x - rightX);

            int minDist =
                Math.Min(
                    Math.Min(distToBottom, distToTop),
                    Math.Min(distToLeft, distToRight)
                );

            if (minDist == distToBottom)
                return new IntVec3(clampedX, 0, bottomZ);

            if (minDist == distToTop)
                return new IntVec3(clampedX, 0, topZ);

            if (minDist == distToLeft)
                return new IntVec3(leftX, 0, clampedZ);

            return new IntVec3(rightX, 0, clampedZ);
        }

        /// <summary>
        /// Scatters IEDs in a band outside the perimeter. Off-map, occupied, unstandable and
        /// gate-lane candidates are dropped without retry, so fewer IEDs than rolled may appear.
        /// </summary>
        private static void PlaceIEDs(
            Map map,
            Faction faction,
            CellRect perimeter,
            bool superFortress
        )
        {
            int count =
                superFortress
                    ? Rand.RangeInclusive(35, 70)
                    : Rand.RangeInclusive(5, 12);

            for (int i = 0; i < count; i++)
            {
                ThingDef ied;

                if (superFortress)
                {
                    // The super fortress mix uses one roll: below 0.45 high-explosive, below 0.65
                    // incendiary, otherwise antigrain, giving 45%, 20% and 35%.
                    float roll =
                        Rand.Value;

                    if (roll < 0.45f)
                    {
                        ied =
                            LES_BuildingUtility.GetThingDef(
                                "TrapIED_HighExplosive"
                            );
                    }
                    else if (roll < 0.65f)
                    {
                        ied =
                            LES_BuildingUtility.GetThingDef(
                                "TrapIED_Incendiary"
                            );
                    }
                    else
                    {
                        ied =
                            LES_BuildingUtility.GetThingDef(
                                "TrapIED_AntigrainWarhead"
                            );
                    }
                }
                else
                {
                    // Ordinary forts use 25% incendiary and 75% high-explosive.
                    ied =
                        Rand.Chance(0.25f)
                            ? LES_BuildingUtility.GetThingDef(
                                "TrapIED_Incendiary"
                            )
                            : LES_BuildingUtility.GetThingDef(
                                "TrapIED_HighExplosive"
                            );
                }

                // A missing IED def skips that one placement, not the whole loop.
                if (ied == null)
                    continue;

                // Super fortress IEDs lie 8 to 22 cells out; ordinary ones lie 4 to 12 cells out.
                IntVec3 cell =
                    RandomCellOutsidePerimeter(
                        map,
                        perimeter,
                        superFortress ? 8 : 4,
                        superFortress ? 22 : 12
                    );

                if (!cell.InBounds(map))
                    continue;

                if (cell.GetEdifice(map) != null)
                    continue;

                if (!cell.Standable(map))
                    continue;

                // Within 2 columns of the center, cells above maxZ - 5 or below minZ + 5 are
                // skipped. This keeps the approaches on both the maxZ side and the minZ side
                // clear.
                bool gateProtected =
                    Math.Abs(cell.x - perimeter.CenterCell.x) <= 2
                    && (
                        cell.z > perimeter.maxZ - 5
                        || cell.z < perimeter.minZ + 5
                    );

                if (gateProtected)
                    continue;

                LES_BuildingUtility.SpawnBuilding(
                    ied,
                    map,
                    faction,
                    cell,
                    null,
                    Rot4.South,
                    true
                );
            }
        }

        /// <summary>
        /// Picks a side at random, then a cell minDistance to maxDistance beyond it, within that
        /// side's span: 0 below minZ, 1 above maxZ, 2 left of minX, 3 right of maxX. Cells beyond
        /// both axes at once are never chosen.
        /// </summary>
        private static IntVec3 RandomCellOutsidePerimeter(
            Map map,
            CellRect perimeter,
            int minDistance,
            int maxDistance
        )
        {
            for (int attempts = 0; attempts < 200; attempts++)
            {
                int side = Rand.RangeInclusive(0, 3);

                int x = 0;
                int z = 0;

                if (side == 0)
                {
                    x =
                        Rand.RangeInclusive(
                            perimeter.minX,
                            perimeter.maxX
                        );

                    z =
                        perimeter.minZ - Rand.RangeInclusive(
                            minDistance,
                            maxDistance
                        );
                }
                else if (side == 1)
                {
                    x =
                        Rand.RangeInclusive(
                            perimeter.minX,
                            perimeter.maxX
                        );

                    z =
                        perimeter.maxZ + Rand.RangeInclusive(
                            minDistance,
                            maxDistance
                        );
                }
                else if (side == 2)
                {
                    x =
                        perimeter.minX - Rand.RangeInclusive(
                            minDistance,
                            maxDistance
                        );

                    z =
                        Rand.RangeInclusive(
                            perimeter.minZ,
                            perimeter.maxZ
                        );
                }
                else
                {
                    x =
                        perimeter.maxX + Rand.RangeInclusive(
                            minDistance,
                            maxDistance
                        );

                    z =
                        Rand.RangeInclusive(
                            perimeter.minZ,
                            perimeter.maxZ
                        );
                }

                IntVec3 cell =
                    new IntVec3(x, 0, z);

                // The first in-bounds cell is returned. After 200 misses the perimeter's center
                // comes back, and callers put it through their own checks like any other cell.
                if (cell.InBounds(map))
                    return cell;
            }

            return perimeter.CenterCell;
        }

        /// <summary>
        /// Stamps a text template at minX, minZ, optionally mirrored on either axis. The floor goes
        /// under every non-V cell, then each token places its terrain or building. V cells are left
        /// completely untouched.
        /// </summary>
        private static void PlaceDefenseTemplate(
            Map map,
            Faction faction,
            string[] template,
            int minX,
            int minZ,
            bool mirrorX,
            bool mirrorZ,
            ThingDef wallStuff,
            ThingDef doorStuff,
            TerrainDef floor,
            TechLevel tech
        )
        {
            int height =
                template.Length;

            // Width comes from the first row only, so every row needs at least as many tokens as
            // the first.
            int width =
                template[0].Split(' ').Length;

            for (int zIndex = 0; zIndex < height; zIndex++)
            {
                for (int xIndex = 0; xIndex < width; xIndex++)
                {
                    // Mirroring reads the template from the far side while writing to the same
                    // target cell. With width 5 and mirrorX, xIndex 0 reads column 4.
                    int sourceX =
                        mirrorX
                        ? width - 1 - xIndex
                        : xIndex;

                    int sourceZ =
                        mirrorZ
                        ? height - 1 - zIndex
                        : zIndex;

                    string symbol =
                        template[sourceZ].Split(' ')[sourceX];

                    // Row zIndex goes to z = minZ + height - 1 - zIndex, so the first string is
                    // the top row. With height 4 and minZ 10, row 0 lands on z 13 and row 3 on z
                    // 10.
                    IntVec3 cellPos =
                        new IntVec3(
                            minX + xIndex,
                            0,
                            minZ + (height - 1 - zIndex)
                        );
                    
                    if (!cellPos.InBounds(map))
                        continue;

                    // The general floor goes down first, so C and H can replace it on their own
                    // cells.
                    if (floor != null && symbol != "V")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            floor
                        );
                    }
                    if (symbol == "V")
                    {
                        continue;
                    }

                    else if (symbol == "C")
                    {
                        // C is limestone flagstone and H is paved floor, whatever floor was passed
                        // in.
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            LES_BuildingUtility.GetLimestoneFlagstone()
                        );
                    }
                    else if (symbol == "H")
                    {
                        LES_BuildingUtility.SetTerrain(
                            map,
                            cellPos,
                            LES_BuildingUtility.GetPavedFloor()
                        );
                    }
                    else if (symbol == "M")
                    {
                        // M builds a wall of wallStuff, or of steel when wallStuff is null.
                        LES_BuildingUtility.SpawnBuilding(
                            LES_BuildingUtility.GetThingDef("Wall"),
                            map,
                            faction,
                            cellPos,
                            wallStuff ?? LES_BuildingUtility.GetSteelStuff(),
                            Rot4.South,
                            true
                        );
                    }
                    else if (symbol == "P")
                    {
                        // P is a door whose stuff falls back from doorStuff to wallStuff to steel.
                        LES_BuildingUtility.SpawnBuilding(
                            LES_BuildingUtility.GetThingDef("Door"),
                            map,
                            faction,
                            cellPos,
                            doorStuff
                                ?? wallStuff
                                ?? LES_BuildingUtility.GetSteelStuff(),
                            Rot4.South,
                            true
                        );
                    }
                    else if (symbol == "S")
                    {
                        LES_BuildingUtility.PlaceSandbag(
                            map,
                            faction,
                            cellPos
                        );
                    }
                    else if (symbol == "B")
                    {
                        // B is a steel barricade regardless of the stuff arguments.
                        LES_BuildingUtility.PlaceBarricadeSteel(
                            map,
                            faction,
                            cellPos
                        );
                    }
                    else if (symbol == "T")
                    {
                        LES_BuildingUtility.PlaceMiniTurret(
                            map,
                            faction,
                            cellPos,
                            Rot4.South
                        );
                        // Mini turret cells are recorded for the conduit grid.
                        modernTurretCells.Add(cellPos);
                    }
                    else if (symbol == "A")
                    {
                        // Autocannon cells are recorded only when placement reports success.
                        bool autocannonPlaced =
                            LES_BuildingUtility.PlaceAutocannonTurretStrict(
                                map,
                                faction,
                                cellPos
                            );

                        if (autocannonPlaced)
                        {
                            modernTurretCells.Add(cellPos);
                        }
                    }
                    else if (symbol == "R")
                    {
                        // R is a steel shelf.
                        LES_BuildingUtility.PlaceThing(
                            "Shelf",
                            map,
                            faction,
                            cellPos.x,
                            cellPos.z,
                            LES_BuildingUtility.GetSteelStuff(),
                            Rot4.South
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Spends a random budget on vehicle pawn kinds picked by weight from a pool chosen by
        /// faction type and fortress size. Stops when nothing is affordable, no spawn cell is
        /// found, 60 tries have passed, or 18 vehicles have spawned.
        /// </summary>
        private static void SpawnModernVehicleDefenders(
            Map map,
            Faction faction,
            CellRect perimeter,
            bool superFortress
        )
        {
            if (map == null || faction == null)
                return;

            bool empire =
                IsEmpireLikeFaction(faction);

            List<LESVehicleBudgetEntry> pool =
                GetVehicleBudgetPool(
                    empire,
                    superFortress
                );

            // Kinds without a PawnKindDef are dropped. With none left, no vehicles spawn.
            pool =
            pool
                .Where(
                    v => DefDatabase<PawnKindDef>.GetNamedSilentFail(v.pawnKindDefName) != null
                )
                .ToList();

            if (pool.Count == 0)
                return;

            int budget =
                GetVehicleBudget(
                    empire,
                    superFortress
                );

            // minCost is taken once from the filtered pool, so the loop ends as soon as the budget
            // falls below the cheapest entry.
            int minCost =
                pool.Min(v => v.combatPower);

            int spawned =
                0;

            int guard =
                0;

            // Example for a plain sandbag fort with budget 1200: picking the 600 Roadkill leaves
            // 600, then the 500 Highwayman leaves 100, which is below the 500 minimum, so two
            // vehicles spawn.
            while (
                budget >= minCost
                && guard < 60
                && spawned < 18
            )
            {
                guard++;

                // Only entries the remaining budget covers can be picked, so the budget never goes
                // negative.
                List<LESVehicleBudgetEntry> affordable =
                    pool
                        .Where(
                            v => v.combatPower <= budget
                        )
                        .ToList();

                if (affordable.Count == 0)
                    break;

                LESVehicleBudgetEntry picked =
                    PickWeightedVehicle(affordable);

                if (picked == null)
                    break;

                PawnKindDef kind =
                DefDatabase<PawnKindDef>.GetNamedSilentFail(
                    picked.pawnKindDefName
                );

                if (kind == null)
                    continue;

                IntVec3 spawnCell;

                // A failed cell search ends spawning altogether.
                if (!TryFindVehicleDefenderSpawnCell(
                    map,
                    perimeter,
                    out spawnCell
                ))
                {
                    break;
                }

                bool success =
                    TrySpawnVehicleDefenderPawn(
                        map,
                        faction,
                        kind,
                        spawnCell
                    );

                // Only successful spawns cost budget or count toward the 18 cap. A failed spawn
                // still uses one of the 60 tries.
                if (success)
                {
                    budget -= picked.combatPower;
                    spawned++;
                }
            }

            if (spawned > 0)
            {
                Log.Message(
                    "[Living Enemy Settlements] Spawned "
                    + spawned
                    + " optional vehicle defenders for "
                    + faction.Name
                    + "."
                );
            }
        }

        /// <summary>
        /// Treats a faction as empire-like when its def name or label contains "empire", ignoring
        /// case. Null names count as empty strings.
        /// </summary>
        private static bool IsEmpireLikeFaction(Faction faction)
        {
            if (faction == null || faction.def == null)
                return false;

            string defName =
                faction.def.defName == null
                    ? ""
                    : faction.def.defName.ToLower();

            string label =
                faction.def.label == null
                    ? ""
                    : faction.def.label.ToLower();

            return
                defName.Contains("empire")
                || label.Contains("empire");
        }

        /// <summary>
        /// Budgets: plain fort 1000 to 1600, fortress 2500 to 3800, empire fort 1500 to 2300,
        /// empire fortress 4000 to 6500.
        /// </summary>
        private static int GetVehicleBudget(
            bool empire,
            bool superFortress
        )
        {
            if (!empire && !superFortress)
                return Rand.RangeInclusive(1000, 1600);

            if (!empire && superFortress)
                return Rand.RangeInclusive(2500, 3800);

            if (empire && !superFortress)
                return Rand.RangeInclusive(1500, 2300);

            return Rand.RangeInclusive(4000, 6500);
        }

        /// <summary>
        /// Four fixed pools keyed the same way as GetVehicleBudget. Only the empire fortress pool
        /// has a 1500-power entry, and the 800-power Udar appears in every pool except the plain
        /// fort's.
        /// </summary>
        private static List<LESVehicleBudgetEntry> GetVehicleBudgetPool(
            bool empire,
            bool superFortress
        )
        {
            if (!empire && !superFortress)
            {
                return new List<LESVehicleBudgetEntry>
                {
                    new LESVehicleBudgetEntry("VVERaid_Roadkill_Kind", 45, 600),
                    new LESVehicleBudgetEntry("VVERaid_Highwayman_Kind", 30, 500),
                    new LESVehicleBudgetEntry("VVERaid_Bulldog_Kind", 10, 700),
                    new LESVehicleBudgetEntry("VVERaid_Scytheman_Kind", 10, 600),
                    new LESVehicleBudgetEntry("VVERaid_Bunsen_Kind", 5, 600)
                };
            }

            if (!empire && superFortress)
            {
                return new List<LESVehicleBudgetEntry>
                {
                    new LESVehicleBudgetEntry("VVERaid_Highwayman_Kind", 40, 500),
                    new LESVehicleBudgetEntry("VVERaid_Bulldog_Kind", 25, 700),
                    new LESVehicleBudgetEntry("VVERaid_Scytheman_Kind", 20, 600),
                    new LESVehicleBudgetEntry("VVERaid_Bunsen_Kind", 10, 600),
                    new LESVehicleBudgetEntry("VVERaid_Udar_Kind", 5, 800)
                };
            }

            if (empire && !superFortress)
            {
                return new List<LESVehicleBudgetEntry>
                {
                    new LESVehicleBudgetEntry("VVERaid_Tango_Kind", 45, 500),
                    new LESVehicleBudgetEntry("VVERaid_Badger_Kind", 30, 1000),
                    new LESVehicleBudgetEntry("VVERaid_Paladin_Kind", 15, 1000),
                    new LESVehicleBudgetEntry("VVERaid_Burya_Kind", 5, 800),
                    new LESVehicleBudgetEntry("VVERaid_Udar_Kind", 5, 800)
                };
            }

            return new List<LESVehicleBudgetEntry>
            {
                new LESVehicleBudgetEntry("VVERaid_Badger_Kind", 30, 1000),
                new LESVehicleBudgetEntry("VVERaid_Marshal_Kind", 25, 1500),
                new LESVehicleBudgetEntry("VVERaid_Tango_Kind", 20, 500),
                new LESVehicleBudgetEntry("VVERaid_Burya_Kind", 15, 800),
                new LESVehicleBudgetEntry("VVERaid_Udar_Kind", 7, 800),
                new LESVehicleBudgetEntry("VVERaid_Paladin_Kind", 3, 1000)
            };
        }

        /// <summary>
        /// Weighted choice. Negative weights count as 0, and a roll from 1 to the total picks the
        /// first entry whose running sum reaches it; an all-zero total falls back to a uniform
        /// pick. With weights 45, 30 and 10, the total is 85, and a roll of 50 passes 45 and stops
        /// at 75, the second entry.
        /// </summary>
        private static LESVehicleBudgetEntry PickWeightedVehicle(
            List<LESVehicleBudgetEntry> entries
        )
        {
            if (entries == null || entries.Count == 0)
                return null;

            int totalWeight =
                entries.Sum(
                    e => Math.Max(0, e.weight)
                );

            if (totalWeight <= 0)
                return entries.RandomElementWithFallback();

            int roll =
                Rand.RangeInclusive(1, totalWeight);

            int cumulative =
                0;

            foreach (LESVehicleBudgetEntry entry in entries)
            {
                cumulative +=
                    Math.Max(0, entry.weight);

                if (roll <= cumulative)
                    return entry;
            }

            return entries.LastOrDefault();
        }

        /// <summary>
        /// Looks first for a free cell well inside the perimeter and away from modules, then for
        /// one just outside it. The result is IntVec3.Invalid when both 250-try searches fail.
        /// </summary>
        private static bool TryFindVehicleDefenderSpawnCell(
            Map map,
            CellRect perimeter,
            out IntVec3 result
        )
        {
            // Shrinks by 6 cells, or by 3 when that leaves fewer than 8 on a side, or uses the
            // whole perimeter when still under 4. An 18-wide perimeter shrunk by 6 leaves 6
            // columns, so the 3-cell shrink giving 12 is used.
            CellRect innerRect =
                perimeter.ContractedBy(6);

            if (
                innerRect.Width < 8
                || innerRect.Height < 8
            )
            {
                innerRect =
                    perimeter.ContractedBy(3);
            }

            if (
                innerRect.Width < 4
                || innerRect.Height < 4
            )
            {
                innerRect =
                    perimeter;
            }

            for (int attempt = 0; attempt < 250; attempt++)
            {
                IntVec3 candidate =
                    new IntVec3(
                        Rand.RangeInclusive(
                            innerRect.minX,
                            innerRect.maxX
                        ),
                        0,
                        Rand.RangeInclusive(
                            innerRect.minZ,
                            innerRect.maxZ
                        )
                    );

                if (!CanUseCellForVehicleDefender(
                    map,
                    candidate
                ))
                {
                    continue;
                }

                bool overlapsBuilding =
                    false;

                // Cells within 2 of any used rect are refused, which keeps vehicles clear of
                // module walls; fields are not placed yet at this point.
                foreach (CellRect used in usedRects)
                {
                    if (used.ExpandedBy(2).Contains(candidate))
                    {
                        overlapsBuilding = true;
                        break;
                    }
                }

                if (overlapsBuilding)
                    continue;

                result =
                    candidate;

                return true;
            }

            // The outside search takes cells 4 to 12 beyond an edge and does not test against
            // usedRects.
            for (int attempt = 0; attempt < 250; attempt++)
            {
                IntVec3 candidate =
                    RandomCellOutsidePerimeter(
                        map,
                        perimeter,
                        4,
                        12
                    );

                if (!CanUseCellForVehicleDefender(
                    map,
                    candidate
                ))
                {
                    continue;
                }

                result =
                    candidate;

                return true;
            }

            result =
                IntVec3.Invalid;

            return false;
        }

        /// <summary>
        /// A cell qualifies when it is on the map, standable, and holds no pawn or edifice, and its
        /// terrain is passable.
        /// </summary>
        private static bool CanUseCellForVehicleDefender(
            Map map,
            IntVec3 cell
        )
        {
            if (map == null)
                return false;

            if (!cell.InBounds(map))
                return false;

            if (!cell.Standable(map))
                return false;

            if (cell.GetFirstPawn(map) != null)
                return false;

            if (cell.GetEdifice(map) != null)
                return false;

            TerrainDef terrain =
                cell.GetTerrain(map);

            if (terrain == null)
                return false;

            if (terrain.passability == Traversability.Impassable)
                return false;

            return true;
        }

        /// <summary>
        /// Generates the vehicle pawn for the faction and spawns it on the cell. Any exception is
        /// logged as a warning and reported as false, so the caller does not charge its cost.
        /// </summary>
        private static bool TrySpawnVehicleDefenderPawn(
            Map map,
            Faction faction,
            PawnKindDef kind,
            IntVec3 cell
        )
        {
            if (
                map == null
                || faction == null
                || kind == null
                || !cell.InBounds(map)
            )
            {
                return false;
            }

            try
            {
                PawnGenerationRequest request =
                    new PawnGenerationRequest(
                        kind,
                        faction,
                        PawnGenerationContext.NonPlayer,
                        map.Tile,
                        true
                    );

                Pawn vehicle =
                    PawnGenerator.GeneratePawn(request);

                if (vehicle == null)
                    return false;

                GenSpawn.Spawn(
                    vehicle,
                    cell,
                    map,
                    WipeMode.Vanish
                );

                // Facing is randomized after the spawn.
                vehicle.Rotation =
                    Rot4.Random;

                Log.Message(
                    "[Living Enemy Settlements] Vehicle defender spawned: "
                    + kind.defName
                    + " at "
                    + cell
                );

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(
                    "[Living Enemy Settlements] Failed to spawn vehicle defender "
                    + kind.defName
                    + ": "
                    + ex.Message
                );

                return false;
            }
        }

        /// <summary>
        /// Clears the cell, lays the tech's outdoor base terrain and spawns a wall of the given
        /// stuff for the faction. A null wall def does nothing.
        /// </summary>
        private static void ForceWall(
            Map map,
            Faction faction,
            IntVec3 cell,
            ThingDef wall,
            ThingDef stuff,
            TechLevel tech
        )
        {
            if (wall == null)
                return;

            // The cell is cleared before the terrain and wall are set, so the wall spawns onto
            // prepared ground.
            LES_BuildingUtility.PrepareCellForConstruction(
                cell,
                map,
                true
            );

            if (!cell.InBounds(map))
                return;

            TerrainDef floor =
                LES_BuildingUtility.GetOutdoorBaseTerrainForTech(tech);

            LES_BuildingUtility.PrepareTerrainForBase(
                cell,
                map,
                floor
            );

            LES_BuildingUtility.SpawnBuilding(
                wall,
                map,
                faction,
                cell,
                stuff,
                Rot4.South,
                true
            );
        }
    }
}
