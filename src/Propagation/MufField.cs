using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace FT710Remote.Propagation;

/// <summary>
/// A scalar MUF field built from the world map's own contour levels.
/// </summary>
/// <remarks>
/// The field is reconstructed on a one-degree lattice from the contour
/// polylines. Between two levels it blends by distance to each curve, so a
/// path gets a smooth frequency curve instead of a staircase; beyond the
/// outermost curves it eases toward the neighbouring band.
/// </remarks>
public sealed class MufField
{
    public const int Columns = 360;
    public const int Rows = 181;
    private readonly float[] _mhz;

    private MufField(float[] mhz) => _mhz = mhz;

    /// <summary>MUF at a point, bilinearly interpolated from the lattice.</summary>
    public double At(double lat, double lon)
    {
        // Row 0 is latitude 90 and row 180 is latitude -90; latitude is clamped into that range
        // first.
        var row = Math.Clamp(90 - lat, 0, 180);
        // The double modulo wraps negative longitudes, so -190 maps to column 350 and the date
        // line needs no special case.
        var col = ((lon + 180) % 360 + 360) % 360;
        // r0 is capped at Rows - 2, so at the south pole (row 180) r0 is 179 and v is 1, which
        // picks the last row.
        var r0 = Math.Min((int)row, Rows - 2);
        var c0 = (int)col % Columns;
        // Column 359 interpolates with column 0, across the seam.
        var c1 = (c0 + 1) % Columns;
        var v = row - r0;
        var u = col - Math.Floor(col);
        var top = _mhz[r0 * Columns + c0] * (1 - u) + _mhz[r0 * Columns + c1] * u;
        var bottom = _mhz[(r0 + 1) * Columns + c0] * (1 - u) + _mhz[(r0 + 1) * Columns + c1] * u;
        return top * (1 - v) + bottom * v;
    }

    /// <summary>Builds the field, or null if the map has no contour data.</summary>
    public static MufField? Build(IReadOnlyList<MufContour> contours)
    {
        // Levels are sorted by frequency because Value assumes that index order is frequency
        // order.
        var levels = contours
            .Where(c => c.Lines.Count > 0)
            .OrderBy(c => c.Mhz)
            .Select(c => new Level(c))
            .Where(l => l.Count > 0)
            .ToArray();
        if (levels.Length == 0)
        {
            return null;
        }

        // Whether MUF rises toward the left side of the curves' segments.
        var higherOnLeft = HigherOnLeft(levels);

        // Frequencies beyond the outermost curves run toward the neighbouring
        // band rather than stopping at the edge of the data.
        var floor = NextBand(levels[0].Mhz, -1) ?? Math.Max(1.5, levels[0].Mhz - 3);
        // Without a higher band the ceiling is set 4 MHz above the top level, and the floor is set
        // 3 MHz below the bottom one, with a minimum of 1.5 MHz.
        var higher = NextBand(levels[levels.Length - 1].Mhz, +1)
                     ?? levels[^1].Mhz + 4;

        var mhz = new float[Columns * Rows];
        var above = new bool[levels.Length];
        var distance = new double[levels.Length];
        for (var row = 0; row < Rows; row++)
        {
            var lat = 90 - row;
            for (var col = 0; col < Columns; col++)
            {
                var lon = col - 180;
                var dir = Unit(lat, lon);
                for (var i = 0; i < levels.Length; i++)
                {
                    (distance[i], above[i]) = levels[i].Nearest(dir, lat);
                    // This flips each side flag when MUF rises to the right, so that true always
                    // means the higher side.
                    above[i] = above[i] == higherOnLeft;   // reorient to the left foot
                }
                mhz[row * Columns + col] =
                    (float)Value(levels, above, distance, floor, higher);
            }
        }
        return new MufField(mhz);
    }

