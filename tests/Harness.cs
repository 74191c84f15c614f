using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using S = CP_Bag.Properties.Settings;

// Console input and the saved settings are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A new drawing as the active document, the four saved sizes put to 0 (the built-in defaults) and
/// put back afterwards, and the command line on a string.
/// </summary>
public abstract class Harness : IDisposable
{
    protected const string Center = "BGH_BLK_DET_CENTER LINES";
    protected readonly Database db = new Database(true, true);
    protected readonly BlockTableRecord ms;
    private readonly (int, int, int, int) found = (S.Default.volume_width, S.Default.volume_height, S.Default.full_tote_height, S.Default.empty_tote_height);
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new StringWriter();

    protected Harness()
    {
        HostApplicationServices.WorkingDatabase = db;
        Application.DocumentManager.MdiActiveDocument = new Document(db);
        BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
        ms = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
        S.Default.volume_width = S.Default.volume_height = S.Default.full_tote_height = S.Default.empty_tote_height = 0;
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        (S.Default.volume_width, S.Default.volume_height, S.Default.full_tote_height, S.Default.empty_tote_height) = found;
        S.Default.Save();
    }

    /// <summary>Runs a command with its answers on standard input; returns what it printed.</summary>
    protected string Run(Action command, string input)
    {
        Console.SetIn(new StringReader(input));
        command();
        return output.ToString();
    }

    protected static Line CenterLine(double x1, double y1, double x2, double y2, string layer = Center) =>
        new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)) { Layer = layer };

    /// <summary>A block of the given entities, inserted into model space at the origin.</summary>
    protected BlockReference Insert(string block, string layer, string logisticProp, params Entity[] entities)
    {
        BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite);
        BlockTableRecord btr = new BlockTableRecord { Name = block };
        bt.Add(btr);
        foreach (Entity e in entities)
            btr.AppendEntity(e);
        BlockReference br = new BlockReference(default(Point3d), btr.ObjectId) { Layer = layer };
        ms.AppendEntity(br);
        if (logisticProp != null)
            br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "LOGISTIC_PROP", TextString = logisticProp });
        return br;
    }

    protected Solid3d[] Solids => ms.Select(id => id.GetObject(OpenMode.ForRead)).OfType<Solid3d>().ToArray();

    protected static void AssertBox(Entity e, double x1, double y1, double z1, double x2, double y2, double z2)
    {
        Extents3d box = e.GeometricExtents;
        double[] actual = { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z, box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z };
        double[] expected = { x1, y1, z1, x2, y2, z2 };
        for (int i = 0; i < 6; i++)
            Assert.Equal(expected[i], actual[i], 3);
    }
}
