/*
 * Holds the state a data-bound view shows for method visualisation: the method options, the
 * selected and running ones, the running method's points, pause state and persisting
 * visualisations. Each property with a backing field raises PropertyChanged with its own name, and
 * some also raise it for names that depend on them so those bindings refresh. VisPoints is rebuilt
 * from RunningInstance on every read rather than stored.
 */
using Sandbox.Visualisation.FileSystem;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Sandbox.Visualisation
{
    public class VisModel : INotifyPropertyChanged
    {
        public ObservableCollection<MethodVisualisationOptions> MethodOptions { get; set; }

        private MethodVisualisationOptions selectedItem;
        public MethodVisualisationOptions SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        private MethodVisualisationOptions runningInstance;
        public MethodVisualisationOptions RunningInstance
        {
            get { return runningInstance; }
            set
            {
                runningInstance = value;
                OnPropertyChanged("RunningInstance");
                // VisPoints is derived from RunningInstance, so its listeners are told to re-read
                // it here; otherwise the point list would stay stale.
                OnPropertyChanged("VisPoints");
            }
        }

        public ObservableCollection<MethodVisualisationPointModel> VisPoints
        {
            get
            {
                if (RunningInstance != null)
                {
                    // Each read builds a new collection and new wrapper models, each given this
                    // model, so edits to a returned collection are not kept between reads.
                    return new ObservableCollection<MethodVisualisationPointModel>(RunningInstance.VisPoints.Select(vp => new MethodVisualisationPointModel(this) { Point = vp }));
                }
                // With no running instance, bindings receive null rather than an empty collection.
                return null;
            }
        }

        private MethodVisualisationPointModel selectedVisPoint;
        public MethodVisualisationPointModel SelectedVisPoint
        {
            get { return selectedVisPoint; }
            set
            {
                selectedVisPoint = value;
                OnPropertyChanged("SelectedVisPoint");
            }
        }

        private bool gameIsPaused;
        public bool GameIsPaused
        {
            get { return gameIsPaused; }
            set
            {
                gameIsPaused = value;
                OnPropertyChanged("GameIsPaused");
                // Bindings on PauseButtonIsVisible and ContinueButtonIsVisible are told to refresh
                // whenever the pause flag changes.
                OnPropertyChanged("PauseButtonIsVisible");
                OnPropertyChanged("ContinueButtonIsVisible");
            }
        }

        /// <summary>
        /// Changes to this and ActivePoint raise no PropertyChanged, so bound views will not update
        /// when they are set.
        /// </summary>
        public bool KeepVisOnScreen { get; set; }

        public MethodVisualisationPoint ActivePoint { get; set; }

        private object inspectedObject;
        public object InspectedObject
        {
            get
            {
                return inspectedObject;
            }
            set
            {
                inspectedObject = value;
                OnPropertyChanged("InspectedObject");
            }
        }

        public ObservableCollection<ViewModels.PersistingVisualisation> PersistingVisualisations { get; set; }

        private ViewModels.PersistingVisualisation selectedPersistVisItem;
        public ViewModels.PersistingVisualisation SelectedPersistVisItem
        {
            get { return selectedPersistVisItem; }
            set
            {
                selectedPersistVisItem = value;

                OnPropertyChanged("SelectedPersistVisItem");
            }
        }
        
        public void OnPropertyChanged(string propertyName)
        {
            // Does nothing when no handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public VisModel()
        {
            // MethodOptions is not created here and stays null until assigned.
            PersistingVisualisations = new ObservableCollection<ViewModels.PersistingVisualisation>();
        }
    }
}
