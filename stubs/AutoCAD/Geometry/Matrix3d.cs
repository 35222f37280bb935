// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): a 4x4 transformation matrix.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Matrix3d
{
    // Row-major; null stands for the identity, so default(Matrix3d) is the identity.
    private readonly double[]? _m;

    private Matrix3d(double[] m) => _m = m;

    private double this[int row, int column] => _m?[row * 4 + column] ?? (row == column ? 1 : 0);

    public static Matrix3d Identity => default;

    public static Matrix3d Displacement(Vector3d vector) => Affine(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, vector);

    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var (x, y) = Vector3d.Basis(normal);
        return Affine(x, y, normal.GetNormal(), default);
    }

    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var k = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle);
        // Rodrigues' formula; the centre stays in place.
        Vector3d Turn(Vector3d v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        var o = center - Point3d.Origin;
        return Affine(Turn(Vector3d.XAxis), Turn(Vector3d.YAxis), Turn(Vector3d.ZAxis), o - Turn(o));
    }

    private static Matrix3d Affine(Vector3d x, Vector3d y, Vector3d z, Vector3d t) =>
        new(new[] { x.X, y.X, z.X, t.X, x.Y, y.Y, z.Y, t.Y, x.Z, y.Z, z.Z, t.Z, 0, 0, 0, 1 });

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                for (var k = 0; k < 4; k++) m[r * 4 + c] += a[r, k] * b[k, c];
        return new Matrix3d(m);
    }

    public Matrix3d Inverse()
    {
        // Gauss-Jordan elimination with partial pivoting on [M | I].
        var a = new double[4, 8];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++) a[r, c] = this[r, c];
            a[r, 4 + r] = 1;
        }
        for (var col = 0; col < 4; col++)
        {
            var p = col;
            for (var r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[p, col])) p = r;
            if (Math.Abs(a[p, col]) < 1e-300) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            for (var c = 0; c < 8; c++) (a[col, c], a[p, c]) = (a[p, c], a[col, c]);
            var d = a[col, col];
            for (var c = 0; c < 8; c++) a[col, c] /= d;
            for (var r = 0; r < 4; r++)
            {
                if (r == col || a[r, col] == 0) continue;
                var f = a[r, col];
                for (var c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
            }
        }
        var m = new double[16];
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++) m[r * 4 + c] = a[r, 4 + c];
        return new Matrix3d(m);
    }

    internal Point3d Apply(Point3d p) => new(
        this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
        this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
        this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);
}
