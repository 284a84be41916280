/*
 * Calls the mod's rule helpers directly: tech tiers, loot filtered by tech, the checks on building
 * rectangles and pawn cells, and bounding rectangles. xUnit makes a new instance for each test, so
 * each test gets its own fresh 200×200 soil map, and fog or things placed by one test never reach
 * another.
 */
using System.Collections.Generic;
using System.Linq;
using LivingEnemySettlements;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// A plain MapParent with zero ticks is a map the mod leaves alone, so the only things on it
    /// are those a test spawns.
    /// </summary>
    private readonly Map map = Host.TickedMap(new MapParent(), 0);

    private static HashSet<string> Names(IEnumerable<ThingDef> defs) => defs.Select(d => d.defName).ToHashSet();

    /// <summary>
    /// Goes through GenSpawn with default rotation and wiping, at y 0.
    /// </summary>
    private Thing Spawn(Thing thing, int x, int z) => GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);

    [Fact]
    public void TechTiersSplitLowIndustrialAndSpacer()
    {
        // Animal through Medieval count as low, Industrial stands alone, Spacer and up are the top
        // tier, and Undefined is treated as advanced.
        Assert.True(LES_GenUtility.IsLowTech(TechLevel.Animal));
        Assert.True(LES_GenUtility.IsLowTech(TechLevel.Medieval));
        Assert.False(LES_GenUtility.IsLowTech(TechLevel.Industrial));
        Assert.True(LES_GenUtility.IsIndustrial(TechLevel.Industrial));
        Assert.False(LES_GenUtility.IsIndustrial(TechLevel.Spacer));
        Assert.True(LES_GenUtility.IsSpacerOrAbove(TechLevel.Archotech));
        Assert.False(LES_GenUtility.IsSpacerOrAbove(TechLevel.Industrial));
        Assert.True(LES_GenUtility.IsAdvancedTech(TechLevel.Undefined));
    }

    [Fact]
    public void LootIsFilteredByTheFactionsTechLevel()
    {
        Assert.Equal(
            new HashSet<string> { "Bow_Short", "Bow_Great", "MeleeWeapon_Knife", "MeleeWeapon_Spear", "MeleeWeapon_Gladius", "MeleeWeapon_LongSword", "MeleeWeapon_Mace" },
            Names(LES_LootUtility.GetDynamicWeaponsForTech(TechLevel.Neolithic)));
        Assert.Equal(new HashSet<string> { "Bow_Short", "Bow_Great" }, Names(LES_LootUtility.GetDynamicRangedWeaponsForTech(TechLevel.Medieval)));

        HashSet<string> industrial = Names(LES_LootUtility.GetDynamicWeaponsForTech(TechLevel.Industrial));
        Assert.Contains("Gun_Revolver", industrial);
        Assert.DoesNotContain("Gun_ChargeRifle", industrial);
        Assert.DoesNotContain(industrial, n => n.StartsWith("Bow") || n.StartsWith("Melee"));

        HashSet<string> spacer = Names(LES_LootUtility.GetDynamicWeaponsForTech(TechLevel.Spacer));
        // Spacer loot keeps every industrial weapon and adds the charge weapons.
        Assert.True(spacer.IsSupersetOf(industrial));
        Assert.Contains("Gun_ChargeRifle", spacer);
        Assert.DoesNotContain(spacer, n => n.StartsWith("Bow") || n.StartsWith("Melee"));

        Assert.Equal(new HashSet<string> { "Apparel_Tribalwear" }, Names(LES_LootUtility.GetDynamicClothesForTech(TechLevel.Neolithic)));
        Assert.Contains("Apparel_Shirt", Names(LES_LootUtility.GetDynamicClothesForTech(TechLevel.Industrial)));
        Assert.Equal(new HashSet<string> { "PegLeg", "WoodenHand", "Denture" }, Names(LES_LootUtility.GetBodyPartsForTech(TechLevel.Neolithic)));
    }

    [Fact]
    public void BuildingRectMustBeOnMapApartFromUsedRectsAndOnFreeCells()
    {
        // The used rect covers x 10 to 14, and the last argument is the gap to keep from it.
        List<CellRect> used = new List<CellRect> { new CellRect(10, 10, 5, 5) };

        // Starting at x 16 leaves a single free column, x 15, which is less than 2, so the rect is
        // rejected. Starting at 17 leaves columns 15 and 16 and passes.
        Assert.False(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(16, 10, 3, 3), used, 2));
        Assert.True(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(17, 10, 3, 3), used, 2));
        // From x 198, a width of 5 runs past the map's 200 columns.
        Assert.False(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(198, 10, 5, 5), used, 2));

        // The fogged cell lies inside the rect that just passed, which is enough to reject it.
        map.fogGrid.SetFogged(new IntVec3(18, 0, 11), true);
        Assert.False(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(17, 10, 3, 3), used, 2));
        // The wall and then the pawn each sit inside the rect tested after them.
        Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), 41, 41);
        Assert.False(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(40, 40, 3, 3), used, 2));
        Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist)), 61, 61);
        Assert.False(LES_BuildingUtility.CanUseRectForBuilding(map, new CellRect(60, 60, 3, 3), used, 2));
    }

    [Fact]
    public void PawnCellsAreOnMapStandableUnfoggedAndFree()
    {
        // Cells 5, 6 and 7 of the row are blocked by a wall, a pawn and fog in turn, leaving 8 as
        // the first free one.
        Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), 5, 5);
        Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist)), 6, 5);
        map.fogGrid.SetFogged(new IntVec3(7, 0, 5), true);

        Assert.True(LES_GenUtility.IsValidPawnCell(new IntVec3(8, 0, 5), map));
        Assert.False(LES_GenUtility.IsValidPawnCell(new IntVec3(5, 0, 5), map));
        Assert.False(LES_GenUtility.IsValidPawnCell(new IntVec3(6, 0, 5), map));
        Assert.False(LES_GenUtility.IsValidPawnCell(new IntVec3(7, 0, 5), map));
        Assert.False(LES_GenUtility.IsValidPawnCell(new IntVec3(-1, 0, 5), map));
        // Searching one cell around the pawn must return a cell that passes the same check.
        Assert.True(LES_GenUtility.IsValidPawnCell(LES_GenUtility.FindValidPawnCellNear(map, new IntVec3(6, 0, 5), 1), map));
    }

    [Fact]
    public void BoundingRectCoversEveryRect()
    {
        // The rects span x 0 to 4 and 10 to 12, and z 0 to 4 and 2 to 4, so the bounds run from
        // (0,0) with width 13 and height 5.
        CellRect bounds = LES_GenUtility.GetBoundingRect(new List<CellRect> { new CellRect(0, 0, 5, 5), new CellRect(10, 2, 3, 3) });

        Assert.Equal(new CellRect(0, 0, 13, 5), bounds);
        Assert.Equal(CellRect.Empty, LES_GenUtility.GetBoundingRect(new List<CellRect>()));
    }
}
