// Stand-in for the maker's Rendario.Types library: values with their units, as the engine and TilingMath use them.
// Every unit that its callers name is the SI one, so a value is kept as it is given.
namespace Rendario.Types
{
    public enum LinearUnit { Meters }
    public enum AngleUnit { Radians }
    public enum VoltUnit { Volts }
    public enum AmpereUnit { Ampere }
    public enum TimeUnit { Seconds }

    public abstract class Measure<TUnit>
    {
        protected readonly double value;

        protected Measure(double value, TUnit unit)
        {
            this.value = value;
        }

        public double GetValue(TUnit unit)
        {
            return value;
        }
    }

    public class Length : Measure<LinearUnit>
    {
        public Length(double value, LinearUnit unit) : base(value, unit) { }

        public static Length operator *(Length length, double factor)
        {
            return new Length(length.value * factor, LinearUnit.Meters);
        }

        public static Length operator /(Length length, double divisor)
        {
            return new Length(length.value / divisor, LinearUnit.Meters);
        }
    }

    public class Angle : Measure<AngleUnit>
    {
        public Angle(double value, AngleUnit unit) : base(value, unit) { }

        public static Angle operator +(Angle a, Angle b)
        {
            return new Angle(a.value + b.value, AngleUnit.Radians);
        }
    }

    public class Volt : Measure<VoltUnit>
    {
        public Volt(double value, VoltUnit unit) : base(value, unit) { }
    }

    public class Ampere : Measure<AmpereUnit>
    {
        public Ampere(double value, AmpereUnit unit) : base(value, unit) { }
    }

    public class Dwell : Measure<TimeUnit>
    {
        public Dwell(double value, TimeUnit unit) : base(value, unit) { }
    }

    public class PointLength
    {
        public PointLength(double x, double y, LinearUnit unit)
        {
            X = new Length(x, unit);
            Y = new Length(y, unit);
        }

        public Length X { get; private set; }
        public Length Y { get; private set; }
    }

    public class PointVolt
    {
        public PointVolt(double x, double y, VoltUnit unit)
        {
            X = new Volt(x, unit);
            Y = new Volt(y, unit);
        }

        public Volt X { get; private set; }
        public Volt Y { get; private set; }
    }
}
