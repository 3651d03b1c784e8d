// Stand-in for a vendor's third-party detector plug-in: ready at every check; each activity writes a PNG of its own
// into the temporary folder and returns it with Success and the custom parameters it was given.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RENDARIO.Applications.GenericInterface.Version2;

namespace ThirdPartyDetector
{
    public class SimulatedDetectorActivity : IAutomationActivity
    {
        private ProjectInfo projectInfo;
        private Dictionary<string, object> customParameters;

        public void Initialize(ProjectInfo projectInfo, Dictionary<string, object> customParameters)
        {
            this.projectInfo = projectInfo;
            this.customParameters = customParameters;
        }

        public DetectorReadyResult IsDetectorReady()
        {
            return new DetectorReadyResult { DetectorReadyState = DetectorReadyState.Ready };
        }

        public ActivityExecutionResult Execute(string activityValue, int index, uint row, uint column)
        {
            string filename = Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}_{2}_{3}.png", projectInfo.ProjectGuid, row, column, index));
            using (var bitmap = new Bitmap(256, 192))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.FromArgb((int) (row * 50 % 256), (int) (column * 50 % 256), 128));
                }
                bitmap.Save(filename, ImageFormat.Png);
            }
            return new ActivityExecutionResult
            {
                Result = ActivityResult.Success,
                MessageString = activityValue,
                ImageDescriptor = new ImageDescriptor { Filename = filename },
                CustomParameters = new Dictionary<string, object>(customParameters)
            };
        }
    }
}
