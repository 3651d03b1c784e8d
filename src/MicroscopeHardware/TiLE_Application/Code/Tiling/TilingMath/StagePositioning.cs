/*
 * The constructor computes a column step vector and a row step vector in meters once. GetPosition
 * then adds column times the column step and row times the row step to the top-left origin.
 * CenterToTopLeft uses the same Step function to move back half the grid's span from a centre
 * point, so the two agree. It does not apply stage correction, which changes only the steps of an
 * instance.
 */
using System;
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
    // The stage position of every tile of a grid. A step is the tile size less its overlap; at zero rotation
    // columns go to +X and rows to -Y, and the step vectors turn counter-clockwise with the rotation.
    public class StagePositioning
    {
        private readonly PointLength originTopLeft;
        private readonly double[] columnStep;
        private readonly double[] rowStep;

        public StagePositioning(PointLength originTopLeft, Length tileWidth, Length tileHeight, double overlapHorizontal, double overlapVertical,
                                bool stageCorrectionEnabled, double stageCorrectionX, double stageCorrectionY, Angle rotation)
        {
            this.originTopLeft = originTopLeft;
            columnStep = Step(tileWidth, overlapHorizontal, rotation, false);
            rowStep = Step(tileHeight, overlapVertical, rotation, true);
            if (stageCorrectionEnabled)
            {
                // Correction scales components, not the whole vector: the X parts by
                // stageCorrectionX and the Y parts by stageCorrectionY.
                columnStep = new[] { columnStep[0] * stageCorrectionX, columnStep[1] * stageCorrectionY };
                rowStep = new[] { rowStep[0] * stageCorrectionX, rowStep[1] * stageCorrectionY };
            }
        }

        public static PointLength CenterToTopLeft(PointLength center, uint columns, Length tileWidth, double overlapHorizontal,
                                                  uint rows, Length tileHeight, double overlapVertical, Angle rotation)
        {
            // Moves back half the span: 3 columns give −1 column step, and 4 columns give −1.5, so
            // the middle of the grid lands on the centre.
            return Offset(center, Step(tileWidth, overlapHorizontal, rotation, false), -(columns - 1) / 2.0,
                          Step(tileHeight, overlapVertical, rotation, true), -(rows - 1) / 2.0);
        }

        public PointLength GetPosition(uint row, uint column)
        {
            return Offset(originTopLeft, columnStep, column, rowStep, row);
        }

        private static PointLength Offset(PointLength start, double[] columnStep, double columns, double[] rowStep, double rows)
        {
            return new PointLength(start.X.GetValue(LinearUnit.Meters) + columns * columnStep[0] + rows * rowStep[0],
                                   start.Y.GetValue(LinearUnit.Meters) + columns * columnStep[1] + rows * rowStep[1], LinearUnit.Meters);
        }

        private static double[] Step(Length tileSize, double overlap, Angle rotation, bool isRowStep)
        {
            // A 100 µm tile with 10 percent overlap gives a step of 90 µm.
            double step = tileSize.GetValue(LinearUnit.Meters) * (1 - overlap / 100);
            double angle = rotation.GetValue(AngleUnit.Radians);
            // At 90° the column step becomes (0, step) and the row step becomes (step, 0); at 0°
            // they are (step, 0) and (0, −step).
            return isRowStep ? new[] { step * Math.Sin(angle), -step * Math.Cos(angle) } : new[] { step * Math.Cos(angle), step * Math.Sin(angle) };
        }
    }
}
