/*
 * Tests cpbag, which sweeps a rectangular profile along the center-line curves inside block
 * references in model space and adds each solid to model space. The size comes from the block
 * name, its LOGISTIC_PROP attribute and the saved settings, and each solid goes on a layer named
 * from the block's layer and the height. Solids are checked by their extents, in the order they
 * appear in model space.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CP_Bag;
using Xunit;
using S = CP_Bag.Properties.Settings;

public class CpBagTests : Harness
{
    [Fact]
    public void SweepsEachCenterLine_WhereTheBlockReferencePutsIt()
    {
        BlockReference conveyor = Insert("CONVEYOR", "CONV", null, CenterLine(0, 0, 4000, 0));
        conveyor.Position = new Point3d(10000, 5000, 0);
        // The block's position and rotation move its line to x = 10000, y 5000 to 9000, so a
        // 1000-wide box spans x 9500 to 10500.
        conveyor.Rotation = Math.PI / 2;
        Arc arc = new Arc(new Point3d(0, 1000, 0), new Vector3d(0, 0, 1), 1000, 1.5 * Math.PI, 2 * Math.PI) { Layer = Center };
        Insert("SIDE", "0", null, CenterLine(0, 0, 2000, 0), arc).Normal = new Vector3d(0, -1, 0);
        // This line sits in model space and not in a block, so it yields no solid and the count
        // stays at three.
        ms.AppendEntity(CenterLine(0, 0, 3000, 0));

        Run(new Commands().cmd_cpbag, "ALL\n");

        Assert.Equal(3, Solids.Length);
        AssertBox(Solids[0], 9500, 5000, 0, 10500, 9000, 800);
        Assert.Equal("CONV_BAG_800", Solids[0].Layer);
        AssertBox(Solids[1], 0, -500, 0, 2000, 500, 800);
        Assert.Equal("0_BAG_800", Solids[1].Layer);
        // The arc's swept box reaches 500/√2 past the arc's own extents on each side.
        double d = 500 / Math.Sqrt(2);
        AssertBox(Solids[2], -d, -d, 0, 1000 + d, 1000 + d, 800);
        // The bag layer has to exist in the layer table as well as be set on the solid.
        Assert.True(((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead)).Has("CONV_BAG_800"));
    }

    [Theory]
    [InlineData("CBA-1_ST-W-LBSB", "CONV", "lbf", 1700, 800, "CONV_BAG_800")]
    [InlineData("CBA-1_ST-W", "CONV_", "X-SBE", 1200, 300, "CONV_BAG_300")]
    [InlineData("CBA-9", "CONV", "SBE/LBF", 950, 800, "CONV_BAG_800")]
    [InlineData("CBA-9", "CONV", null, 950, 800, "CONV_BAG_800")]
    [InlineData("CBA-0_ST-W", "CONV", "SBE", 1000, 800, "CONV_BAG_800")]
    public void SizesCbBlocksByNameAndLogisticProp(string block, string layer, string logisticProp, int width, int height, string bagLayer)
    {
        Insert(block, layer, logisticProp, CenterLine(0, 0, 2000, 0));

        Run(new Commands().cmd_cpbag, "ALL\n");

        // Every width in the rows is even, so the integer halving is exact.
        AssertBox(Solids.Single(), 0, -width / 2, 0, 2000, width / 2, height);
        Assert.Equal(bagLayer, Solids[0].Layer);
    }

    [Fact]
    public void SkipsRepeatedShortAndOtherLayerCurves_AndTurnsTheProfileToABulgesTangent()
    {
        Polyline samePath = new Polyline { Layer = "BGH_BLK_DET_C-LINE" };
        samePath.AddVertexAt(0, new Point2d(4000, 0), 0, 0, 0);
        samePath.AddVertexAt(1, new Point2d(0, 0), 0, 0, 0);
        Polyline bulged = new Polyline { Layer = "BGH_BLK_DET_C-LINE" };
        bulged.AddVertexAt(0, new Point2d(0, 1000), Math.Tan(Math.PI / 8), 0, 0);
        bulged.AddVertexAt(1, new Point2d(1000, 2000), 0, 0, 0);
        Polyline shortPath = new Polyline { Layer = Center };
        shortPath.AddVertexAt(0, new Point2d(0, 3000), 0, 0, 0);
        shortPath.AddVertexAt(1, new Point2d(99, 3000), 0, 0, 0);
        Polyline repeatedStart = new Polyline { Layer = Center };
        repeatedStart.AddVertexAt(0, new Point2d(0, 7000), 0, 0, 0);
        repeatedStart.AddVertexAt(1, new Point2d(0, 7000), 0, 0, 0);
        repeatedStart.AddVertexAt(2, new Point2d(2000, 7000), 0, 0, 0);
        Insert("CONVEYOR", "CONV", null, CenterLine(0, 0, 4000, 0), samePath, bulged, shortPath,
            CenterLine(0, 4000, 99, 4000), CenterLine(0, 5000, 4000, 5000, "DIM"), CenterLine(0, 6000, 4000, 6000, "bgh_blk_det_c-line"),
            CenterLine(0, 0, 0, 4000), CenterLine(0, 0, -4000, 0), repeatedStart);

        Run(new Commands().cmd_cpbag, "ALL\n");

        // The solids left are the first line, the bulge, the lines going up and back from the
        // origin, and the polyline with a doubled start. Skipped are samePath, which retraces the
        // first line, the two paths only 99 long, the DIM line and the lower-case layer.
        Assert.Equal(5, Solids.Length);
        AssertBox(Solids[0], 0, -500, 0, 4000, 500, 800);
        // The bulge of tan(π/8) makes a quarter arc from (0,1000) to (1000,2000), and its box fits
        // a profile set square to that arc.
        AssertBox(Solids[1], 0, 500, 0, 1000, 2500, 800);
        AssertBox(Solids[2], -500, 0, 0, 500, 4000, 800);
        AssertBox(Solids[3], -4000, -500, 0, 0, 500, 800);
        AssertBox(Solids[4], 0, 6500, 0, 2000, 7500, 800);
    }

    [Fact]
    public void SweepsArcsNearTheOriginOnlyInNonCbBlocks()
    {
        Arc Arc(double x, double y) => new Arc(new Point3d(x, y, 0), new Vector3d(0, 0, 1), 1000, 1.5 * Math.PI, 2 * Math.PI) { Layer = Center };
        // The arc centred at (0,1600) starts at (0,600), not at the origin, so it is not swept,
        // and the arc in CBA-1 is skipped too.
        Insert("CONVEYOR", "CONV", null, Arc(0, 1000), Arc(0, 1600));
        Insert("CBA-1", "CONV", null, Arc(0, 1000));

        Run(new Commands().cmd_cpbag, "ALL\n");

        double d = 500 / Math.Sqrt(2);
        AssertBox(Solids.Single(), -d, -d, 0, 1000 + d, 1000 + d, 800);
    }

    [Theory]
    [InlineData("\n")]
    [InlineData("")]
    [InlineData("FFFF\n")]
    public void EmptyOrCancelledSelectionEndsTheCommand(string input)
    {
        Insert("CONVEYOR", "CONV", null, CenterLine(0, 0, 4000, 0));

        Assert.EndsWith("Invalid Selection, Program terminated.\n", Run(new Commands().cmd_cpbag, input));
        Assert.Empty(Solids);
    }

    [Fact]
    public void ErrorOnOneBlockIsPrinted_AndTheNextIsStillDone()
    {
        // A saved width of 1 makes the conveyor's sweep fail, and its error message appears in the
        // output.
        S.Default.volume_width = 1;
        Polyline path = new Polyline { Layer = Center };
        path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        path.AddVertexAt(1, new Point2d(2000, 0), 0, 0, 0);
        Insert("CONVEYOR", "CONV", null, path);
        Insert("CBA-1", "CONV", null, CenterLine(0, 0, 2000, 0));

        Assert.Contains("eInvalidInput", Run(new Commands().cmd_cpbag, "ALL\n"));
        // The CBA-1 block is still swept at 950 wide, whatever the saved width is.
        Assert.Equal(950, Solids.Single().GeometricExtents.MaxPoint.Y * 2, 3);
    }
}
