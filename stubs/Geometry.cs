// Stand-in for the CAD host's API (Autodesk.AutoCAD.Geometry): only the members the plug-in calls,
// plus internal helpers the stand-in itself uses. Written from the callers; does the real maths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));

        public override string ToString() => Fmt.Tuple(X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y) + (Z - point.Z) * (Z - point.Z));

        internal Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);

        public override string ToString() => Fmt.Tuple(X, Y, Z);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        public override string ToString() => Fmt.Tuple(X, Y);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }

        public override string ToString() => Fmt.Tuple(X, Y, Z);
    }

    /// <summary>A 4x4 matrix acting on column vectors; a product applies its right factor first.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        private Matrix3d(double[] m)
        {
            _m = m;
        }

        private double[] M => _m ?? Identity._m;

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d vector)
        {
            return new Matrix3d(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });
        }

        /// <summary>Rotation by angle (counter-clockwise, radians) about an axis through a centre.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double len = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1
            });
            return Displacement(new Vector3d(center.X, center.Y, center.Z)) * r * Displacement(new Vector3d(-center.X, -center.Y, -center.Z));
        }

        public static Matrix3d Scaling(double scaleAll, Point3d center)
        {
            double k = 1 - scaleAll;
            return new Matrix3d(new double[] { scaleAll, 0, 0, k * center.X, 0, scaleAll, 0, k * center.Y, 0, 0, scaleAll, k * center.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] p = a.M, q = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r[i * 4 + j] += p[i * 4 + k] * q[k * 4 + j];
                    }
                }
            }
            return new Matrix3d(r);
        }

        /// <summary>Applies the matrix to (x, y, z, w): w = 1 for a point, 0 for a direction.</summary>
        internal Point3d Apply(double x, double y, double z, double w)
        {
            double[] m = M;
            return new Point3d(m[0] * x + m[1] * y + m[2] * z + m[3] * w,
                               m[4] * x + m[5] * y + m[6] * z + m[7] * w,
                               m[8] * x + m[9] * y + m[10] * z + m[11] * w);
        }

        /// <summary>Length of the image of the unit X direction (the scale of a uniform transform).</summary>
        internal double ScaleFactor
        {
            get
            {
                Point3d d = Apply(1, 0, 0, 0);
                return Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            }
        }

        /// <summary>Angle in the XY plane of the image of the unit X direction.</summary>
        internal double RotationAngle
        {
            get
            {
                Point3d d = Apply(1, 0, 0, 0);
                return Math.Atan2(d.Y, d.X);
            }
        }
    }

    public class Point3dCollection : IEnumerable
    {
        private readonly List<Point3d> _items = new List<Point3d>();

        public int Count => _items.Count;

        public Point3d this[int index] => _items[index];

        public int Add(Point3d value)
        {
            _items.Add(value);
            return _items.Count - 1;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class IntegerCollection
    {
    }

    internal static class Fmt
    {
        internal static string Tuple(params double[] values)
        {
            var parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parts[i] = (Math.Round(values[i], 6) + 0.0).ToString(CultureInfo.InvariantCulture);
            }
            return "(" + string.Join(",", parts) + ")";
        }
    }
}
