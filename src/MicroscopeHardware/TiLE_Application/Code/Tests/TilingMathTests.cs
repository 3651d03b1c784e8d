/*
 * Tests StagePositioning and Plane against hand-worked micrometre and millimetre values.
 * Micrometers builds lengths from µm, since the types hold metres, and AssertAt converts results
 * back to µm for comparison.
 */
using System;
using Rendario.Applications.Common.TilingMath;
using Rendario.Types;
using Xunit;

namespace RENDARIO.Applications.TiLE.Tests
{
    public class TilingMathTests
    {
        private static Length Micrometers(double value)
        {
            return new Length(value * 1e-6, LinearUnit.Meters);
        }

        private static void AssertAt(PointLength position, double x, double y)
        {
            // Compares in micrometres to six decimals, which is a tolerance of about one
            // picometre.
            Assert.Equal(x, position.X.GetValue(LinearUnit.Meters) * 1e6, 6);
            Assert.Equal(y, position.Y.GetValue(LinearUnit.Meters) * 1e6, 6);
        }

        [Theory]
        [InlineData(0.0, 90.0, 0.0, 0.0, -67.5)]
        [InlineData(Math.PI / 2, 0.0, 90.0, 67.5, 0.0)]
        public void MiddleTileOfAnOddGridSitsAtTheCentreWithItsNeighboursOneStepAway(double rotation, double columnX, double columnY, double rowX, double rowY)
        {
            var angle = new Angle(rotation, AngleUnit.Radians);
            // Centre (10, 20) µm in a 3 by 3 grid of 100 by 75 µm tiles. The expected steps are 90
            // µm = 100 × 0.9 and 67.5 µm = 75 × 0.9. At rotation 0 the next column lies 90 µm
            // along +X and the next row 67.5 µm along −Y; at π/2 these turn to +Y and +X.
            var topLeft = StagePositioning.CenterToTopLeft(new PointLength(10e-6, 20e-6, LinearUnit.Meters), 3, Micrometers(100), 10, 3, Micrometers(75), 10, angle);
            var positioning = new StagePositioning(topLeft, Micrometers(100), Micrometers(75), 10, 10, false, 0, 0, angle);
            // Index 1 is the middle of the indices 0 to 2, so tile (1, 1) must land on the given
            // centre.
            AssertAt(positioning.GetPosition(1, 1), 10, 20);
            AssertAt(positioning.GetPosition(1, 2), 10 + columnX, 20 + columnY);
            AssertAt(positioning.GetPosition(2, 1), 10 + rowX, 20 + rowY);
        }

        [Fact]
        public void StageCorrectionScalesTheSteps()
        {
            var positioning = new StagePositioning(new PointLength(0, 0, LinearUnit.Meters), Micrometers(100), Micrometers(75), 10, 10,
                                                   true, 1.1, 0.9, new Angle(0, AngleUnit.Radians));
            // From a top-left of (0, 0), tile (1, 1) is one step each way, scaled by the
            // corrections: 90 × 1.1 = 99 µm in X and −67.5 × 0.9 = −60.75 µm in Y.
            AssertAt(positioning.GetPosition(1, 1), 99, -60.75);
        }

        [Fact]
        public void PlaneGivesEachReferenceItsHeightAndInterpolatesBetweenThem()
        {
            var p1 = new PointLength(0, 0, LinearUnit.Meters);
            var p2 = new PointLength(1e-3, 0, LinearUnit.Meters);
            var p3 = new PointLength(0, 2e-3, LinearUnit.Meters);
            // The slopes are (4.1 − 4) / 1 = 0.1 along x and (3.8 − 4) / 2 = −0.1 along y, so at
            // (1, 2) mm the height is 4 + 0.1 − 0.2 = 3.9 mm.
            var plane = new Plane(p1, new Length(4e-3, LinearUnit.Meters), p2, new Length(4.1e-3, LinearUnit.Meters), p3, new Length(3.8e-3, LinearUnit.Meters));
            Assert.Equal(4e-3, plane.GetZ(p1).GetValue(LinearUnit.Meters), 12);
            Assert.Equal(4.1e-3, plane.GetZ(p2).GetValue(LinearUnit.Meters), 12);
            Assert.Equal(3.8e-3, plane.GetZ(p3).GetValue(LinearUnit.Meters), 12);
            Assert.Equal(3.9e-3, plane.GetZ(new PointLength(1e-3, 2e-3, LinearUnit.Meters)).GetValue(LinearUnit.Meters), 12);
        }
    }
}
