/*
 * Tests tile acquisition through detector plugin assemblies. Each test builds a set with
 * Program.CreateTileSet, points it at an assembly path and fills its custom parameters. It then
 * calls Program.Run with a new TileAcquisitionSalEngine, which returns the way the run ended as a
 * string. ScriptedDetectorActivity takes its readiness, result and returned file from those custom
 * parameters, so RunScripted can choose each of them per test. The tests then check the returned
 * string, the files in the output folder and what is left in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rendario.Applications.Common.TilingMath;
using RENDARIO.Applications.GenericInterface.Version2;
using Rendario.TileAcquisition.SalEngine;
using Xunit;

namespace RENDARIO.Applications.TiLE.Tests
{
    // A detector of the tests' own: ready and done as the custom parameters "Ready" and "Result" say;
    // the file it returns, "File", is a .tif that holds no image.
    public class ScriptedDetectorActivity : IAutomationActivity
    {
        /// <summary>
        /// Three bytes written as the returned file. ReturnedTiffIsMovedNotConverted compares the
        /// output tile with them, so any re-encoding of the file would fail that test.
        /// </summary>
        public static readonly byte[] TiffBytes = { 1, 2, 3 };
        /// <summary>
        /// Null until Initialize runs, and IsDetectorReady and Execute read from it, so calling
        /// either of them first throws NullReferenceException. The entries must hold the boxed enum
        /// types and a string, or the casts throw InvalidCastException.
        /// </summary>
        private Dictionary<string, object> parameters;

        public void Initialize(ProjectInfo projectInfo, Dictionary<string, object> customParameters)
        {
            parameters = customParameters;
        }

        public DetectorReadyResult IsDetectorReady()
        {
            return new DetectorReadyResult { DetectorReadyState = (DetectorReadyState) parameters["Ready"], MessageString = "not cooled" };
        }

        public ActivityExecutionResult Execute(string activityValue, int index, uint row, uint column)
        {
            string filename = (string) parameters["File"];
            // The file is written again on every call, so there is a file to return even if an
            // earlier one has been moved away.
            File.WriteAllBytes(filename, TiffBytes);
            return new ActivityExecutionResult { Result = (ActivityResult) parameters["Result"], MessageString = "no signal", ImageDescriptor = new ImageDescriptor { Filename = filename } };
        }
    }

    public class DetectorPluginTests
    {
        /// <summary>
        /// One random .tif path in the temp folder, fixed for the lifetime of the class and shared
        /// by every run through RunScripted.
        /// </summary>
        private static readonly string ScriptedFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tif");

        private static string RunScripted(DetectorReadyState ready, ActivityResult result, string folder)
        {
            // A one-tile set whose detector assembly is the one that holds
            // ScriptedDetectorActivity; the three parameters below script its answers.
            var set = Program.CreateTileSet(1, 1, typeof(ScriptedDetectorActivity).Assembly.Location);
            set.GdiCustomParameters["Ready"] = ready;
            set.GdiCustomParameters["Result"] = result;
            set.GdiCustomParameters["File"] = ScriptedFile;
            return Program.Run(new TileAcquisitionSalEngine(), set, folder);
        }

        [Fact]
        public void ThirdPartyDetectorImagesAreConvertedToTiffs()
        {
            // A 1 by 2 set using ThirdPartyDetector.dll from the test's base directory, with Gain
            // put into the set's custom parameters before the run.
            var set = Program.CreateTileSet(1, 2, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdPartyDetector.dll"));
            var customParameters = set.GdiCustomParameters;
            customParameters["Gain"] = 3;
            string folder = TileAcquisitionTests.NewFolder();
            Assert.Equal("Completed", Program.Run(new TileAcquisitionSalEngine(), set, folder));
            foreach (string name in new[] { "Tile_001-001-000000_0-000.tif", "Tile_001-002-000000_0-000.tif" })
            {
                using (var image = Image.FromFile(Path.Combine(folder, name)))
                {
                    Assert.Equal(ImageFormat.Tiff, image.RawFormat);
                }
            }
            // No .png named after the set's project GUID may remain in the temp folder after the
            // run.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), set.GdiProjectGuid + "*.png"));
            // The run must leave a different dictionary instance in the set, and the Gain entry
            // must still read 3 in it.
            Assert.NotSame(customParameters, set.GdiCustomParameters);
            Assert.Equal(3, set.GdiCustomParameters["Gain"]);
        }

        /// <summary>
        /// Each row pairs a readiness and a result with the expected end. An Error readiness ends
        /// with the readiness message, a Ready detector with an Error result ends with the
        /// execution message, and a Notify readiness with a Stopped result ends as Stopped.
        /// </summary>
        [Theory]
        [InlineData(DetectorReadyState.Error, ActivityResult.Success, "TileError: 3rd party detector reports error: not cooled")]
        [InlineData(DetectorReadyState.Ready, ActivityResult.Error, "TileError: 3rd party interface reports error: no signal")]
        [InlineData(DetectorReadyState.Notify, ActivityResult.Stopped, "Stopped")]
        public void DetectorAnswersEndTheSet(DetectorReadyState ready, ActivityResult result, string end)
        {
            Assert.Equal(end, RunScripted(ready, result, TileAcquisitionTests.NewFolder()));
        }

        [Fact]
        public void ReturnedTiffIsMovedNotConverted()
        {
            string folder = TileAcquisitionTests.NewFolder();
            Assert.Equal("Completed", RunScripted(DetectorReadyState.Ready, ActivityResult.Success, folder));
            // Byte-for-byte equality with TiffBytes shows the returned file was kept as it was,
            // and its absence at ScriptedFile shows it was moved rather than copied.
            Assert.Equal(ScriptedDetectorActivity.TiffBytes, File.ReadAllBytes(Path.Combine(folder, "Tile_001-001-000000_0-000.tif")));
            Assert.False(File.Exists(ScriptedFile));
        }

        [Fact]
        public void AssemblyWithoutAnActivityEndsInTileError()
        {
            // Points the set at the assembly that holds Plane and expects the run to end in a
            // TileError that starts with "No class in".
            var set = Program.CreateTileSet(1, 1, typeof(Plane).Assembly.Location);
            Assert.StartsWith("TileError: No class in", Program.Run(new TileAcquisitionSalEngine(), set, TileAcquisitionTests.NewFolder()));
        }
    }
}
