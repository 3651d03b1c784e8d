// Stand-in for the maker's Rendario.Common libraries: the beam types and the SI quantities that the SAL layer takes.
namespace Rendario.Common.Metadata
{
    public enum BeamType { Unknown, Electron, Ion }
}

namespace Rendario.Common.Quantities
{
    public abstract class Quantity
    {
        protected Quantity(double value)
        {
            Value = value;
        }

        public double Value { get; private set; }
    }

    public class Length : Quantity
    {
        public Length(double value) : base(value) { }
    }

    public class Voltage : Quantity
    {
        public Voltage(double value) : base(value) { }
    }

    public class Current : Quantity
    {
        public Current(double value) : base(value) { }
    }

    public class Time : Quantity
    {
        public Time(double value) : base(value) { }
    }

    public class Angle : Quantity
    {
        public Angle(double value) : base(value) { }

        public static explicit operator Angle(Rendario.Types.Angle angle)
        {
            return new Angle(angle.GetValue(Rendario.Types.AngleUnit.Radians));
        }

        public static explicit operator Rendario.Types.Angle(Angle angle)
        {
            return new Rendario.Types.Angle(angle.Value, Rendario.Types.AngleUnit.Radians);
        }
    }

    public class Point<T>
    {
        public Point() { }

        public Point(T x, T y)
        {
            X = x;
            Y = y;
        }

        public T X { get; set; }
        public T Y { get; set; }
    }
}
