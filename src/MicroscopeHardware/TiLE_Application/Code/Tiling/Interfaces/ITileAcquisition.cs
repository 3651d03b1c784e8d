/*
 * Contract between the application and a tile acquisition engine. Run takes a tile set, a
 * destination folder and a project path, and Pause, Resume and Stop control the run. Progress
 * comes back only through events: Started, Completed and Stopped for the whole run, TileStart,
 * TileAcquired, TileFinish and TileError for each tile, plus changes to the activity text, the
 * acquisition state and the stage rotation calibration. Most event arguments carry the tile set
 * GUID, so a listener can tell the events of different sets apart.
 */
using System;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    public enum TileAcquisitionState { Idle, Acquiring }

    public interface ITileAcquisition
    {
        event EventHandler Started;
        event EventHandler Completed;
        event EventHandler Stopped;
        event EventHandler<ActivityDescriptionChangedEventArgs> CurrentActivityDescriptionChanged;
        event EventHandler<StateChangedEventArgs> TileAcquisitionStateChanged;
        event EventHandler<TileAcquiredEventArgs> TileAcquired;
        event EventHandler<TileErrorEventArgs> TileError;
        event EventHandler<TileStartEventArgs> TileStart;
        event EventHandler<TileFinishEventArgs> TileFinish;
        event EventHandler<StageRotationCalibrationChangedEventArgs> StageRotationCalibrationChanged;

        string CurrentActivityDescription { get; }
        TileAcquisitionState TileAcquisitionState { get; }

        void Pause();
        void Resume();
        void Run(TileSetDefinition tileSet, string destinationFolder, string projectPath);
        void Stop();
    }

    public class StateChangedEventArgs : EventArgs
    {
        public TileAcquisitionState NewState { get; set; }
    }

    public class TileEventArgs : EventArgs
    {
        public uint Column { get; set; }
        public uint Row { get; set; }
        public Guid TileSetGuid { get; set; }
    }

    /// <summary>
    /// Adds nothing to TileEventArgs; listeners tell start and finish apart only by the event they
    /// subscribe to.
    /// </summary>
    public class TileStartEventArgs : TileEventArgs { }

    public class TileFinishEventArgs : TileEventArgs { }

    /// <summary>
    /// ChannelIndex says which channel the image in Filename belongs to.
    /// </summary>
    public class TileAcquiredEventArgs : TileEventArgs
    {
        public int ChannelIndex { get; set; }
        public string Filename { get; set; }
    }

    /// <summary>
    /// Does not derive from TileEventArgs, so an error carries no row or column.
    /// </summary>
    public class TileErrorEventArgs : EventArgs
    {
        public Guid TileSetGuid { get; set; }
        public Exception Exception { get; set; }
    }

    public class ActivityDescriptionChangedEventArgs : EventArgs
    {
        public string ActivityDescription { get; set; }
        public Guid TileSetGuid { get; set; }
    }

    public class StageRotationCalibrationChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Values are set only here and are read-only afterwards.
        /// </summary>
        public StageRotationCalibrationChangedEventArgs(bool isSet, Rendario.Common.Metadata.BeamType beamType, Rendario.Types.Angle angle)
        {
            IsSet = isSet;
            BeamType = beamType;
            Angle = angle;
        }

        public bool IsSet { get; private set; }
        public Rendario.Common.Metadata.BeamType BeamType { get; private set; }
        public Rendario.Types.Angle Angle { get; private set; }
    }
}
