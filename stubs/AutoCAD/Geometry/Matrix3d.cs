// A stand-in for AutoCAD: only what the plug-in calls, written from its callers.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 4x4 affine transform, stored row by row.</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    private readonly double[]? _m;

    public Matrix3d(double[] values)
    {
        _m = (double[])values.Clone();
    }

    private double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

    public static Matrix3d Identity => default;

    public static Matrix3d Displacement(Vector3d v) => new([1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1]);

    public static Matrix3d Scaling(double scale, Point3d center) =>
        Displacement(center - Point3d.Origin) * new Matrix3d([scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, 1]) * Displacement(Point3d.Origin - center);

    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis / axis.Length;
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var rotation = new Matrix3d([
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1]);
        return Displacement(center - Point3d.Origin) * rotation * Displacement(Point3d.Origin - center);
    }

    /// <summary>Reflection in the plane through the line that holds the line's direction and the Z axis.</summary>
    public static Matrix3d Mirroring(Line3d line)
    {
        var d = line.Direction;
        var n = new Vector3d(-d.Y, d.X, 0);
        n /= n.Length;
        var p = line.PointOnLine;
        var reflection = new Matrix3d([
            1 - 2 * n.X * n.X, -2 * n.X * n.Y, 0, 0,
            -2 * n.X * n.Y, 1 - 2 * n.Y * n.Y, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1]);
        return Displacement(p - Point3d.Origin) * reflection * Displacement(Point3d.Origin - p);
    }

    /// <summary>Maps a plane's coordinates (origin, axes from the arbitrary-axis rule on the normal) to world.</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

    internal static Matrix3d PlaneToWorld(Plane plane)
    {
        var (x, y, z) = plane.Axes();
        var o = plane.PointOnPlane;
        return new Matrix3d([x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1]);
    }

    public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

    /// <summary>Where the transform puts the world origin and axes.</summary>
    public CoordinateSystem3d CoordinateSystem3d =>
        new(Apply(Vector3d.XAxis));

    /// <summary>The sixteen elements, row by row.</summary>
    public double[] ToArray()
    {
        var values = new double[16];
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) values[r * 4 + c] = this[r, c];
        return values;
    }

    /// <summary>Equal within 1e-10 in every element.</summary>
    public bool IsEqualTo(Matrix3d matrix)
    {
        // The tolerance here is fixed at 1e-10 per element, while AutoCAD's IsEqualTo also has an
        // overload that takes a Tolerance.
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (Math.Abs(this[r, c] - matrix[r, c]) > 1e-10) return false;
        return true;
    }

    public Matrix3d Inverse()
    {
        // Gauss-Jordan elimination on the 4x4 matrix.
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
            a[r, r + 4] = 1;
        }
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            if (a[pivot, col] == 0) throw new InvalidOperationException("The matrix is singular.");
            for (int c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
            double f = a[col, col];
            for (int c = 0; c < 8; c++) a[col, c] /= f;
            for (int r = 0; r < 4; r++)
            {
                if (r == col || a[r, col] == 0) continue;
                double g = a[r, col];
                for (int c = 0; c < 8; c++) a[r, c] -= g * a[col, c];
            }
        }
        var m = new double[16];
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r * 4 + c] = a[r, c + 4];
        return new Matrix3d(m);
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

    internal Vector3d Apply(Vector3d v) => new(
        this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
        this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
        this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);

    /// <summary>The determinant of the linear part: negative for a mirroring.</summary>
    internal double Determinant =>
        this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
        - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
        + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);

    /// <summary>The scale the transform gives to lengths in its XY plane.</summary>
    internal double UniformScale => Apply(Vector3d.XAxis).Length;

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r * 4 + c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return new Matrix3d(m);
    }

    public bool Equals(Matrix3d other)
    {
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (this[r, c] != other[r, c]) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Matrix3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(this[0, 0], this[0, 3], this[1, 3], this[2, 3]);
}
