/*
 * Defines the contract a detector plugin implements and the small data types that pass in and out
 * of it. A caller hands Initialize a ProjectInfo and a dictionary of custom parameters, polls
 * IsDetectorReady for a Ready, Notify or Error state with an optional message and exception, then
 * calls Execute once per tile, giving an index and the tile's row and column. Execute reports
 * Success, Error or Stopped and can return an image descriptor and further custom parameters.
 */
using System;
using System.Collections.Generic;

namespace RENDARIO.Applications.GenericInterface.Version2
{
    public enum DetectorReadyState { Ready, Notify, Error }

    public enum ActivityResult { Success, Error, Stopped }

    // The contract that a third-party detector implements.
    public interface IAutomationActivity
    {
        void Initialize(ProjectInfo projectInfo, Dictionary<string, object> customParameters);
        DetectorReadyResult IsDetectorReady();
        ActivityExecutionResult Execute(string activityValue, int index, uint row, uint column);
    }

    public class ProjectInfo
    {
        /// <summary>
        /// Only the GUID is stored from the constructor's arguments.
        /// </summary>
        public ProjectInfo(Guid projectGuid, string projectName, uint rows, uint columns)
        {
            ProjectGuid = projectGuid;
        }

        public Guid ProjectGuid { get; private set; }
    }

    public class DetectorReadyResult
    {
        public DetectorReadyState DetectorReadyState { get; set; }
        public string MessageString { get; set; }
        public Exception Exception { get; set; }
    }

    public class ImageDescriptor
    {
        public string Filename { get; set; }
    }

    public class ActivityExecutionResult
    {
        public ActivityResult Result { get; set; }
        public string MessageString { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// Names the image file the detector produced for this activity, when there is one.
        /// </summary>
        public ImageDescriptor ImageDescriptor { get; set; }
        public IDictionary<string, object> CustomParameters { get; set; }
    }
}