    private static double Value(
        Level[] levels, bool[] above, double[] distance, double floor, double ceiling)
    {
        // Pick the split between levels that contradicts the fewest curves'
        // sides, weighting nearer curves more.
        var n = levels.Length;
        // For split k, levels below k should have the point on their higher side and the rest on
        // their lower side; each curve that disagrees adds 1/(distance + 0.01), so nearer curves
        // weigh more.
        var split = 0;
        var bestCost = double.MaxValue;
        for (var k = 0; k <= n; k++)
        {
            var cost = 0.0;
            for (var i = 0; i < n; i++)
            {
                if ((i < k) != above[i])
                {
                    cost += 1.0 / (distance[i] + 0.01);
                }
            }
            if (cost < bestCost)
            {
                bestCost = cost;
                split = k;
            }
        }
        if (split == 0)
        {
            // Beyond the lowest curve the value eases toward the floor and reaches 90% of the gap
            // far away; at distance 0.12 rad it has covered about 57% of the gap.
            return levels[0].Mhz - 0.9 * (levels[0].Mhz - floor)
                   * (1 - Math.Exp(-distance[0] / 0.12));
        }
        if (split == n)
        {
            return levels[^1].Mhz + 0.9 * (ceiling - levels[^1].Mhz)
                   * (1 - Math.Exp(-distance[^1] / 0.12));
        }
        var a = levels[split - 1].Mhz;
        var b = levels[split].Mhz;
        var da = distance[split - 1];
        var db = distance[split];
        // The value is linear in the share of distance to the lower curve: with a=7, b=10, da=0.1
        // and db=0.2 it gives 8 MHz.
        return a + (b - a) * da / Math.Max(1e-9, da + db);
    }

    /// <summary>
    /// The 0.35 MHz margin skips a band level that almost equals the contour itself.
    /// </summary>
    private static double? NextBand(double mhz, int direction) => direction < 0
        ? MufMapData.BandLevels.Select(b => b.Item1).Where(l => l < mhz - 0.35).Select(l => (double?)l).LastOrDefault()
        : MufMapData.BandLevels.Select(b => b.Item1).Where(l => l > mhz + 0.35).Select(l => (double?)l).FirstOrDefault();

    /// <summary>
    /// Whether MUF rises toward the left foot of level sets' segments.
    /// </summary>
    private static bool HigherOnLeft(Level[] levels)
    {
        if (levels.Length < 2)
        {
            return true;
        }
        var votes = 0;
        for (var i = 0; i < levels.Length; i++)
        {
            // Every fifth vertex is sampled to keep this vote cheap; a single level has no
            // neighbour to compare against, so it defaults to true.
            for (var p = 0; p < levels[i].Count; p += 5)
            {
                var point = levels[i].Point(p);
                var left = levels[i].LeftNormal(p);
                for (var step = -1; step <= 1; step += 2)
                {
                    // Step off the curve to each side and ask which other
                    // level lies nearest there.
                    var sample = point + left * (0.03 * step);
                    sample.Normalize();
                    var lat = Math.Asin(Math.Clamp(sample.Y, -1, 1)) * 180d / Math.PI;
                    var (best, above) = (double.MaxValue, 0.0);
                    for (var j = 0; j < levels.Length; j++)
                    {
                        if (j == i)
                        {
                            continue;
                        }
                        var (d, _) = levels[j].Nearest(sample, lat);
                        if (d < best)
                        {
                            (best, above) = (d, levels[j].Mhz);
                        }
                    }
                    votes += (above > levels[i].Mhz ? 1 : -1) * step;
                }
            }
        }
        return votes >= 0;
    }

    /// <summary>
    /// Unit vector to a point on the sphere.
    /// </summary>
    internal static Vector3D Unit(double lat, double lon)
    {
        var a = lat * Math.PI / 180;
        var b = lon * Math.PI / 180;
        return new Vector3D(
            Math.Cos(a) * Math.Sin(b), Math.Sin(a), Math.Cos(a) * Math.Cos(b));
    }

    /// <summary>
    /// One contour's polylines flattened for nearest-segment queries.
    /// </summary>
    private sealed class Level
    {
        private readonly Vector3D[] _points;
        private readonly int[] _line;
        private readonly int[] _byLat;
        private readonly double[] _lats;

        public double Mhz { get; }
        public int Count => _points.Length;

        public Vector3D Point(int i) => _points[i];

        /// <summary>
        /// Normal to the curve at a point, facing its left side.
        /// </summary>
        public Vector3D LeftNormal(int i)
        {
            // At the end of a stroke the point itself stands in for the missing neighbour, so the
            // tangent never reaches across into another stroke.
            var before = i > 0 && _line[i - 1] == _line[i] ? _points[i - 1] : _points[i];
            var after = i + 1 < _points.Length && _line[i + 1] == _line[i] ? _points[i + 1] : _points[i];
            var n = Vector3D.CrossProduct(_points[i], after - before);
            if (n.LengthSquared > 0)
            {
                n.Normalize();
            }
            return n;
        }

