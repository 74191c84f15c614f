// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), not AutoCAD: only the members that
// CP_Bag, its example and its tests call, with real affine geometry.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public double DistanceTo(Point3d p) => GetVectorTo(p).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1).ToPoint();
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        /// <summary>
        /// Rounds each coordinate to three decimals, and adding 0.0 turns negative zero into zero,
        /// so (-0.0001,0,0) prints as (0,0,0); AutoCAD's Point3d prints unrounded values.
        /// </summary>
        public override string ToString() => string.Format("({0},{1},{2})", Round(X), Round(Y), Round(Z));
        private static double Round(double v) => Math.Round(v, 3) + 0.0;
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() => this * (1 / Length);
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0);
        internal Point3d ToPoint() => new Point3d(X, Y, Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    /// <summary>
    /// Holds no origin; AutoCAD's CoordinateSystem3d has an Origin and is built from an origin with
    /// X and Y axes.
    /// </summary>
    public class CoordinateSystem3d
    {
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
        public CoordinateSystem3d(Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }
    }

    /// <summary>Affine 4x4 matrix, row-major; a point is a column vector.</summary>
    public struct Matrix3d
    {
        private readonly double[] m;
        private Matrix3d(double[] values) { m = values; }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Right-handed rotation about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Matrix3d r = new Matrix3d(new double[] {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1 });
            return Displacement(center.GetAsVector()).PostMultiplyBy(r).PostMultiplyBy(Displacement(center.GetAsVector() * -1));
        }

        /// <summary>The plane of the normal by the DXF arbitrary axis algorithm, origin at the world origin.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(z).GetNormal();
            return Axes(default(Point3d), x, z.CrossProduct(x), z);
        }

        internal static Matrix3d Axes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });

        /// <summary>this × right, so right acts first.</summary>
        public Matrix3d PostMultiplyBy(Matrix3d right)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += m[i * 4 + k] * right.m[k * 4 + j];
            return new Matrix3d(r);
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            double[] a = (double[])m.Clone();
            double[] inv = (double[])Identity.m.Clone();
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = row;
                for (int k = 0; k < 4; k++)
                {
                    (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                    (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
                }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
                for (int row = 0; row < 4; row++)
                {
                    double f = a[row * 4 + col];
                    if (row == col || f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[row * 4 + k] -= f * a[col * 4 + k]; inv[row * 4 + k] -= f * inv[col * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(Apply(1, 0, 0, 0), Apply(0, 1, 0, 0), Apply(0, 0, 1, 0));

        internal Vector3d Apply(double x, double y, double z, double w) => new Vector3d(
            m[0] * x + m[1] * y + m[2] * z + m[3] * w,
            m[4] * x + m[5] * y + m[6] * z + m[7] * w,
            m[8] * x + m[9] * y + m[10] * z + m[11] * w);
    }
}
