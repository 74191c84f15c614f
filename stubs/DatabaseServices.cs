// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices), not AutoCAD: only the members
// that CP_Bag, its example and its tests call. Curves are computed for real; regions and solids keep
// only their outline points, with no solid modelling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal readonly DBObject obj;
        internal ObjectId(DBObject o) { obj = o; }
        public static ObjectId Null => default(ObjectId);
        public RXClass ObjectClass => new RXClass(obj.DxfName);
        /// <summary>
        /// The mode is ignored and no transaction is needed, so objects are always readable and
        /// writable; AutoCAD's GetObject opens through the top transaction and throws when none is
        /// active.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => obj ?? throw new Exception("eNullObjectId");
        public static bool operator ==(ObjectId a, ObjectId b) => a.obj == b.obj;
        public static bool operator !=(ObjectId a, ObjectId b) => a.obj != b.obj;
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => obj?.GetHashCode() ?? 0;
    }

    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        internal long lastHandle;
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>Always builds the default drawing: model space and layer 0.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            BlockTable bt = new BlockTable();
            LayerTable lt = new LayerTable();
            BlockTableId = Own(bt);
            LayerTableId = Own(lt);
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            lt.Add(new LayerTableRecord { Name = "0" });
        }

        internal ObjectId Own(DBObject o)
        {
            o.Database = this;
            o.Handle = new Handle(++lastHandle);
            return o.ObjectId;
        }
    }

    public class TransactionManager
    {
        internal Transaction top;
        public Transaction StartTransaction() => top = new Transaction(this, top);
    }

    /// <summary>Objects added in a transaction stay only if it, and each one around it, commits.</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Transaction outer;
        private readonly List<DBObject> added = new List<DBObject>();
        private bool committed;

        internal Transaction(TransactionManager manager, Transaction outer) { this.manager = manager; this.outer = outer; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) added.Add(obj); }
        public void Commit() { committed = true; outer?.added.AddRange(added); }

        public void Dispose()
        {
            manager.top = outer;
            // Only objects added with AddNewlyCreatedDBObject are taken back; edits to existing
            // objects stay, whereas AutoCAD undoes every change of a transaction that ends without
            // Commit.
            if (!committed)
                foreach (DBObject o in added) o.owner?.items.Remove(o.ObjectId);
        }
    }

    /// <summary>Dispose releases nothing here: the stand-in holds no native objects.</summary>
    public abstract class DBObject : IDisposable
    {
        internal abstract string DxfName { get; }
        internal DBObject owner;
        internal readonly List<ObjectId> items = new List<ObjectId>();
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void Dispose() { }

        /// <summary>Adds o to this object's database, owned by this object.</summary>
        internal ObjectId Own(DBObject o)
        {
            o.owner = this;
            items.Add(Database.Own(o));
            return o.ObjectId;
        }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable { public void Dispose() { } }

    public abstract class SymbolTable : DBObject
    {
        /// <summary>
        /// A duplicate name is added as a second record here; AutoCAD throws eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value) => Own(value);
        public bool Has(string key) => this.items.Any(id => Named(id, key));
        public ObjectId this[string key] => this.items.FirstOrDefault(id => Named(id, key)) is var id && id != ObjectId.Null ? id : throw new Exception("eKeyNotFound");
        private static bool Named(ObjectId id, string key) => string.Equals(((SymbolTableRecord)id.obj).Name, key, StringComparison.OrdinalIgnoreCase);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTable : SymbolTable { internal override string DxfName => "TABLE"; }
    public class LayerTable : SymbolTable { internal override string DxfName => "TABLE"; }
    public class LayerTableRecord : SymbolTableRecord { internal override string DxfName => "LAYER"; }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        internal override string DxfName => "BLOCK_RECORD";
        public ObjectId AppendEntity(Entity entity) => Own(entity);
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        /// <summary>The world points of a region's or solid's outline; curves keep their own geometry.</summary>
        internal List<Point3d> outline = new List<Point3d>();
        public string Layer { get; set; } = "0";
        public void SetDatabaseDefaults() { Layer = "0"; }
        /// <summary>
        /// Only outline points move, so a curve's own geometry stays where it was; AutoCAD
        /// transforms any entity.
        /// </summary>
        public void TransformBy(Matrix3d transform) { outline = outline.Select(p => p.TransformBy(transform)).ToList(); }
        /// <summary>
        /// Curves keep an empty outline, so Min throws InvalidOperationException for them, whereas
        /// AutoCAD gives the extents of a curve.
        /// </summary>
        public Extents3d GeometricExtents => new Extents3d(
            new Point3d(outline.Min(p => p.X), outline.Min(p => p.Y), outline.Min(p => p.Z)),
            new Point3d(outline.Max(p => p.X), outline.Max(p => p.Y), outline.Max(p => p.Z)));
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        internal abstract IEnumerable<Point3d> Vertices { get; }
    }

    public class Line : Curve
    {
        internal override string DxfName => "LINE";
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public override Point3d StartPoint { get; }
        public override Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        internal override IEnumerable<Point3d> Vertices => new[] { StartPoint, EndPoint };
    }

    /// <summary>Centre in world coordinates; angles from the X axis of the normal's plane.</summary>
    public class Arc : Curve
    {
        internal override string DxfName => "ARC";
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }
        public Matrix3d Ecs => Matrix3d.PlaneToWorld(Normal);
        public override Point3d StartPoint => At(StartAngle);
        public override Point3d EndPoint => At(EndAngle);
        private Point3d At(double angle) => Center + new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(Ecs) * Radius;
        internal override IEnumerable<Point3d> Vertices => new[] { StartPoint, EndPoint };
    }

    /// <summary>2D vertices and bulges in the plane of Normal, at elevation 0.</summary>
    public class Polyline : Curve
    {
        internal override string DxfName => "LWPOLYLINE";
        private readonly List<(Point2d point, double bulge)> vertices = new List<(Point2d, double)>();
        private Vector3d normal = new Vector3d(0, 0, 1);
        public bool Closed { get; set; }
        public Vector3d Normal { get => normal; set => normal = value.GetNormal(); }
        public int NumberOfVertices => vertices.Count;
        /// <summary>
        /// Widths are dropped; AutoCAD's polyline stores them per vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => vertices.Insert(index, (pt, bulge));
        public void RemoveVertexAt(int index) => vertices.RemoveAt(index);
        public double GetBulgeAt(int index) => vertices[index].bulge;
        public Point3d GetPoint3dAt(int index) =>
            new Point3d(vertices[index].point.X, vertices[index].point.Y, 0).TransformBy(Matrix3d.PlaneToWorld(normal));
        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => Closed ? StartPoint : GetPoint3dAt(NumberOfVertices - 1);
        internal override IEnumerable<Point3d> Vertices => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt);

        /// <summary>Straight segments by their chord; a bulge b by its arc of included angle 4·atan(b).</summary>
        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 0; i < (Closed ? NumberOfVertices : NumberOfVertices - 1); i++)
                {
                    double chord = GetPoint3dAt(i).DistanceTo(GetPoint3dAt((i + 1) % NumberOfVertices));
                    double angle = Math.Abs(4 * Math.Atan(GetBulgeAt(i)));
                    length += angle == 0 ? chord : chord * angle / (2 * Math.Sin(angle / 2));
                }
                return length;
            }
        }
    }

    public class Region : Entity
    {
        internal override string DxfName => "REGION";

        /// <summary>One region from one closed polyline that encloses an area.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            // Only a single closed polyline is accepted; AutoCAD's CreateFromCurves takes any set
            // of curves that form closed loops and returns one region per loop.
            if (curveSegments.Count != 1 || !(curveSegments[0] is Polyline pl) || !pl.Closed)
                throw new Exception("eInvalidInput");
            List<Point3d> points = pl.Vertices.ToList();
            Vector3d area = default(Vector3d);
            for (int i = 0; i < points.Count; i++)
                area += points[i].GetAsVector().CrossProduct(points[(i + 1) % points.Count].GetAsVector());
            if (area.Length < 1e-9)
                throw new Exception("eInvalidInput");
            return new DBObjectCollection { new Region { outline = points } };
        }
    }

    public class Solid3d : Entity
    {
        internal override string DxfName => "3DSOLID";

        /// <summary>The profile, where it lies, moved to each vertex of the path relative to the path's start.</summary>
        public void ExtrudeAlongPath(Region region, Curve path, double taperAngle)
        {
            Point3d start = path.StartPoint;
            // taperAngle is ignored and the path goes unchecked, and the result is only copied
            // outline points, not a swept solid as in AutoCAD.
            outline = path.Vertices.SelectMany(v => region.outline.Select(c => c + start.GetVectorTo(v))).ToList();
        }
    }

    public class AttributeReference : Entity
    {
        internal override string DxfName => "ATTRIB";
        public string Tag { get; set; }
        public string TextString { get; set; }
    }

    /// <summary>Placed by position, rotation about its normal and the plane of its normal; no scale.</summary>
    public class BlockReference : Entity
    {
        internal override string DxfName => "INSERT";
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = new Vector3d(0, 0, 1);
        public string Name => ((SymbolTableRecord)BlockTableRecord.obj).Name;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector())
            .PostMultiplyBy(Matrix3d.PlaneToWorld(Normal))
            .PostMultiplyBy(Matrix3d.Rotation(Rotation, new Vector3d(0, 0, 1), default(Point3d)));
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public ObjectId AppendAttribute(AttributeReference attribute) => owner.Own(attribute);
        public IEnumerator<ObjectId> GetEnumerator() => owner.items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
