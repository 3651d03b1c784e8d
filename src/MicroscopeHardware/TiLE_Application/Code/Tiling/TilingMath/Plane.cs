/*
 * Interpolates a height at any (x, y) from three known points. The constructor turns the two edges
 * from the first point into a normal vector by cross product, and GetZ solves the plane equation
 * for z; all values are in meters.
 */
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
    // The plane through three points at their heights, for working distance interpolation.
    public class Plane
    {
        private readonly double x1, y1, z1;
        private readonly double normalX, normalY, normalZ;

        public Plane(PointLength p1, Length z1, PointLength p2, Length z2, PointLength p3, Length z3)
        {
            x1 = p1.X.GetValue(LinearUnit.Meters);
            y1 = p1.Y.GetValue(LinearUnit.Meters);
            this.z1 = z1.GetValue(LinearUnit.Meters);
            double ux = p2.X.GetValue(LinearUnit.Meters) - x1, uy = p2.Y.GetValue(LinearUnit.Meters) - y1, uz = z2.GetValue(LinearUnit.Meters) - this.z1;
            double vx = p3.X.GetValue(LinearUnit.Meters) - x1, vy = p3.Y.GetValue(LinearUnit.Meters) - y1, vz = z3.GetValue(LinearUnit.Meters) - this.z1;
            // Cross product of the edges u and v. Three collinear points give a zero normal.
            normalX = uy * vz - uz * vy;
            normalY = uz * vx - ux * vz;
            normalZ = ux * vy - uy * vx;
        }

        public Length GetZ(PointLength p)
        {
            double dx = p.X.GetValue(LinearUnit.Meters) - x1, dy = p.Y.GetValue(LinearUnit.Meters) - y1;
            // Solves normal·(p − p1, z − z1) = 0 for z. With points (0,0,1), (1,0,2) and (0,1,3),
            // the normal is (−1,−2,1), and GetZ at (1,1) gives 1 − (−1 − 2)/1 = 4. When normalZ is
            // 0, the double division yields Infinity or NaN.
            return new Length(z1 - (normalX * dx + normalY * dy) / normalZ, LinearUnit.Meters);
        }
    }
}
