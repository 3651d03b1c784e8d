/*
 * Command-line front end: it parses a destination folder, a row count, a column count and an
 * optional plugin assembly path, builds a tile set, prints a line for each engine event, and maps
 * the run's outcome to the exit code. Run blocks on a ManualResetEvent until Completed, Stopped or
 * TileError fires, and the first of these decides the result. Ctrl+C is turned into a call to Stop
 * rather than ending the process, so the engine can finish and raise Stopped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using RENDARIO.Applications.Tiling.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.TileAcquisition.SalEngine;
using Rendario.Types;

namespace RENDARIO.Applications.TiLE
{
    // Plays the application's part: runs one tile set through the engine and prints every event it raises.
    public static class Program
    {
        public static int Main(string[] args)
        {
            uint rows, columns;
            // Arguments are positional: destination, rows, columns. uint.TryParse rejects negative
            // or non-numeric counts, and any failure exits with code 1.
            if (args.Length < 3 || !uint.TryParse(args[1], out rows) || !uint.TryParse(args[2], out columns))
            {
                Console.Error.WriteLine("Usage: TiLE.exe DESTINATION ROWS COLUMNS [DETECTOR_PLUGIN_ASSEMBLY]");
                return 1;
            }
            var engine = new TileAcquisitionSalEngine();
            engine.Started += (s, e) => Console.WriteLine("Started");
            engine.Completed += (s, e) => Console.WriteLine("Completed");
            engine.Stopped += (s, e) => Console.WriteLine("Stopped");
            engine.CurrentActivityDescriptionChanged += (s, e) => Console.WriteLine("CurrentActivityDescriptionChanged {0}", e.ActivityDescription);
            engine.TileAcquisitionStateChanged += (s, e) => Console.WriteLine("TileAcquisitionStateChanged {0}", e.NewState);
            engine.TileStart += (s, e) => Console.WriteLine("TileStart row {0} column {1}", e.Row, e.Column);
            engine.TileAcquired += (s, e) => Console.WriteLine("TileAcquired row {0} column {1} channel {2} {3}", e.Row, e.Column, e.ChannelIndex, e.Filename);
            engine.TileFinish += (s, e) => Console.WriteLine("TileFinish row {0} column {1}", e.Row, e.Column);
            engine.TileError += (s, e) => Console.WriteLine("TileError {0}", e.Exception.Message);
            engine.StageRotationCalibrationChanged += (s, e) => Console.WriteLine("StageRotationCalibrationChanged {0} {1} {2}", e.IsSet, e.BeamType, e.Angle.GetValue(AngleUnit.Radians));
            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the default handling keeps the process alive, so that Stop can lead
                // to a Stopped event and let Run return.
                e.Cancel = true;
                engine.Stop();
            };
            // Exit code is 0 only for "Completed"; a Stopped end or a tile error gives 1. A fourth
            // argument turns on plugin acquisition.
            return Run(engine, CreateTileSet(rows, columns, args.Length > 3 ? args[3] : null), args[0]) == "Completed" ? 0 : 1;
        }

        // Runs the set and waits for its end: "Completed", "Stopped" or "TileError: " and the error's message.
        public static string Run(ITileAcquisition engine, TileSetDefinition tileSet, string destinationFolder)
        {
            string end = null;
            var ended = new ManualResetEvent(false);
            // The `end ??` guard keeps the first outcome, so a later Stopped or TileError cannot
            // overwrite it.
            engine.Completed += (s, e) => { end = end ?? "Completed"; ended.Set(); };
            engine.Stopped += (s, e) => { end = end ?? "Stopped"; ended.Set(); };
            engine.TileError += (s, e) => { end = end ?? "TileError: " + e.Exception.Message; ended.Set(); };
            // No project path is passed. If the engine raises an ending event before Run returns,
            // the event is already set and WaitOne returns at once.
            engine.Run(tileSet, destinationFolder, null);
            // Waits with no timeout: if none of the three events is ever raised, this call never
            // returns.
            ended.WaitOne();
            return end;
        }

        /// <summary>
        /// Builds a set with fixed electron-beam scan settings centred on (0,0). TileMap lists
        /// every cell row by row as Point(column, row); for 2 rows and 3 columns that is
        /// (0,0),(1,0),(2,0),(0,1),(1,1),(2,1). Plugin acquisition is on exactly when a plugin
        /// assembly path is given.
        /// </summary>
        public static TileSetDefinition CreateTileSet(uint rows, uint columns, string detectorAssemblyPath)
        {
            return new TileSetDefinition
            {
                Guid = Guid.NewGuid(),
                BeamType = BeamType.Electron,
                ScanRotation = new Angle(0.0, AngleUnit.Radians),
                HorizontalFieldWidth = new Length(100e-6, LinearUnit.Meters),
                BeamResolution = new Size(512, 384),
                TileOrigin = new Position { X = new Rendario.Common.Quantities.Length(0.0), Y = new Rendario.Common.Quantities.Length(0.0) },
                Rows = rows,
                Columns = columns,
                OverlapHorizontal = 10,
                OverlapVertical = 10,
                DwellTime = new Dwell(1e-6, TimeUnit.Seconds),
                LineIntegration = 1,
                ScanInterlacing = 1,
                NumberOfFrames = 1,
                ColorDepth = 8,
                TileMap = (from row in Enumerable.Range(0, (int) rows) from column in Enumerable.Range(0, (int) columns) select new Point(column, row)).ToList(),
                IsGdiAcquisition = detectorAssemblyPath != null,
                GdiAssemblyPath = detectorAssemblyPath,
                GdiProjectGuid = Guid.NewGuid(),
                GdiProjectName = "TiLE",
                GdiCustomParameters = new Dictionary<string, object>()
            };
        }
    }
}
