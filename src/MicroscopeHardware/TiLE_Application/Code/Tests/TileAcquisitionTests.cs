/*
 * Tests TileAcquisitionSalEngine against the simulated microscope. Each test builds a set with
 * Program.CreateTileSet and no detector assembly, and runs it into a fresh random temp folder. It
 * then checks the returned string, the files written and the microscope state read through
 * TileAcquisitionSalEngine.SalMicroscope. Handlers on TileStart, TileAcquired and
 * StageRotationCalibrationChanged either observe values during the run or act on the engine
 * mid-run. The microscope object is shared, so state one test leaves behind is still there in the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.TileAcquisition.SalEngine;
using Rendario.Types;
using Xunit;
using SalLength = Rendario.Common.Quantities.Length;

// The engines share the one simulated microscope.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDARIO.Applications.TiLE.Tests
{
    public class TileAcquisitionTests
    {
        /// <summary>
        /// Only builds a random path under temp and creates nothing. The tests rely on the run to
        /// create the folder before FileNames lists it.
        /// </summary>
        internal static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        private static IEnumerable<string> FileNames(string folder)
        {
            // Sorted because Directory.GetFiles guarantees no order, while the tests compare the
            // result with fixed arrays.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name);
        }

        [Fact]
        public void TileSetIsAcquiredAsTiffsNamedByThePattern()
        {
            string folder = NewFolder();
            // With arguments (2, 2) the first number group runs 001 to 002, and so does the
            // second. With (1, 2) elsewhere, only the second group reaches 002.
            Assert.Equal("Completed", Program.Run(new TileAcquisitionSalEngine(), Program.CreateTileSet(2, 2, null), folder));
            var expected = new[] { "Tile_001-001-000000_0-000.tif", "Tile_001-002-000000_0-000.tif", "Tile_002-001-000000_0-000.tif", "Tile_002-002-000000_0-000.tif" };
            Assert.Equal(expected, FileNames(folder));
            // expected[3] is the last tile, 002-002, and it must decode as a TIFF of 512 by 384
            // pixels.
            using (var image = Image.FromFile(Path.Combine(folder, expected[3])))
            {
                Assert.Equal(ImageFormat.Tiff, image.RawFormat);
                Assert.Equal(new Size(512, 384), image.Size);
            }
        }

        [Fact]
        public void PreparationLeavesTheMicroscopeAsTheSetAsks()
        {
            // Nearly every preparation option is set here so that each can be checked on the
            // microscope after the run.
            var set = Program.CreateTileSet(1, 2, null);
            set.BeamHighVoltage = new Volt(5000, VoltUnit.Volts);
            set.BeamCurrent = new Ampere(1e-10, AmpereUnit.Ampere);
            set.LensMode = "Immersion";
            set.UseExplicitStigmationValue = true;
            set.BeamStigmation = new PointVolt(0.1, -0.2, VoltUnit.Volts);
            set.Quads = new List<Tuple<int, string>> { Tuple.Create(1, "ETD"), Tuple.Create(2, "TLD") };
            set.ScanRotation = new Angle(0.5, AngleUnit.Radians);
            // Offset 0.25 rad on top of rotation 0.5 rad. Every tile is expected to scan at 0.75
            // rad, and 0.5 rad is expected to remain after the run.
            set.ScanRotationOffsets = new Angle(0.25, AngleUnit.Radians);
            set.InitialAutoFocus = true;
            set.InitialAutoStigmation = true;
            set.WorkingDistance = new Length(4e-3, LinearUnit.Meters);
            var microscope = TileAcquisitionSalEngine.SalMicroscope;
            // The stage is put under the ion beam first, so the later check shows that the run
            // moved it under the electron beam.
            microscope.Positioning.BeamTravel.MoveStageToUnderBeam(BeamType.Ion);
            var beam = microscope.Beams.ElectronBeam;
            var engine = new TileAcquisitionSalEngine();
            var calibrations = new List<bool>();
            var rotations = new List<double>();
            // Records each change. The run is expected to set the calibration once and then clear
            // it once, giving [true, false].
            engine.StageRotationCalibrationChanged += (s, e) => calibrations.Add(e.IsSet);
            // Reads the scan rotation each time TileAcquired fires. Four entries are expected for
            // the two tiles, matching the four files written.
            engine.TileAcquired += (s, e) => rotations.Add(beam.ScanRotation.ActualValue.Value);
            string folder = NewFolder();

            Assert.Equal("Completed", Program.Run(engine, set, folder));
            Assert.Equal(BeamType.Electron, microscope.Positioning.BeamTravel.StageIsUnderWhichBeam());
            Assert.True(beam.BeamIsOn.ActualValue);
            Assert.Equal(new[] { true, false }, calibrations);
            Assert.Equal(new[] { 0.75, 0.75, 0.75, 0.75 }, rotations);
            Assert.Equal(0.5, beam.ScanRotation.ActualValue.Value);
            // Beam shift X is expected to be zero after the run.
            Assert.Equal(0.0, beam.BeamShift.ActualValue.X.Value);
            // The lens mode string "Immersion" is expected to reach the enum value of the same
            // name.
            Assert.Equal(ElectronBeamLensMode.Immersion, beam.LensModeControl.LensMode);
            Assert.Equal(-0.2, beam.Stigmator.ActualValue.Y.Value);
            Assert.Equal(5000, beam.HighVoltage.ActualValue.Value);
            Assert.Equal(1e-10, beam.BeamCurrent.ActualValue.Value);
            // Quad 2 was listed with TLD, so its data source must now report that detector.
            Assert.Equal("TLD", microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 2).Detector);
            // This test gives the set no field width; 100 µm is the value the run is expected to
            // leave.
            Assert.Equal(100e-6, beam.HorizontalFieldWidth.ActualValue.Value);
            Assert.Equal(4e-3, beam.WorkingDistance.ActualValue.Value);
            // Two tiles times two quad entries. The two files of a tile differ only in the digit
            // after the underscore, 0 or 1.
            Assert.Equal(new[] { "Tile_001-001-000000_0-000.tif", "Tile_001-001-000000_1-000.tif", "Tile_001-002-000000_0-000.tif", "Tile_001-002-000000_1-000.tif" }, FileNames(folder));
        }

        [Fact]
        public void EachTileIsFocusedAtItsInterpolatedOrFixedWorkingDistance()
        {
            var microscope = TileAcquisitionSalEngine.SalMicroscope;
            var workingDistance = microscope.Beams.ElectronBeam.WorkingDistance;
            var set = Program.CreateTileSet(2, 2, null);
            set.InterpolateWorkingDistance = true;
            // The three references give the plane z = 4 mm + 0.1·x − 0.1·y, since a 1 mm step in x
            // raises z to 4.1 mm and a 1 mm step in y lowers it to 3.9 mm. At x = 0.1 mm, y = 0,
            // for example, z = 4.01 mm.
            set.InterpolationReferencePositon1 = new Position { X = new SalLength(0), Y = new SalLength(0) };
            set.InterpolationReferencePositon2 = new Position { X = new SalLength(1e-3), Y = new SalLength(0) };
            set.InterpolationReferencePositon3 = new Position { X = new SalLength(0), Y = new SalLength(1e-3) };
            set.InterpolationReferenceWD1 = new Length(4e-3, LinearUnit.Meters);
            set.InterpolationReferenceWD2 = new Length(4.1e-3, LinearUnit.Meters);
            set.InterpolationReferenceWD3 = new Length(3.9e-3, LinearUnit.Meters);
            set.AutoContrastBrightness = set.AutoFocus = set.AutoStigmation = true;
            set.StageSettleDelay = TimeSpan.FromMilliseconds(10);
            var engine = new TileAcquisitionSalEngine();
            bool interpolated = true;
            var expected = new List<double>();
            var actual = new List<double>();
            // Zeroing the working distance at each tile start means the value read on TileAcquired
            // can only be what the run set for that tile.
            engine.TileStart += (s, e) => workingDistance.TargetValue = new SalLength(0);
            engine.TileAcquired += (s, e) =>
            {
                var stage = microscope.Positioning.StagePosition;
                // The expected value is the plane above at the stage's current X and Y, or the
                // fixed 5 mm in the second run. Both sides are rounded to 12 decimals so that
                // floating-point noise in metres cannot fail the comparison.
                expected.Add(Math.Round(interpolated ? 4e-3 + 0.1 * stage.X.Value - 0.1 * stage.Y.Value : 5e-3, 12));
                actual.Add(Math.Round(workingDistance.ActualValue.Value, 12));
            };
            Assert.Equal("Completed", Program.Run(engine, set, NewFolder()));

            // The handler reads interpolated, so flipping it here switches the expected formula
            // for the second run on the same engine and handlers.
            interpolated = set.InterpolateWorkingDistance = false;
            set.UseWorkingDistancePerTile = true;
            set.WorkingDistance = new Length(5e-3, LinearUnit.Meters);
            Assert.Equal("Completed", Program.Run(engine, set, NewFolder()));
            // Four tiles per run, over two runs.
            Assert.Equal(8, actual.Count);
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void LensModeThatNoElectronBeamLensModeHasLeavesTheLensModeAsItWas()
        {
            var lensModeControl = TileAcquisitionSalEngine.SalMicroscope.Beams.ElectronBeam.LensModeControl;
            // Set explicitly because the microscope is shared and another test may have left
            // Immersion.
            lensModeControl.LensMode = ElectronBeamLensMode.Standard;
            var set = Program.CreateTileSet(1, 1, null);
            // A name with no matching ElectronBeamLensMode value. The run must still complete and
            // leave Standard in place.
            set.LensMode = "NoSuchMode";
            Assert.Equal("Completed", Program.Run(new TileAcquisitionSalEngine(), set, NewFolder()));
            Assert.Equal(ElectronBeamLensMode.Standard, lensModeControl.LensMode);
        }

        [Fact]
        public void StopFromATileEventEndsTheSetBeforeItsLastTile()
        {
            var engine = new TileAcquisitionSalEngine();
            int tilesStarted = 0;
            engine.TileStart += (s, e) =>
            {
                tilesStarted++;
                // Stop is called inside the first TileStart. The run must return Stopped with only
                // that tile started and the engine back to Idle.
                engine.Stop();
            };
            Assert.Equal("Stopped", Program.Run(engine, Program.CreateTileSet(2, 2, null), NewFolder()));
            Assert.Equal(1, tilesStarted);
            Assert.Equal(TileAcquisitionState.Idle, engine.TileAcquisitionState);
        }

        [Fact]
        public void RunWhileAcquiringIsRefused()
        {
            var engine = new TileAcquisitionSalEngine();
            var set = Program.CreateTileSet(1, 2, null);
            int refused = 0;
            engine.TileStart += (s, e) =>
            {
                try
                {
                    // A second Run on the same engine while a set is under way. Each of the two
                    // tiles makes one attempt, both attempts must throw InvalidOperationException,
                    // and the outer set must still complete.
                    engine.Run(set, NewFolder(), null);
                }
                catch (InvalidOperationException)
                {
                    refused++;
                }
            };
            Assert.Equal("Completed", Program.Run(engine, set, NewFolder()));
            Assert.Equal(2, refused);
        }

        [Fact]
        public void FailedSetEndsInTileErrorAndTheEngineCanRunAgain()
        {
            var engine = new TileAcquisitionSalEngine();
            // GetTempFileName creates the file, so the output folder path names an existing file
            // and the run must fail.
            string fileInTheWay = Path.GetTempFileName();
            Assert.StartsWith("TileError: ", Program.Run(engine, Program.CreateTileSet(1, 1, null), fileInTheWay));
            // After the failure the engine must report Acquisition Error and be Idle, and the next
            // run on the same engine must complete.
            Assert.Equal("Acquisition Error", engine.CurrentActivityDescription);
            Assert.Equal(TileAcquisitionState.Idle, engine.TileAcquisitionState);
            Assert.Equal("Completed", Program.Run(engine, Program.CreateTileSet(1, 1, null), NewFolder()));
        }

        [Fact]
        public void PauseAndResumeAreNotSupported()
        {
            var engine = new TileAcquisitionSalEngine();
            Assert.Throws<NotSupportedException>(() => engine.Pause());
            Assert.Throws<NotSupportedException>(() => engine.Resume());
        }
    }
}
