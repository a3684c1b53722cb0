/*
 * Wraps one focus point for display and gets its active state from the owning VisModel.
 */
using Sandbox.Visualisation.FileSystem;

namespace Sandbox.Visualisation
{
    public class MethodVisualisationPointModel
    {
        private readonly VisModel parentModel;

        public MethodVisualisationPoint Point { get; set; }
        /// <summary>
        /// Compares references, so this is true only for the exact point that VisualisationCore
        /// last set as ActivePoint.
        /// </summary>
        public bool IsActive => this.parentModel.ActivePoint == Point;

        public string Desc => Point.Description;

        public bool AlwaysContinue {
            get {
                return Point.AlwaysContinue; 
            }
            set {
                // Writes through to the shared point, so AskToContinue sees the change the next
                // time it reads the active point.
                Point.AlwaysContinue = value;
            }
        }

        public MethodVisualisationPointModel(VisModel allViewModel)
        {
            parentModel = allViewModel;
        }
    }
}