        public Level(MufContour contour)
        {
            Mhz = contour.Mhz;
            var points = new List<Vector3D>();
            var line = new List<int>();
            var lats = new List<double>();
            var id = 0;
            foreach (var stroke in contour.Lines.Where(l => l.Length > 1))
            {
                foreach (var point in stroke)
                {
                    points.Add(Unit(point.Y, point.X));
                    line.Add(id);
                    lats.Add(point.Y);
                }
                id++;
            }
            _points = points.ToArray();
            _line = line.ToArray();
            _byLat = Enumerable.Range(0, _points.Length)
                               .OrderBy(i => lats[i]).ToArray();
            _lats = _byLat.Select(i => lats[i]).ToArray();
        }

        /// <summary>
        /// Angular distance to the curve and whether the point lies on the
        /// left of the nearest segment.
        /// </summary>
        public (double Angle, bool Left) Nearest(Vector3D point, double lat)
        {
            // The complement of a negative BinarySearch result gives the insertion index, which
            // seeds the outward scan.
            var start = Array.BinarySearch(_lats, lat);
            if (start < 0)
            {
                start = ~start;
            }
            var bestDot = -2.0;
            var bestAngle = Math.PI;
            var best = -1;

            void Try(int i)
            {
                var dot = Vector3D.DotProduct(point, _points[i]);
                if (dot <= bestDot)
                {
                    return;
                }
                bestDot = dot;
                best = i;
                bestAngle = Math.Acos(Math.Clamp(dot, -1, 1));
            }

            // Points are sorted by latitude, and the latitude gap bounds the
            // angle, so the search widens only while a closer point can remain.
            var down = start - 1;
            var up = start;
            while (down >= 0 || up < _lats.Length)
            {
                var moved = false;
                // A latitude gap at least as wide as the best angle so far cannot hold a closer
                // vertex, so that direction stops.
                if (up < _lats.Length && (_lats[up] - lat) * Math.PI / 180 < bestAngle)
                {
                    Try(_byLat[up++]);
                    moved = true;
                }
                if (down >= 0 && (lat - _lats[down]) * Math.PI / 180 < bestAngle)
                {
                    Try(_byLat[down--]);
                    moved = true;
                }
                if (!moved)
                {
                    break;
                }
            }
            // An empty level reports pi (antipodal) and is never treated as the nearest curve.
            return best >= 0 ? Refine(point, best, bestAngle) : (Math.PI, false);
        }

        /// <summary>
        /// Distance to the segments either side of the nearest vertex, falling
        /// back to the vertex itself when the point is beyond both segments.
        /// </summary>
        private (double Angle, bool Left) Refine(Vector3D point, int i, double cornerAngle)
        {
            var best = double.MaxValue;
            var left = false;
            var normalSum = default(Vector3D);
            foreach (var j in new[] { i - 1, i + 1 })
            {
                if (j < 0 || j >= _points.Length || _line[j] != _line[i])
                {
                    continue;
                }
                var (from, to) = j >= i ? (_points[i], _points[j]) : (_points[j], _points[i]);
                var normal = Vector3D.CrossProduct(from, to);
                if (normal.LengthSquared < 1e-18)
                {
                    continue;
                }
                normal.Normalize();
                normalSum += normal;
                // Both triple-product tests hold only when the point projects inside the
                // great-circle arc from 'from' to 'to'.
                if (Vector3D.DotProduct(Vector3D.CrossProduct(from, point), normal) >= 0
                    && Vector3D.DotProduct(Vector3D.CrossProduct(point, to), normal) >= 0)
                {
                    var side = Vector3D.DotProduct(point, normal);
                    var angle = Math.Asin(Math.Min(1, Math.Abs(side)));
                    if (angle < best)
                    {
                        best = angle;
                        left = side > 0;
                    }
                }
            }
            return best < double.MaxValue
                ? (best, left)
                : (cornerAngle, Vector3D.DotProduct(point, normalSum) > 0);
        }
    }
}
