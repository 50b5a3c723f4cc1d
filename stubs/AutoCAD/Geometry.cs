// STAND-IN: the Autodesk.AutoCAD.Geometry types of AutoCAD's .NET API that the project calls,
// named and shaped as in that API, with plain working math. AutoCAD is not rebuilt.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(DotProduct(this));

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public Vector3d GetNormal() => Length == 0 ? this : this / Length;

        /// <summary>Rotation about an axis through the origin (right-hand rule).</summary>
        public Vector3d RotateBy(double angle, Vector3d axis)
        {
            Vector3d k = axis.GetNormal();
            return this * Math.Cos(angle) + k.CrossProduct(this) * Math.Sin(angle) + k * (k.DotProduct(this) * (1 - Math.Cos(angle)));
        }

        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0).GetAsVector();

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.X / f, a.Y / f, a.Z / f);

        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public Vector3d GetVectorTo(Point3d p) => p - this;

        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => $"({X},{Y},{Z})";
    }

    /// <summary>
    /// 4x4 matrix, row-major, applied to column vectors (translation in the last column). The
    /// default value is the zero matrix.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] data;

        public Matrix3d(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        public double this[int row, int column] => data == null ? 0 : data[row * 4 + column];

        public double[] ToArray() => data == null ? new double[16] : (double[])data.Clone();

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>
        /// Maps the "from" coordinate system onto the "to" one. Both are orthonormal, as AutoCAD's
        /// coordinate systems are, so the inverse of "from" is its transpose.
        /// </summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
                                                     Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            Matrix3d to = new Matrix3d(new double[] {
                toXAxis.X, toYAxis.X, toZAxis.X, toOrigin.X,
                toXAxis.Y, toYAxis.Y, toZAxis.Y, toOrigin.Y,
                toXAxis.Z, toYAxis.Z, toZAxis.Z, toOrigin.Z,
                0, 0, 0, 1 });
            Vector3d o = fromOrigin.GetAsVector();
            // The transpose is taken as the inverse, so axes that are not orthonormal give a
            // different result from AutoCAD, which maps any independent axes.
            Matrix3d fromInverse = new Matrix3d(new double[] {
                fromXAxis.X, fromXAxis.Y, fromXAxis.Z, -fromXAxis.DotProduct(o),
                fromYAxis.X, fromYAxis.Y, fromYAxis.Z, -fromYAxis.DotProduct(o),
                fromZAxis.X, fromZAxis.Y, fromZAxis.Z, -fromZAxis.DotProduct(o),
                0, 0, 0, 1 });
            return to * fromInverse;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(double x, double y, double z, double w) =>
            new Point3d(this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
                        this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
                        this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);
    }
}
