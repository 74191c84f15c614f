// Does AutoCAD's part for CP_Bag: opens a drawing, loads the commands as NETLOAD does, then runs the
// commands typed on standard input, one a line, with their answers on the lines after them.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

const string center = "BGH_BLK_DET_CENTER LINES", cline = "BGH_BLK_DET_C-LINE";
Database db = new Database(true, true);
HostApplicationServices.WorkingDatabase = db;
Application.DocumentManager.MdiActiveDocument = new Document(db);
LayerTable lt = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForWrite);
foreach (string name in new[] { "CONV", center, cline, "DIM" })
    lt.Add(new LayerTableRecord { Name = name });
BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForWrite);
BlockTableRecord ms = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);

T On<T>(string layer, T entity) where T : Entity { entity.Layer = layer; return entity; }
Line Line(string layer, double x1, double y1, double x2, double y2) => On(layer, new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)));
Arc Arc(double x, double y, double radius, double start, double end) => On(center, new Arc(new Point3d(x, y, 0), new Vector3d(0, 0, 1), radius, start, end));
Polyline Pline(params double[] xyBulge)
{
    Polyline pl = On(cline, new Polyline());
    for (int i = 0; i < xyBulge.Length; i += 3)
        pl.AddVertexAt(i / 3, new Point2d(xyBulge[i], xyBulge[i + 1]), xyBulge[i + 2], 0, 0);
    return pl;
}
BlockReference Insert(string block, string layer, double x, double y, string logisticProp, params Entity[] entities)
{
    BlockTableRecord btr = new BlockTableRecord { Name = block };
    bt.Add(btr);
    foreach (Entity e in entities)
        btr.AppendEntity(e);
    BlockReference br = On(layer, new BlockReference(new Point3d(x, y, 0), btr.ObjectId));
    ms.AppendEntity(br);
    if (logisticProp != null)
        br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "LOGISTIC_PROP", TextString = logisticProp });
    return br;
}

// Two CB conveyors, sized by block name and LOGISTIC_PROP; CB blocks skip arcs.
Insert("CBA-1_ST-W", "CONV", 0, 10000, "SBF-01", Line(center, 0, 0, 3000, 0), Arc(0, 1000, 1000, 1.5 * Math.PI, 0));
Insert("CBB-2_ST-W-LBSB", "CONV", 5000, 10000, "LBE-02", Line("bgh_blk_det_center lines", 0, 0, 2000, 0));
// A conveyor with every kind of centre line: the polyline over the line's path, the line under 100
// units and the line on DIM give no solid.
Insert("CONVEYOR-A", "CONV", 10000, 5000, null,
    Line(center, 0, 0, 4000, 0), Pline(0, 0, 0, 4000, 0, 0), Pline(4000, 0, 0.4142, 5000, 1000, 0, 5000, 3000, 0),
    Arc(0, 2000, 2000, 1.5 * Math.PI, 2 * Math.PI), Line(center, 0, 500, 50, 500), Line("DIM", 0, -500, 4000, -500))
    .Rotation = Math.PI / 2;
// A conveyor drawn in a side view: its normal lies flat.
Insert("CONVEYOR-SIDE", "0", 0, 20000, null, Line(center, 0, 0, 2000, 0)).Normal = new Vector3d(0, -1, 0);
ms.AppendEntity(Line("0", 0, -3000, 5000, -3000));

foreach (ObjectId id in ms)
{
    Entity e = (Entity)id.GetObject(OpenMode.ForRead);
    Console.WriteLine($"{e.Handle}  {id.ObjectClass.DxfName}  {(e as BlockReference)?.Name ?? "-"}  layer {e.Layer}");
}

var commands = typeof(CP_Bag.Commands).Assembly.GetTypes().SelectMany(t => t.GetMethods())
    .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
    .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
while (true)
{
    Console.Write("Command: ");
    string command = Console.ReadLine()?.Trim();
    if (command == null)
        break;
    if (Console.IsInputRedirected)
        Console.WriteLine(command);
    if (command == "")
        continue;
    if (!commands.TryGetValue(command, out MethodInfo method))
    {
        Console.WriteLine($"Unknown command \"{command.ToUpper()}\".");
        continue;
    }
    ObjectId[] before = ms.ToArray();
    method.Invoke(Activator.CreateInstance(method.DeclaringType), null);
    foreach (ObjectId id in ms.Except(before))
    {
        Entity e = (Entity)id.GetObject(OpenMode.ForRead);
        Extents3d box = e.GeometricExtents;
        Console.WriteLine($"added {e.Handle}  {id.ObjectClass.DxfName}  layer {e.Layer}  extents {box.MinPoint} to {box.MaxPoint}");
    }
}
Console.WriteLine();
