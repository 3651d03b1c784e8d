// Stand-in for the maker's SAL layer (Rendario.Applications.SAL): a plain simulated microscope, not a device.
// Each control keeps the value it is told and answers from it; the stage keeps the position it reached;
// a grab takes as long as the scan and gives a blank image of the requested resolution. Stage moves, grabs and auto functions are logged.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Applications.SAL.Positioning;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Logging;

namespace Rendario.Applications.SAL
{
    public class SALConfiguration
    {
        public static SALConfiguration CreateFromXMLFile(string path)
        {
            XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            return new SALConfiguration();
        }
    }

    public interface IMicroscope
    {
        PositioningControl Positioning { get; }
        Beams Beams { get; }
        ImagingControl Imaging { get; }
        AutoFunctions AutoFunctions { get; }
    }

    public class Microscope : IMicroscope
    {
        private static readonly Microscope simulated = new Microscope();

        public static SALConfiguration Config { get; set; }

        public static IMicroscope GetMicroscopeInterface()
        {
            return simulated;
        }

        public PositioningControl Positioning { get; } = new PositioningControl();
        public Beams Beams { get; } = new Beams();
        public ImagingControl Imaging { get; } = new ImagingControl();
        public AutoFunctions AutoFunctions { get; } = new AutoFunctions();

        internal static void WriteLog(string format, params object[] args)
        {
            Log.Write(string.Format(format, args), LogSeverity.Information, "Microscope", "SAL");
        }
    }

    public class Position
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Z { get; set; }
        public Angle R { get; set; }
        public Angle AT { get; set; }
    }

    public enum ElectronBeamLensMode { Standard, Immersion }

    public class LensModeControl
    {
        public bool IsAvailable { get { return true; } }
        public ElectronBeamLensMode LensMode { get; set; }
    }

    public class Beam
    {
        public Property<bool> BeamIsOn { get; } = new Property<bool>();
        public Property<Point<Length>> BeamShift { get; } = new Property<Point<Length>>();
        public Property<Point<Voltage>> Stigmator { get; } = new Property<Point<Voltage>>();
        public Property<Voltage> HighVoltage { get; } = new Property<Voltage>();
        public Property<Current> BeamCurrent { get; } = new Property<Current>();
        public Property<Length> HorizontalFieldWidth { get; } = new Property<Length>();
        public WorkingDistanceProperty WorkingDistance { get; } = new WorkingDistanceProperty();
        public Property<Angle> ScanRotation { get; } = new Property<Angle>(new Angle(0.0));
    }

    public class ElectronBeam : Beam
    {
        public LensModeControl LensModeControl { get; } = new LensModeControl();
    }

    public class Beams
    {
        private readonly Beam ionBeam = new Beam();

        public ElectronBeam ElectronBeam { get; } = new ElectronBeam();

        public Beam this[BeamType beamType]
        {
            get { return beamType == BeamType.Ion ? ionBeam : ElectronBeam; }
        }
    }

    public class AutoFunction
    {
        private readonly string name;

        public AutoFunction(string name)
        {
            this.name = name;
        }

        public void Start(BeamType beamType)
        {
            Microscope.WriteLog("{0} ran with the {1} beam", name, beamType);
        }
    }

    public class AutoFunctions
    {
        public AutoFunction Autofocus { get; } = new AutoFunction("Auto focus");
        public AutoFunction AutoStigmation { get; } = new AutoFunction("Auto stigmation");
        public AutoFunction AutoContrastBrightness { get; } = new AutoFunction("Auto contrast and brightness");
    }
}

namespace Rendario.Applications.SAL.Infrastructure
{
    public class Property<T>
    {
        public Property(T value = default(T))
        {
            TargetValue = value;
        }

        public bool IsAvailable { get { return true; } }
        public bool IsControllable { get { return true; } }
        public T TargetValue { get; set; }
        public T ActualValue { get { return TargetValue; } }
    }

    public class WorkingDistanceProperty : Property<Length>
    {
        public Length TargetValueNoDegauss
        {
            set { TargetValue = value; }
        }
    }
}

namespace Rendario.Applications.SAL.Positioning
{
    public enum PositioningMoveMode { Absolute }
    public enum PositioningCoordinateSystem { Raw }

    [Flags]
    public enum StageAxisMask { None = 0, Z = 1, R = 2, AT = 4, All = Z | R | AT }

    public interface IPositioningOptions
    {
        Property<StageAxisMask> UnavailableAxes { get; }
        Property<StageAxisMask> WritableAxes { get; }
    }

    public class PositioningOptions : IPositioningOptions
    {
        public Property<StageAxisMask> UnavailableAxes { get; } = new Property<StageAxisMask>(StageAxisMask.None);
        public Property<StageAxisMask> WritableAxes { get; } = new Property<StageAxisMask>(StageAxisMask.All);
    }

    public class BeamTravel
    {
        private BeamType stageBeam = BeamType.Unknown;

        public bool IsAvailable { get { return true; } }

