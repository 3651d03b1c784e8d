/*
 * Runs a tiled microscope acquisition on a thread-pool worker and reports its progress through
 * events. The public Run accepts a tile set only while Idle, switches to Acquiring and queues the
 * private Run, which prepares the beam, detectors and focus. It then visits each tile in TileMap:
 * it moves the stage, refocuses and grabs images, either through the microscope imaging layer or
 * through a third-party automation activity, and saves each result as a TIFF in the destination
 * folder. Stop only sets a flag, which StopIfNeeded checks between steps. Completion, stop and
 * error each return the state to Idle and raise their own event.
 */
using RENDARIO.Applications.Tiling.Interfaces;
using System.Collections.Generic;
using System.Configuration; // for ConfigurationManager
using System; // for EventArgs
using System.IO;
using System.Drawing;
using System.Drawing.Imaging; // for ImageFormat
using System.Threading; // for ThreadPool
using System.Linq;

using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Positioning;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.SharedDataTypes;

using Rendario.Common.Quantities;

using RENDARIO.Applications.GenericInterfaceFactory;
using RENDARIO.Applications.GenericInterface.Version2;

using Rendario.Logging;
using Rendario.Types;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.TileAcquisition.SalEngine
{
    public class TileAcquisitionSalEngine : ITileAcquisition
    {
        /// <summary>
        /// Name of the settings file that SalMicroscope loads, only while Microscope.Config has not
        /// yet been set.
        /// </summary>
        private const string SalConfigPath = "Rendario.Applications.SAL.MicroscopeSettings.config";
        /// <summary>
        /// Every hardware call in this class goes through this property, so the configuration is
        /// loaded before the first hardware access. Each read asks Microscope for the interface
        /// again rather than caching it here.
        /// </summary>
        public static IMicroscope SalMicroscope
        {
            get
            {
                if (Microscope.Config == null)
                {
                    Microscope.Config = SALConfiguration.CreateFromXMLFile(SalConfigPath);
                }
                return Microscope.GetMicroscopeInterface();
            }
        }
        /// <summary>
        /// Thrown by StopIfNeeded, and by AcquireGDI when the third-party activity reports Stopped,
        /// so that the worker's catch blocks can tell a requested stop from a failure.
        /// </summary>
        private class StopExecutionException : Exception { }
        /// <summary>
        /// Set by the public Run before the worker is queued, and read by the acquire methods when
        /// they build output paths.
        /// </summary>
        protected string destinationFolder;
        protected string projectPath;
        /// <summary>
        /// Loaded from app settings at the start of each worker run and used as a composite format
        /// string for tile file names.
        /// </summary>
        protected string filenamePattern;
        /// <summary>
        /// Set by Stop on any thread and cleared only when a new Run starts. It is only polled at
        /// StopIfNeeded checkpoints, so a stage move, sleep or grab that is already running
        /// finishes before the stop takes effect.
        /// </summary>
        private bool stopRequested = false;

        /// <summary>
        /// Created and initialized once per run when IsGdiAcquisition is set, then reused by
        /// AcquireGDI for every tile.
        /// </summary>
        private IAutomationActivity gdiActivity;
        #region ITileAcquisition Members

        public event EventHandler Started;
        private void OnStarted()
        {
            // Copying the delegate into a local means a subscriber that detaches between the null
            // check and the call cannot cause a NullReferenceException. The other raisers follow
            // the same pattern.
            var handler = Started;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public event EventHandler Completed;
        private void OnCompleted()
        {
            var handler = Completed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private string currentActivityDescription;
        public string CurrentActivityDescription { get { return currentActivityDescription; } }
        public event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;

        /// <summary>
        /// Pause and Resume are not supported by this engine, so callers always get
        /// NotSupportedException.
        /// </summary>
        public void Pause()
        {
            throw new NotSupportedException();
        }

        public void Resume()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns at once; results arrive only through events. The state is set to Acquiring
        /// before the work item is queued, so a second call made before the worker starts still
        /// finds the engine not Idle and throws.
        /// </summary>
        public void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath)
        {
            if (TileAcquisitionState == TileAcquisitionState.Idle)
            {
                stopRequested = false;
                this.destinationFolder = destinationFolder;
                this.projectPath = projectPath;
                TileAcquisitionState = TileAcquisitionState.Acquiring;
                // The WaitCallback binds to the private Run(object) overload, with the tile set
                // passed as its state object.
                ThreadPool.QueueUserWorkItem(new WaitCallback(Run), tileSet);
            }
            else
            {
                throw new InvalidOperationException("Acquisition already in progress.");
            }
        }

        public void Stop()
        {
            stopRequested = true;
        }
        public event EventHandler Stopped;
        private void OnStopped()
        {
            var handler = Stopped;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private TileAcquisitionState tileAcquisitionState;
        /// <summary>
        /// The event fires only when the value actually changes. It fires on the caller's thread
        /// for Acquiring and on the worker thread for the return to Idle.
        /// </summary>
        public TileAcquisitionState TileAcquisitionState
        {
            get { return tileAcquisitionState; }
            private set {
                if (tileAcquisitionState != value)
                {
                    tileAcquisitionState = value;
                    var handler = TileAcquisitionStateChanged;
                    if (handler != null) handler(this, new StateChangedEventArgs { NewState = tileAcquisitionState });
                }
            }
        }
        public event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;

        public event EventHandler<TileAcquiredEventArgs> TileAcquired;
        /// <summary>
        /// The point's X becomes Column and its Y becomes Row; channelIndex is the position of the
        /// image within its tile.
        /// </summary>
        protected void OnTileAcquired(System.Drawing.Point p, int channelIndex, string filename, Guid guid)
        {
            var handler = TileAcquired;
            if (handler != null) handler(this, new TileAcquiredEventArgs { Column = (uint) p.X, Row = (uint) p.Y, ChannelIndex = channelIndex, TileSetGuid = guid, Filename = filename });
        }

        public event EventHandler<TileErrorEventArgs> TileError;
        protected void OnTileError(Exception ex, Guid guid)
        {
            var handler = TileError;
            if (handler != null) handler(this, new TileErrorEventArgs { TileSetGuid = guid, Exception = ex });
        }

        public event EventHandler<TileStartEventArgs> TileStart;
        protected void OnTileStart(System.Drawing.Point p, Guid guid)
        {
            var handler = TileStart;
            if (handler != null) handler(this, new TileStartEventArgs { Column = (uint)p.X, Row = (uint)p.Y, TileSetGuid = guid });
        }
        public event EventHandler<TileFinishEventArgs> TileFinish;
        private void OnTileFinish(System.Drawing.Point p, Guid guid)
        {
            var handler = TileFinish;
            if (handler != null) handler(this, new TileFinishEventArgs { Column = (uint)p.X, Row = (uint)p.Y, TileSetGuid = guid });
        }

        public event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;
        /// <summary>
        /// Raised with isSet true just before the offset rotation is written, and with false just
        /// before the base rotation is restored.
        /// </summary>
        private void OnStageRotationCalibrationChanged(bool isSet, Rendario.Common.Metadata.BeamType beamType, Rendario.Types.Angle angle)
        {
            var handler = StageRotationCalibrationChanged;
            if (handler != null) handler(this, new StageRotationCalibrationChangedEventArgs(isSet, beamType, angle));
        }

        #endregion

        /// <summary>
        /// Worker body. Any exception thrown before OnStarted, such as a failure to create the
        /// folder, skips Started but still ends in the error catch with the state back to Idle.
        /// After Started, the inner finally restores the scan rotation and calls CleanUp on
        /// completion, stop and error alike.
        /// </summary>
        private void Run(object o)
        {
            var tileSetDefinition = (TileSetDefinition)o;
            try
            {
                // Placeholders {0} and {1} receive the 1-based row and column, {3} receives the
                // channel index, and {2} and {4} always receive 0.
                this.filenamePattern = ConfigurationManager.AppSettings["TileFilenamePattern"];
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(destinationFolder);

                Rendario.Common.Metadata.BeamType beamType = tileSetDefinition.BeamType;

                // Vertical field width is the horizontal width scaled by the aspect ratio of the
                // scan resolution. For example, an HFW of 100 µm at 1536×1024 gives 100 × 1024 /
                // 1536 ≈ 66.7 µm.
                Rendario.Types.Length verticalFieldWidth = (tileSetDefinition.HorizontalFieldWidth * tileSetDefinition.BeamResolution.Height / tileSetDefinition.BeamResolution.Width);

                // TileOrigin describes the centre of the tile set. Only its X and Y are converted
                // here, and StagePositioning shifts that point to the top-left tile using the grid
                // size, field widths, overlaps and scan rotation.
                PointLength originTopLeft =
                    StagePositioning.CenterToTopLeft(
                        Convert(tileSetDefinition.TileOrigin), tileSetDefinition.Columns,
                        tileSetDefinition.HorizontalFieldWidth, tileSetDefinition.OverlapHorizontal,
                        tileSetDefinition.Rows, verticalFieldWidth, tileSetDefinition.OverlapVertical, tileSetDefinition.ScanRotation);

                // Maps a (row, column) index to a stage XY position, applying overlap, the
                // optional stage correction and scan rotation.
                StagePositioning sp = new StagePositioning(originTopLeft, tileSetDefinition.HorizontalFieldWidth,
                                              verticalFieldWidth, tileSetDefinition.OverlapHorizontal, tileSetDefinition.OverlapVertical,
                                              tileSetDefinition.StageCorrectionEnabled, tileSetDefinition.StageCorrectionX,
                                              tileSetDefinition.StageCorrectionY, tileSetDefinition.ScanRotation);

                OnStarted();
                try
                {
                    Setup(tileSetDefinition);
                    // The stage is moved under the requested beam only when beam travel is
                    // supported and it is currently under the other beam.
                    if (SalMicroscope.Positioning.BeamTravel.IsAvailable)
                    {
                        var stageBeamType = SalMicroscope.Positioning.BeamTravel.StageIsUnderWhichBeam();
                        if (stageBeamType != beamType)
                        {
                            SalMicroscope.Positioning.BeamTravel.MoveStageToUnderBeam(beamType);
                        }
                    }

                    if (!SalMicroscope.Beams[beamType].BeamIsOn.TargetValue)
                    {
                        SetCurrentActivityDescription("Turning On Beam...", tileSetDefinition.Guid);
                        SalMicroscope.Beams[beamType].BeamIsOn.TargetValue = true;
                    }

                    // Applied inside the try block so that the finally can undo the offset even
                    // when the run stops or fails.
                    SetScanRotationOffsets(tileSetDefinition);

                    // make sure we're at zero
                    SalMicroscope.Beams[beamType].BeamShift.TargetValue = new Point<Rendario.Common.Quantities.Length>(new Rendario.Common.Quantities.Length(0.0), new Rendario.Common.Quantities.Length(0.0));

                    // The lens mode is applied only for the electron beam, and only when the
                    // control exists and the string parses as an ElectronBeamLensMode name. A
                    // string that does not parse is silently ignored.
                    if (beamType == Rendario.Common.Metadata.BeamType.Electron)
                    {
                        if (tileSetDefinition.LensMode != null)
                        {
                            if (SalMicroscope.Beams.ElectronBeam.LensModeControl.IsAvailable)
                            {
                                ElectronBeamLensMode elm;
                                if (Enum.TryParse(tileSetDefinition.LensMode, out elm))
                                {
                                    SalMicroscope.Beams.ElectronBeam.LensModeControl.LensMode = elm;
                                }
                            }
                        }
                    }
                    if (tileSetDefinition.UseExplicitStigmationValue)
                    {
                        SetBeamStigmation(beamType, tileSetDefinition.BeamStigmation);
                    }
                    // A null voltage or current leaves the microscope's present value unchanged.
                    if (tileSetDefinition.BeamHighVoltage != null)
                    {
                        SetCurrentActivityDescription("Setting High Voltage...", tileSetDefinition.Guid);
                        SalMicroscope.Beams[beamType].HighVoltage.TargetValue = Convert(tileSetDefinition.BeamHighVoltage);
                    }
                    if (tileSetDefinition.BeamCurrent != null)
                    {
                        SetCurrentActivityDescription("Setting Beam Current...", tileSetDefinition.Guid);
                        SalMicroscope.Beams[beamType].BeamCurrent.TargetValue = Convert(tileSetDefinition.BeamCurrent);
                    }
                    // Each entry pairs a quad index (Item1) with a detector setting (Item2).
                    // Entries with a null setting skip this step, but AcquireImages still grabs
                    // from their quad.
                    if (tileSetDefinition.Quads != null)
                    {
                        foreach (var detectorSetting in tileSetDefinition.Quads)
                        {
                            if (detectorSetting.Item2 != null)
                            {
                                SetCurrentActivityDescription("Applying Detector Settings...", tileSetDefinition.Guid);
                                SalMicroscope.Imaging.DetectorManager.SetDetector(beamType, detectorSetting.Item2, detectorSetting.Item1);
                            }
                        }
                    }
                    StopIfNeeded();
                    SetCurrentActivityDescription("Setting HFW...", tileSetDefinition.Guid);
                    SalMicroscope.Beams[beamType].HorizontalFieldWidth.TargetValue = Convert(tileSetDefinition.HorizontalFieldWidth);
                    // The initial autofocus starts from the centre position, including its R, AT
                    // and Z subject to axis masking, and uses the configured working distance as
                    // its starting point.
                    if (tileSetDefinition.InitialAutoFocus)
                    {
                        SetCurrentActivityDescription("Moving to center...", tileSetDefinition.Guid);
                        MoveToWithSafeAxes(tileSetDefinition.TileOrigin, beamType);

                        StopIfNeeded();
                        SetCurrentActivityDescription("Setting Focus...", tileSetDefinition.Guid);
                        SetWorkingDistance(tileSetDefinition.WorkingDistance, tileSetDefinition.WorkingDistanceUseDegauss, beamType);
                        SetCurrentActivityDescription("Performing Auto Focus...", tileSetDefinition.Guid);
                        SalMicroscope.AutoFunctions.Autofocus.Start(beamType);
                    }
                    StopIfNeeded();

                    if (tileSetDefinition.InitialAutoStigmation)
                    {
                        RunAutoStigmation(beamType, tileSetDefinition);
                    }

                    StopIfNeeded();

                    // code knows how to calculate working distance from a plane
                    Plane wdPlane = null;
                    // Builds a plane from three reference XY positions and their working
                    // distances, so that each tile's focus can be read off the plane at that
                    // tile's XY.
                    if (tileSetDefinition.InterpolateWorkingDistance)
                    {
                        wdPlane = new Plane(Convert(tileSetDefinition.InterpolationReferencePositon1), tileSetDefinition.InterpolationReferenceWD1,
                            Convert(tileSetDefinition.InterpolationReferencePositon2), tileSetDefinition.InterpolationReferenceWD2,
                            Convert(tileSetDefinition.InterpolationReferencePositon3), tileSetDefinition.InterpolationReferenceWD3);
                    }

                    // The custom parameters must really be a Dictionary<string, object>. Any other
                    // type makes the cast throw, and the run then ends through the error path.
                    if (tileSetDefinition.IsGdiAcquisition)
                    {
                        var factory = new GenericInterfaceFactory();
                        SetCurrentActivityDescription("Instantiating 3rd party interface...", tileSetDefinition.Guid);
                        gdiActivity = factory.CreateAutomationActivity(tileSetDefinition.GdiAssemblyPath);
                        SetCurrentActivityDescription("Initializing 3rd party interface...", tileSetDefinition.Guid);
                        var projectInfo = new ProjectInfo(tileSetDefinition.GdiProjectGuid, tileSetDefinition.GdiProjectName,
                                                            tileSetDefinition.Rows, tileSetDefinition.Columns);
                        gdiActivity.Initialize(projectInfo, (Dictionary<string, object>) tileSetDefinition.GdiCustomParameters);
                        StopIfNeeded();
                    }

                    bool isFirstTile = true;
                    foreach (Point tileXY in tileSetDefinition.TileMap)
                    {
                        StopIfNeeded();
                        // Builds a 1-based "row, column" label; for example, tileXY (X=2, Y=0)
                        // gives "1, 3".
                        string tileString = String.Format("{0}, {1}", tileXY.Y + 1, tileXY.X + 1);
                        // TileStart is raised before the try block, so the finally always pairs it
                        // with a TileFinish, even when the tile stops or fails.
                        OnTileStart(tileXY, tileSetDefinition.Guid);
                        try
                        {
                            SetCurrentActivityDescription(string.Format("Moving Stage to Tile {0}...", tileString), tileSetDefinition.Guid);
                            // GetPosition takes the row (Y) first and the column (X) second. The
                            // converted Position has only X and Y assigned.
                            Position tilePosition = Convert(sp.GetPosition((uint) tileXY.Y, (uint) tileXY.X));
                            if (isFirstTile)
                            {
                                // on the first tile, don't move the axes we don't have under software control
                                isFirstTile = false;
                                // Only the first tile carries R, AT and Z from the origin; later
                                // tiles pass only the X and Y that Convert assigned.
                                tilePosition.R = tileSetDefinition.TileOrigin.R;
                                tilePosition.AT = tileSetDefinition.TileOrigin.AT;
                                tilePosition.Z = tileSetDefinition.TileOrigin.Z;
                            }
                            MoveToWithSafeAxes(tilePosition, beamType);

                            StopIfNeeded();

                            // Plane interpolation takes precedence over the fixed per-tile working
                            // distance, which is applied only when that value is non-null.
                            if (tileSetDefinition.InterpolateWorkingDistance)
                            {
                                SetWorkingDistance(wdPlane.GetZ(Convert(tilePosition)), tileSetDefinition.WorkingDistanceUseDegauss, beamType);
                            }
                            else if (tileSetDefinition.UseWorkingDistancePerTile && tileSetDefinition.WorkingDistance != null)
                            {
                                SetCurrentActivityDescription("Setting Focus...", tileSetDefinition.Guid);
                                SetWorkingDistance(tileSetDefinition.WorkingDistance, tileSetDefinition.WorkingDistanceUseDegauss, beamType);
                            }

                            if (tileSetDefinition.AutoContrastBrightness)
                            {
                                SetCurrentActivityDescription("Performing ACB...", tileSetDefinition.Guid);
                                SalMicroscope.AutoFunctions.AutoContrastBrightness.Start(beamType);
                                StopIfNeeded();
                            }

                            if (tileSetDefinition.AutoFocus)
                            {
                                SetCurrentActivityDescription("Performing Auto Focus...", tileSetDefinition.Guid);
                                SalMicroscope.AutoFunctions.Autofocus.Start(beamType);
                                StopIfNeeded();
                            }
                            if (tileSetDefinition.AutoStigmation)
                            {
                                RunAutoStigmation(beamType, tileSetDefinition);
                                StopIfNeeded();
                            }
                            // The sleep cannot be interrupted; a stop requested during it is
                            // noticed only once it ends.
                            if (tileSetDefinition.StageSettleDelay > TimeSpan.Zero)
                            {
                                SetCurrentActivityDescription("Waiting for the stage to settle...", tileSetDefinition.Guid);
                                Thread.Sleep(tileSetDefinition.StageSettleDelay);
                                StopIfNeeded();
                            }
                            if (tileSetDefinition.IsGdiAcquisition)
                            {
                                AcquireGDI(tileSetDefinition, tileXY, tileString);
                            }
                            else
                            {
                                AcquireImages(tileSetDefinition, tileXY, tileString);
                            }
                        }
                        finally
                        {
                            OnTileFinish(tileXY, tileSetDefinition.Guid);
                        }
                    }
                }
                finally
                {
                    // Restoring the scan rotation runs before CleanUp. If the restore throws,
                    // CleanUp is skipped and the exception reaches the outer catch.
                    ResetScanRotationOffsets(tileSetDefinition);
                    CleanUp(tileSetDefinition);
                }
                // Reached only when every tile finished without an exception.
                SetCurrentActivityDescription("Tile Acquisition Complete", tileSetDefinition.Guid);
                TileAcquisitionState = TileAcquisitionState.Idle;
                OnCompleted();
            }
            catch (StopExecutionException)
            {
                // The stop path raises Stopped, not Completed or TileError.
                SetCurrentActivityDescription("Acquisition Stopped", tileSetDefinition.Guid);
                TileAcquisitionState = TileAcquisitionState.Idle;
                OnStopped();
            }
            catch (Exception ex)
            {
                // Any other failure, including errors reported by the third-party activity, ends
                // the run and raises TileError with the exception.
                SetCurrentActivityDescription("Acquisition Error", tileSetDefinition.Guid);
                TileAcquisitionState = TileAcquisitionState.Idle;
                OnTileError(ex, tileSetDefinition.Guid);
            }
        }

        /// <summary>
        /// The hardware exception is logged and replaced with a generic message that does not carry
        /// it as an inner exception. Run's outer catch then reports that message through TileError.
        /// </summary>
        private void RunAutoStigmation(Rendario.Common.Metadata.BeamType beamType, TileSetDefinition tileSetDefinition)
        {
            SetCurrentActivityDescription("Performing Auto Stigmation...", tileSetDefinition.Guid);
            try
            {
                SalMicroscope.AutoFunctions.AutoStigmation.Start(beamType);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.ToString(), "InternalError", "TileAcquisitionSalEngine", ex);
                throw new Exception("Unable to run auto stigmation at the current field of view.");
            }
        }

        /// <summary>
        /// Converts each stigmator component to volts and writes both together as one target value.
        /// </summary>
        private void SetBeamStigmation(Rendario.Common.Metadata.BeamType beamType, PointVolt stigmation)
        {
            Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Voltage> stig = new Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Voltage>();
            stig.X = Convert(stigmation.X);
            stig.Y = Convert(stigmation.Y);
            SalMicroscope.Beams[beamType].Stigmator.TargetValue = stig;
        }

        /// <summary>
        /// An axis is dropped (set to null) when it is reported unavailable or not writable. When
        /// either option cannot be read, the defaults assume nothing is unavailable and every axis
        /// is writable. X and Y are never masked. The caller's Position object is modified in
        /// place. For example, if WritableAxes contains only X, Y and Z, then R and AT are nulled
        /// before the absolute move in raw coordinates.
        /// </summary>
        protected void MoveToWithSafeAxes(Position position, Rendario.Common.Metadata.BeamType beamType)
        {
            // we check to see which axes are allowed to move, and don't
            // send a position in that is not controllable
            IPositioningOptions ip = SalMicroscope.Positioning.PositioningOptions;
            StageAxisMask unavailable = ip.UnavailableAxes.IsAvailable ? ip.UnavailableAxes.ActualValue : StageAxisMask.None;
            StageAxisMask writable = ip.WritableAxes.IsAvailable ? ip.WritableAxes.ActualValue : StageAxisMask.All;
            if (unavailable.HasFlag(StageAxisMask.R) || !writable.HasFlag(StageAxisMask.R))
            {
                position.R = null;
            }
            if (unavailable.HasFlag(StageAxisMask.AT) || !writable.HasFlag(StageAxisMask.AT))
            {
                position.AT = null;
            }
            if (unavailable.HasFlag(StageAxisMask.Z) || !writable.HasFlag(StageAxisMask.Z))
            {
                position.Z = null;
            }
            SalMicroscope.Positioning.Move(beamType, position, PositioningMoveMode.Absolute, PositioningCoordinateSystem.Raw);
        }

        /// <summary>
        /// Extension hooks: Setup runs after Started inside the try block, and CleanUp runs in its
        /// finally.
        /// </summary>
        protected virtual void Setup(TileSetDefinition tileSetDefinition) { }
        protected virtual void CleanUp(TileSetDefinition tileSetDefinition) { }

        /// <summary>
        /// Applies the base scan rotation plus the offsets, only when offsets exist and scan
        /// rotation is both available and controllable. ResetScanRotationOffsets checks the same
        /// conditions again before writing the base rotation alone.
        /// </summary>
        protected virtual void SetScanRotationOffsets(TileSetDefinition tileSetDefinition)
        {
            if(tileSetDefinition.ScanRotationOffsets != null &&
                SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.IsAvailable && 
                SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.IsControllable)
                {
                    OnStageRotationCalibrationChanged(true, tileSetDefinition.BeamType, tileSetDefinition.ScanRotationOffsets);
                    
                    SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.TargetValue = (Rendario.Common.Quantities.Angle) (tileSetDefinition.ScanRotation + tileSetDefinition.ScanRotationOffsets);
                }                
        }

        protected virtual void ResetScanRotationOffsets(TileSetDefinition tileSetDefinition)
        {
            if (tileSetDefinition.ScanRotationOffsets != null &&
                SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.IsAvailable &&
                SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.IsControllable)
            {
                OnStageRotationCalibrationChanged(false, tileSetDefinition.BeamType, tileSetDefinition.ScanRotationOffsets);
                SalMicroscope.Beams[tileSetDefinition.BeamType].ScanRotation.TargetValue = (Rendario.Common.Quantities.Angle) tileSetDefinition.ScanRotation;
            }
        }

        /// <summary>
        /// Per-tile third-party acquisition. A detector Error is logged and thrown, a Notify is
        /// only logged as a warning, and any other state continues. The activity's Error result is
        /// thrown as a failure, while Stopped becomes a StopExecutionException, so the run is
        /// reported as stopped rather than failed.
        /// </summary>
        private void AcquireGDI(TileSetDefinition tileSetDefinition, Point tileXY, string tileString)
        {
            SetCurrentActivityDescription("Testing that the detector is ready...", tileSetDefinition.Guid);
            var detectorResult = gdiActivity.IsDetectorReady();
            if (detectorResult.DetectorReadyState == DetectorReadyState.Error)
            {
                Log.WriteException("GDI DetectorReadyState reported Error: " + detectorResult.MessageString, "InternalError", "TileAcquisitionSalEngine", detectorResult.Exception);
                SetCurrentActivityDescription("3rd party detector reported error.", tileSetDefinition.Guid);
                throw new Exception("3rd party detector reports error: " + detectorResult.MessageString);
            }
            if (detectorResult.DetectorReadyState == DetectorReadyState.Notify)
            {
                Log.Write("GDI DetectorReadyState reported Warning: " + detectorResult.MessageString, LogSeverity.Warning, "Notification", "TileAcquisitionSalEngine");
            }
            SetCurrentActivityDescription("Executing 3rd party interface...", tileSetDefinition.Guid);
            // This label is 0-based, unlike the 1-based tileString, and Execute likewise receives
            // the raw row and column.
            string activityValue = String.Format("Tile {0},{1}", tileXY.Y, tileXY.X);
            var execResult = gdiActivity.Execute(activityValue, 0, (uint)tileXY.Y, (uint)tileXY.X);
            if (execResult.Result == ActivityResult.Error)
            {
                Log.WriteException("GDI AutomationActivity reported Error: " + execResult.MessageString, "InternalError", "TileAcquisitionSalEngine", execResult.Exception);
                SetCurrentActivityDescription("3rd party interface reported error.", tileSetDefinition.Guid);
                throw new Exception("3rd party interface reports error: " + execResult.MessageString);
            }
            if (execResult.Result == ActivityResult.Stopped)
            {
                Log.Write("GDI AutomationActivity reported Stopped", LogSeverity.Warning, "Notification", "TileAcquisitionSalEngine");
                SetCurrentActivityDescription("3rd party interface requested stop.", tileSetDefinition.Guid);
                throw new StopExecutionException();
            }
            SetCurrentActivityDescription("Saving 3rd party results...", tileSetDefinition.Guid);
            // StartsWith is case-sensitive. ".tif" and ".tiff" are moved as they are, while ".TIF"
            // or any other extension goes through the conversion branch.
            string ext = Path.GetExtension(execResult.ImageDescriptor.Filename);
            string filename = String.Format(filenamePattern, tileXY.Y+1, tileXY.X+1, 0, 0, 0) + ".tif";
            filename = Path.Combine(destinationFolder, filename);
            // Any existing target is deleted first, because File.Move throws when the destination
            // file already exists.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            if (ext.StartsWith(".tif"))
            {
                File.Move(execResult.ImageDescriptor.Filename, filename);
            }
            else
            {
                // Image.FromFile keeps the source file locked until the image is disposed, so the
                // using block must close before the source is deleted.
                using (var img = System.Drawing.Image.FromFile(execResult.ImageDescriptor.Filename))
                {
                    img.Save(filename, ImageFormat.Tiff);
                }
                File.Delete(execResult.ImageDescriptor.Filename);
            }
            OnTileAcquired(tileXY, 0, filename, tileSetDefinition.Guid);
            // Custom parameters returned by Execute are stored on the caller's definition object.
            tileSetDefinition.GdiCustomParameters = execResult.CustomParameters;
        }


        /// <summary>
        /// Grabs every configured channel for one tile, saves each channel as a TIFF and raises
        /// TileAcquired for each file.
        /// </summary>
        protected virtual void AcquireImages(TileSetDefinition tileSetDefinition, Point tileXY, string tileString)
        {
            SetCurrentActivityDescription(string.Format("Acquiring Tile {0}...", tileString), tileSetDefinition.Guid);
            Rendario.Common.Metadata.BeamType beamType = tileSetDefinition.BeamType;

            var imgSettings = new ImageGrabSettings
            {
                DwellTime = Convert(tileSetDefinition.DwellTime),
                ScanResolution = tileSetDefinition.BeamResolution,
                LineIntegration = (int)tileSetDefinition.LineIntegration,
                ScanInterlacing = (int)tileSetDefinition.ScanInterlacing,
                NumberOfFrames = tileSetDefinition.NumberOfFrames,
                SetActiveBeamInQuad = true
            };
            imgSettings.ColorDepth = tileSetDefinition.ColorDepth;

            IDictionary<IImageDataSource, AdornedImage> images = new Dictionary<IImageDataSource, AdornedImage>();
            // DciStrategy is set only for multi-frame grabs, to FramesOfImages.
            if (imgSettings.NumberOfFrames > 1)
            {
                imgSettings.DciStrategy = DciStrategy.FramesOfImages;
            }
            // With no quads, the beam's default data source is used; one quad grabs from that
            // index; two or more are grabbed together in one call that returns a dictionary.
            if(tileSetDefinition.Quads == null || tileSetDefinition.Quads.Count == 0)
            {
                var imgDataSource = SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType);
                images.Add(imgDataSource, imgDataSource.GrabImage(imgSettings));
            }
            else if(tileSetDefinition.Quads.Count == 1)
            {
                int index = tileSetDefinition.Quads[0].Item1;
                var imgDataSource = SalMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, index);
                images.Add(imgDataSource, imgDataSource.GrabImage(imgSettings));
            }
            else
            {
                var dataSources = new List<IImageDataSource>();
                foreach (var quad in tileSetDefinition.Quads)
                {
                    dataSources.Add(SalMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad.Item1));
                }
                images = SalMicroscope.Imaging.GrabImage(imgSettings, dataSources);
            }
            SetCurrentActivityDescription("Saving Image...", tileSetDefinition.Guid);
            {
                int channelIndex = 0;
                // The channel index follows the enumeration order of the returned dictionary, not
                // the quad index. With two quads, the files get {3} = 0 and {3} = 1.
                foreach (KeyValuePair<IImageDataSource, AdornedImage> imageKvp in images)
                {
                    AdornedImage image = imageKvp.Value;
                    string filename = string.Format(filenamePattern, tileXY.Y+1, tileXY.X+1, 0, channelIndex, 0) + ".tif";
                    filename = Path.Combine(destinationFolder, filename);
                    AdornedImageIO.Save(filename, image);
                    // Each image is disposed right after saving, so TileAcquired handlers receive
                    // only the file name.
                    image.Dispose();
                    OnTileAcquired(tileXY, channelIndex, filename, tileSetDefinition.Guid);
                    channelIndex++;
                }
            }
        }

        /// <summary>
        /// The ion beam always writes TargetValue, just as when degauss is requested. For the
        /// electron beam without degauss, TargetValueNoDegauss is written instead.
        /// </summary>
        private static void SetWorkingDistance(Rendario.Types.Length wd, bool degauss, Rendario.Common.Metadata.BeamType beamType)
        {
            if (degauss || beamType == Rendario.Common.Metadata.BeamType.Ion)
            {
                SalMicroscope.Beams[beamType].WorkingDistance.TargetValue = Convert(wd);
            }
            else
            {
                SalMicroscope.Beams[beamType].WorkingDistance.TargetValueNoDegauss = Convert(wd);
            }
        }

        /// <summary>
        /// These Convert overloads translate Rendario.Types units into Common.Quantities values in
        /// SI base units: volts, amperes, meters and seconds.
        /// </summary>
        private static Voltage Convert(Volt volt)
        {
            return new Voltage(volt.GetValue(VoltUnit.Volts));
        }

        private static Current Convert(Ampere amps)
        {
            return new Current(amps.GetValue(AmpereUnit.Ampere));
        }

        private static Rendario.Common.Quantities.Length Convert(Rendario.Types.Length length)
        {
            return new Rendario.Common.Quantities.Length(length.GetValue(LinearUnit.Meters));
        }

        /// <summary>
        /// Only X and Y are read, and they are interpreted as meters; R, AT and Z are not carried
        /// across.
        /// </summary>
        private static PointLength Convert(Rendario.Applications.SAL.Position pos)
        {
            return new PointLength(pos.X.Value, pos.Y.Value, LinearUnit.Meters);
        }

        private static Rendario.Applications.SAL.Position Convert(PointLength pos)
        {
            return new Position { X = Convert(pos.X), Y = Convert(pos.Y) };
        }

        private static Rendario.Common.Quantities.Time Convert(Dwell orig)
        {
            return new Rendario.Common.Quantities.Time(orig.GetValue(TimeUnit.Seconds));
        }

        /// <summary>
        /// Checkpoint called between long steps; the thrown exception unwinds through the tile and
        /// inner finally blocks to the stop catch in Run.
        /// </summary>
        protected void StopIfNeeded()
        {
            if (stopRequested)
            {
                throw new StopExecutionException();
            }
        }

        protected void SetCurrentActivityDescription(string desc, Guid tileSetDefGuid)
        {
            // Consecutive identical descriptions are suppressed, so the event fires only when the
            // text changes.
            if (desc != currentActivityDescription)
            {
                currentActivityDescription = desc;
                var handler = CurrentActivityDescriptionChanged;
                if (handler != null)
                {
                    handler(this, new ActivityDescriptionChangedEventArgs { ActivityDescription = currentActivityDescription, TileSetGuid = tileSetDefGuid });
                }
            }
        }


    }
}
