/*
 * Builds 4x4 transforms from translations, scales, quaternions and XYZ Euler angles, then combines
 * them by multiplication and inverts them. Each value wraps a row-major array of 16 doubles that
 * no member writes after construction, so products and inverses always return new arrays. Points
 * are columns, so in a * b the matrix b acts first, which Euler relies on to turn about X before
 * Z.
 */
namespace Ralmetec.MaxReader;

/// <summary>A 4x4 matrix, row by row; points are columns, so <c>M * p</c> moves p.</summary>
internal readonly struct Mat4
{
    /// <summary>
    /// Holds 16 entries, with entry (r, c) at index 4 * r + c.
    /// </summary>
    private readonly double[] _m;

    private Mat4(double[] m) => _m = m;

    public double this[int r, int c] => _m[4 * r + c];

    public static Mat4 Identity() => new([1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);

    public static Mat4 Translation(double x, double y, double z) => new([1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z, 0, 0, 0, 1]);

    public static Mat4 Scale(double x, double y, double z) => new([x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1]);

    /// <summary>The rotation of a quaternion; one of zero length rotates nothing.</summary>
    public static Mat4 Rotation(double w, double x, double y, double z)
    {
        double n = Math.Sqrt(w * w + x * x + y * y + z * z);
        // A zero, infinite or NaN length gives the identity rather than dividing by it; for
        // example (0, 0, 0, 0) rotates nothing.
        if (n == 0 || !double.IsFinite(n)) return Identity();
        // Normalising means a quaternion that is not unit length still gives a pure rotation: (2,
        // 0, 0, 0) becomes (1, 0, 0, 0), the identity, not a scale by 4.
        w /= n; x /= n; y /= n; z /= n;
        return new([
            1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y), 0,
            2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x), 0,
            2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y), 0,
            0, 0, 0, 1]);
    }

    /// <summary>Euler XYZ angles in radians: about X first, then Y, then Z.</summary>
    public static Mat4 Euler(double x, double y, double z)
    {
        double cx = Math.Cos(x), sx = Math.Sin(x), cy = Math.Cos(y), sy = Math.Sin(y), cz = Math.Cos(z), sz = Math.Sin(z);
        var rx = new Mat4([1, 0, 0, 0, 0, cx, -sx, 0, 0, sx, cx, 0, 0, 0, 0, 1]);
        var ry = new Mat4([cy, 0, sy, 0, 0, 1, 0, 0, -sy, 0, cy, 0, 0, 0, 0, 1]);
        var rz = new Mat4([cz, -sz, 0, 0, sz, cz, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
        // rx is rightmost, so it meets the point first: the result is rz * (ry * (rx * p)).
        return rz * ry * rx;
    }

    public static Mat4 operator *(Mat4 a, Mat4 b)
    {
        var m = new double[16];
        // Each cell is row r of a dotted with column c of b; the new array starts at zero, so +=
        // builds the sum.
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                for (int k = 0; k < 4; k++)
                    m[4 * r + c] += a[r, k] * b[k, c];
        return new(m);
    }

    /// <summary>The determinant of the upper 3x3: negative when the matrix mirrors.</summary>
    public double Det3() =>
        this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1])
        - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
        + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);

    /// <summary>The inverse by Gauss-Jordan elimination; a singular matrix gives the identity.</summary>
    public Mat4 Inverse()
    {
        var a = (double[])_m.Clone();
        var inv = (double[])Identity()._m.Clone();
        for (int c = 0; c < 4; c++)
        {
            // Partial pivoting picks the largest magnitude at or below row c, which keeps
            // round-off small.
            int pivot = c;
            for (int r = c + 1; r < 4; r++)
                if (Math.Abs(a[4 * r + c]) > Math.Abs(a[4 * pivot + c])) pivot = r;
            // A column with no usable pivot means the matrix is singular, so Scale(0, 1, 1)
            // inverts to the identity.
            if (Math.Abs(a[4 * pivot + c]) < 1e-300) return Identity();
            // Every row swap and scaling on a is repeated on inv, so inv records the same row
            // operations applied to the identity.
            for (int k = 0; k < 4; k++)
            {
                (a[4 * c + k], a[4 * pivot + k]) = (a[4 * pivot + k], a[4 * c + k]);
                (inv[4 * c + k], inv[4 * pivot + k]) = (inv[4 * pivot + k], inv[4 * c + k]);
            }
            double d = a[4 * c + c];
            for (int k = 0; k < 4; k++) { a[4 * c + k] /= d; inv[4 * c + k] /= d; }
            // Clears column c in every other row, above as well as below, so after four columns a
            // is the identity and inv is the inverse.
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = a[4 * r + c];
                for (int k = 0; k < 4; k++) { a[4 * r + k] -= f * a[4 * c + k]; inv[4 * r + k] -= f * inv[4 * c + k]; }
            }
        }
        return new(inv);
    }
}