        public BeamType StageIsUnderWhichBeam()
        {
            return stageBeam;
        }

        public void MoveStageToUnderBeam(BeamType beamType)
        {
            stageBeam = beamType;
            Microscope.WriteLog("Stage moved under the {0} beam", beamType);
        }
    }

    public class PositioningControl
    {
        public BeamTravel BeamTravel { get; } = new BeamTravel();
        public IPositioningOptions PositioningOptions { get; } = new PositioningOptions();
        public Position StagePosition { get; } = new Position { X = new Length(0.0), Y = new Length(0.0), Z = new Length(0.0), R = new Angle(0.0), AT = new Angle(0.0) };

        public void Move(BeamType beamType, Position position, PositioningMoveMode moveMode, PositioningCoordinateSystem coordinateSystem)
        {
            StagePosition.X = position.X ?? StagePosition.X;
            StagePosition.Y = position.Y ?? StagePosition.Y;
            StagePosition.Z = position.Z ?? StagePosition.Z;
            StagePosition.R = position.R ?? StagePosition.R;
            StagePosition.AT = position.AT ?? StagePosition.AT;
            Microscope.WriteLog("Stage moved to X = {0:0.###} um, Y = {1:0.###} um, Z = {2:0.###} um, R = {3:0.###} rad, AT = {4:0.###} rad",
                StagePosition.X.Value * 1e6, StagePosition.Y.Value * 1e6, StagePosition.Z.Value * 1e6, StagePosition.R.Value, StagePosition.AT.Value);
        }
    }
}

namespace Rendario.Applications.SAL.Imaging
{
    public interface IImageDataSource
    {
        string Detector { get; }
        AdornedImage GrabImage(ImageGrabSettings settings);
    }

    public class ImageDataSource : IImageDataSource
    {
        private readonly BeamType beamType;
        private readonly int quad;

        public ImageDataSource(BeamType beamType, int quad)
        {
            this.beamType = beamType;
            this.quad = quad;
        }

        public string Detector { get; set; }

        public AdornedImage GrabImage(ImageGrabSettings settings)
        {
            Microscope.WriteLog("Grabbed {0} x {1} from quad {2} ({3}) of the {4} beam",
                settings.ScanResolution.Width, settings.ScanResolution.Height, quad, Detector, beamType);
            // a scan takes its dwell time on each pixel of each line and frame
            Thread.Sleep(TimeSpan.FromSeconds(settings.DwellTime.Value * settings.ScanResolution.Width * settings.ScanResolution.Height * settings.LineIntegration * settings.NumberOfFrames));
            return new AdornedImage(new Bitmap(settings.ScanResolution.Width, settings.ScanResolution.Height));
        }
    }

    public class ImageDataSourceManager
    {
        private const int DefaultQuad = 1;
        private readonly Dictionary<Tuple<BeamType, int>, ImageDataSource> sources = new Dictionary<Tuple<BeamType, int>, ImageDataSource>();

        public IImageDataSource GetDefaultImageDataSource(BeamType beamType)
        {
            return GetImageDataSource(beamType, DefaultQuad);
        }

        public IImageDataSource GetImageDataSource(BeamType beamType, int quad)
        {
            var key = Tuple.Create(beamType, quad);
            if (!sources.ContainsKey(key))
            {
                sources[key] = new ImageDataSource(beamType, quad);
            }
            return sources[key];
        }
    }

    public class DetectorManager
    {
        private readonly ImageDataSourceManager sources;

        public DetectorManager(ImageDataSourceManager sources)
        {
            this.sources = sources;
        }

        public void SetDetector(BeamType beamType, string detector, int quad)
        {
            ((ImageDataSource) sources.GetImageDataSource(beamType, quad)).Detector = detector;
        }
    }

    public class ImagingControl
    {
        public ImagingControl()
        {
            DetectorManager = new DetectorManager(ImageDataSourceManager);
        }

        public ImageDataSourceManager ImageDataSourceManager { get; } = new ImageDataSourceManager();
        public DetectorManager DetectorManager { get; private set; }

        public IDictionary<IImageDataSource, AdornedImage> GrabImage(ImageGrabSettings settings, List<IImageDataSource> dataSources)
        {
            var images = new Dictionary<IImageDataSource, AdornedImage>();
            foreach (var dataSource in dataSources)
            {
                images.Add(dataSource, dataSource.GrabImage(settings));
            }
            return images;
        }
    }
}

namespace Rendario.Applications.SAL.SharedDataTypes
{
    public enum DciStrategy { Default, FramesOfImages }

    public class ImageGrabSettings
    {
        public Time DwellTime { get; set; }
        public Size ScanResolution { get; set; }
        public int LineIntegration { get; set; }
        public int ScanInterlacing { get; set; }
        public int NumberOfFrames { get; set; }
        public bool SetActiveBeamInQuad { get; set; }
        public int ColorDepth { get; set; }
        public DciStrategy DciStrategy { get; set; }
    }
}
