/*
 * Builds and runs the editor's main window: a Blockly web view for editing workspaces, a tree of
 * the project's timeline and export items, an error list and a 3D view with its toolbar. New,
 * open, recent-file and close each offer to save a modified session first. Opening and creating
 * both go through OnProjectLoad, which resets selections, wires the project's UI delegates to this
 * form, rebuilds the tree and master tree and prepares the editor. The active timeline item's XML
 * moves into the browser through setXml and back through getXml, and is written back before
 * another item opens or the project is saved. Toolbar drop-downs and tick-marked menu commands
 * write view and selection flags to BProject, and worker threads reach the UI through the dispatch
 * delegates.
 */
using CodeModel.Blockly;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Editor.Desktop.Licencing;
using Eto.CodeModel;
using Eto.Drawing;
using Eto.Forms;
using FileFolderTreeview.Models;
using Ode.Model;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.GUI;
using SandboxLib.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CodeModel.Editor.Desktop.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Options of the View drop-down. CreateMenuDropDown lists the member names in declaration
        /// order, so a member's int value is its drop-down index; MainForm_Shown relies on this
        /// when it selects an entry by casting a member to int. Reordering the members changes
        /// which entry each index shows.
        /// </summary>
        public enum ViewStyle
        {
            Fill_and_Contours,
            Contours_Only,
            Fill,
            Wireframe,
            Fill_and_Wireframe,
            Textured,
            /// <summary>
            /// Selected by MainForm_Shown when the default project is open.
            /// </summary>
            Textured_and_Physics_Bodies,
            Physics_Bodies,
            Physics_Bodies_and_Wireframe,
            UV_Map,
            UV_Map_and_Wireframe,
        }
        /// <summary>
        /// Set once in the constructor from an embedded resource and shared statically, as well as
        /// being used as this form's icon.
        /// </summary>
        public static Eto.Drawing.Icon WaveformIcon; 

        /// <summary>
        /// Replaced by each CreateProject or OpenProject. It is null before the first project
        /// loads, and also after a failed OpenProject, which assigns the failed load result before
        /// returning.
        /// </summary>
        public BProject project;
        /// <summary>
        /// Timeline item whose XML is shown in the Blockly editor, or null when none is open. Its
        /// XML is read back from the browser before another item opens and on every save.
        /// </summary>
        public TimelineItem activeTimelineItem;
        /// <summary>
        /// False while setXml runs and true once CallWorkspaceLoaded finishes.
        /// GetWorkspaceXmlAndSave does nothing while it is false, so an editor that has not loaded
        /// an item's XML is never saved over that item.
        /// </summary>
        public bool WorkspaceLoaded = false;
        /// <summary>
        /// Set once in MainForm_Shown. OpenInBlocklyEditor2 loads XML and GetWorkspaceXmlAndSave
        /// saves only after it is true.
        /// </summary>
        public bool BrowserLoaded = false;
        /// <summary>
        /// Row list behind workspaceTree. New rows go in at the same index as their file item in
        /// the project root's Children, which keeps the two lists in the same order.
        /// </summary>
        public TreeGridItemCollection workspaceRootItems;
        /// <summary>
        /// Recreated by SetupResourcesFileWatch on each project load, replacing the watcher stored
        /// here.
        /// </summary>
        public FileSystemWatcher resourcesDirWatch; // must be global so GC doesn't collect when we need it!
        /// <summary>
        /// Invoked last in OnProjectLoad, after the tree, master tree, editor and error list are
        /// set up.
        /// </summary>
        public System.Action onProjectLoadedCallback;
        /// <summary>
        /// Thread that built the form. The dispatch delegates compare the current thread against it
        /// to choose between running an action inline and queuing it.
        /// </summary>
        public Thread uiThread;

        /// <summary>
        /// Latest text given to UIDispatchStatus. A queued label update reads this field when it
        /// runs, so it shows the newest message rather than the one that queued it.
        /// </summary>
        string nextStatusMessage;
        bool awaitingStatusMessageUpdate = false;

        //for workspace list drag drop, keep track of the mouse down and up events
        bool treeMouseDown = false;
        /// <summary>
        /// Set by a mouse move while the button is down and an item was recorded;
        /// WorkspaceTree_MouseUp reorders rows only when it is true.
        /// </summary>
        bool treeMouseIsDragging = false;
        /// <summary>
        /// Item that was selected when the mouse went down; this is the row moved on release.
        /// </summary>
        ITreeGridItem treeMouseDownItem = null;

        /// <summary>
        /// Each flag is true while its drop-down's opening handler replaces DataStore and
        /// SelectedIndex, so the matching select handler ignores the selection changes raised
        /// during the rebuild.
        /// </summary>
        bool focusMenuOpening = false;
        bool uvMenuOpening = false;
        bool animMenuOpening = false;

        /// <summary>
        /// Filter states for the error list, flipped by the filter buttons. UpdateErrorList still
        /// counts entries that these flags hide.
        /// </summary>
        bool showErrors = true;
        bool showWarnings = true;

        // True when the last save was meant to ask for a new location and no location was saved.
        bool saveAsCancelled = false;

        /// <summary>
        /// Only DevTools window, created on demand by ShowHideDevTools. It is reset to null when
        /// the window closes, so the next request opens a new one.
        /// </summary>
        public DevTools devTools;

        /// <summary>
        /// True while the error table sits at the bottom of the left column (mainLeftContainer);
        /// false while it spans the bottom of mainContainer.
        /// </summary>
        bool errorListIsShiftedLeft = true;

        //MAJOR execution switches
        public const bool SETUP_FOR_SCREEN_CAPTURE = false;

        /// <summary>
        /// Height in pixels of each toolbar row built here.
        /// </summary>
        public const int MENU_HEIGHT = 25;

        //UI controls 
        public Splitter mainContainer;
        /// <summary>
        /// Vertical splitter: the editor and workspace tree above, the error table or an empty
        /// panel below.
        /// </summary>
        public Splitter mainLeftContainer;
        /// <summary>
        /// Splits the editor area (Panel1) from the workspace tree (Panel2). Panel1 is swapped
        /// between blocklyEditor and exportItemLayout to match the kind of item selected.
        /// </summary>
        public Splitter leftContainer;
        public Panel disablePanel;
        public TableLayout blocklyEditor;
        public TableLayout exportItemLayout;
        public ExportModelPanel exportPanel;
        public TableLayout errorTable;
        public TableLayout welcomeScreen;
        /// <summary>
        /// Hosts the Blockly page. Workspace XML, resource file names and block selection all pass
        /// through ExecuteScript calls on it.
        /// </summary>
        public WebView blocklyBrowser;
        public TreeGridView workspaceTree;
        public MonogameSurface dx3dViewSurface;
        /// <summary>
        /// Shows the BlockErrorItem rows that UpdateErrorList keeps after filtering.
        /// </summary>
        public GridView errorList;

        /// <summary>
        /// File menu entry whose sub-items AddRecentFile rebuilds from the user config's recent
        /// file list.
        /// </summary>
        public ButtonMenuItem recentFilesItem;
        

        /// <summary>
        /// View, Focus, UV and Anim drop-downs on the 3D toolbar. Index 0 of Focus, UV and Anim is
        /// the string "Selection" or "None"; the entries after it are tree variables.
        /// </summary>
        public DropDown viewMenu;
        public DropDown focusMenu;
        public DropDown uvMenu;
        public DropDown animMenu;

        /// <summary>
        /// Row icons for the error list; they are loaded before CreateErrorListToolbar uses them as
        /// button images.
        /// </summary>
        public Eto.Drawing.Bitmap errorIcon;
        public Eto.Drawing.Bitmap warningIcon;

        public Button filterErrorsBtn;
        public Button filterWarningsBtn;
        public Button errorListShiftLeftRightBtn;
        /// <summary>
        /// True between CellEditing and CellEdited, so a Delete key typed while renaming a row does
        /// not delete the item.
        /// </summary>
        protected bool WorkspaceItemTextBeingEdited = false;

        /// <summary>
        /// Menu shown under addButton, holding the add-item commands and Add Existing Item.
        /// </summary>
        public ContextMenu addWorkspaceBtnMenu;

        /// <summary>
        /// Icons per workspace item type. CreateWorkspaceBrowser assigns them while
        /// InitializeComponent builds Content, which happens before InitializeComponent gives them
        /// to the matching add commands.
        /// </summary>
        public Eto.Drawing.Bitmap patternIcon;
        public Eto.Drawing.Bitmap composeIcon;
        public Eto.Drawing.Bitmap uvIcon;
        public Eto.Drawing.Bitmap poseIcon;
        public Eto.Drawing.Bitmap clipIcon;
        public Eto.Drawing.Bitmap exportIcon;
        public Button addButton;

        /// <summary>
        /// 3D toolbar row holding the drop-downs and the Show, Enable and Vis buttons.
        /// </summary>
        public TableLayout _3dviewtoolbar;
        public Button _3dViewToolbarShowBtn;
        public Button _3dViewToolbarEnableBtn;
        public Button _3dViewToolbarVisBtn;

        /// <summary>
        /// Pop-up menus opened under the three toolbar buttons. Each command's Tag holds its own
        /// menu item so that its tick can be changed.
        /// </summary>
        public ContextMenu _3dviewShowMenu;
        public ContextMenu _3dviewEnableMenu;
        public ContextMenu _3dviewVisMenu;

        /// <summary>
        /// Checkmark image. A menu item counts as checked exactly when its Image is non-null;
        /// SwapMenuItemIsChecked and SetMenuItemIsChecked both read it that way.
        /// </summary>
        public Eto.Drawing.Bitmap tickIcon;

        /// <summary>
        /// The three visualisation options exclude each other: each handler switches its own option
        /// and turns the other two off.
        /// </summary>
        public Command visNormalsCommand;
        public Command visUVMeshesCommand;
        public Command visCSGProcessCommand;

        /// <summary>
        /// Shows "Status: " followed by the latest UIDispatchStatus message.
        /// </summary>
        public Label statusLabel;

        public MainForm()
        {
            // InitializeComponent creates every control field first. The constructor runs on the
            // UI thread, so the thread stored next is the one the dispatch delegates compare
            // against.
            InitializeComponent();
            uiThread = Thread.CurrentThread;
            Shown += MainForm_Shown;
            Closing += MainForm_Closing;

            // The window icon is read from an embedded resource under this namespace prefix.
            var namespacePrefix = "BrisaLia.Editor.Desktop";
            // Stored in the static WaveformIcon and also set on this form.
            var icon = WaveformIcon = Eto.Drawing.Icon.FromResource("{0}.Resources.Icon.data_wave.ico".ToFormat(namespacePrefix));
            Icon = icon;
        }

        private void MainForm_Closing(object sender, CancelEventArgs e)
        {
            // Test mode closes without any prompt.
            if (BProject.IsTestMode)
                return;

            // Closing is cancelled on Cancel. No leaves without saving; Yes saves and then
            // closes, unless the save is cancelled.
            if (BProject.saveSession.ShouldShowSaveDialog)
            {
                var result = MessageBox.Show(this, "This project has been modified. Do you want to save your changes?", "Waveform", MessageBoxButtons.YesNoCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                } else if(result == DialogResult.Yes)
                {
                    // A Yes can end without saving when the default project is open and its Save
                    // As dialog is dismissed or refused; saveAsCancelled then keeps the window
                    // open.
                    SaveProjectCommand_Executed(null, null);
                    if (saveAsCancelled)
                        e.Cancel = true;
                }
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Loads the 3D surface control now that the form is on screen.
            dx3dViewSurface.LoadControl();
            BrowserLoaded = true; //assumes the browser will have loaded by the time the process gets here... Pretty safe bet

            // Both filter buttons start with Tag false. Toggling each once turns them on, which
            // matches showErrors and showWarnings starting true.
            ToggleErrorEnabled(filterErrorsBtn);
            ToggleErrorEnabled(filterWarningsBtn);

            //load the default project on first load
            var defaultProjectFilepath = Path.GetFullPath("../Samples/DefaultProject/DefaultProject.wfxml");
            // The path is resolved against the process's current directory. If the default project
            // exists there it is opened without being added to recent files, and the session is
            // flagged so that a later save asks for a new location.
            if (File.Exists(defaultProjectFilepath))
            {
                OpenProject(defaultProjectFilepath, false);
                
                BProject.saveSession.DefaultProjectOpen = true;
            }

            // Runs whether or not the default project was opened.
            BProject.OnChangeObj.SetWelcomeScreenHeader();

            if (BProject.saveSession.DefaultProjectOpen)
            {
                // This runs after OpenProject, whose OnProjectLoad set the view to index 0, so it
                // overrides that. The first UV layout and the second compose block (Skip(1)) are
                // then selected; either is null when the project has too few such blocks.
                viewMenu.SelectedIndex = (int)ViewStyle.Textured_and_Physics_Bodies;

                var uvToSelect = BProject.Instance.Master.AllRootBlocks.OfType<UVLayoutBlock>().FirstOrDefault();
                BProject.UserSelection.SetSelectedUVBlock(uvToSelect);

                var modelToSelect = BProject.Instance.Master.AllRootBlocks.OfType<ComposeVarBlock>().Skip(1).FirstOrDefault();
                BProject.UserSelection.SetSelectedModel(modelToSelect);
            }
        }

        private void NewProjectCommand_Executed(object sender, EventArgs e)
        {            
            // Same save prompt as on close: Cancel aborts, Yes saves first, No goes on and drops
            // the changes.
            if (BProject.saveSession.ShouldShowSaveDialog)
            {
                var result = MessageBox.Show(this, "This project has been modified. Do you want to save your changes?", "Waveform", MessageBoxButtons.YesNoCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                if (result == DialogResult.Cancel)
                {
                    return;
                }
                else if (result == DialogResult.Yes)
                {
                    SaveProjectCommand_Executed(null, null);
                }
            }

            // The chosen path names the new project; CreateProject turns it into a folder plus a
            // project file inside it.
            var dlg = new SaveFileDialog();
            dlg.Filters.Add("*.wfxml (Waveform Projects)|*.wfxml");

            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                CreateProject(dlg.FileName);
            }
        }

        public void CreateProject(string solutionDirWithExt)
        {
            BProject.saveSession.CloseSession();
            // Strips the extension to get the folder, then places a file with the original name
            // inside it. Example: work/Robot.wfxml gives the folder work/Robot and the project
            // file work/Robot/Robot.wfxml.
            var solutionDirWithoutExt = solutionDirWithExt.Remove(solutionDirWithExt.Length - Path.GetExtension(solutionDirWithExt).Length);
            var filepath = Path.Combine(solutionDirWithoutExt, Path.GetFileName(solutionDirWithExt));

            // The folder is created before BProject.Create is given the file path inside it.
            DirectoryExt.Create(solutionDirWithoutExt);
            project = BProject.Create(filepath);
            // The save session starts from the solution and project directories that the new
            // project reports.
            BProject.saveSession.StartNewSession(project.project.SolutionDir, project.project.ProjectDir);


            // The new project is written to disk once straight away.
            project.Save(false);

            Title = filepath;

            // The tree gets an empty row list here; OnProjectLoad refills it from the project
            // root.
            workspaceRootItems = new TreeGridItemCollection();
            workspaceTree.DataStore = workspaceRootItems;


            // Always adds the new project to recent files.
            OnProjectLoad(filepath, true);
        }

        private void OpenProjectCommand_Executed(object sender, EventArgs e)
        {
            if (BProject.saveSession.ShouldShowSaveDialog)
            {
                var result = MessageBox.Show(this, "This project has been modified. Do you want to save your changes?", "Waveform", MessageBoxButtons.YesNoCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                if (result == DialogResult.Cancel)
                {
                    return ;
                }else if (result == DialogResult.Yes)
                {
                    SaveProjectCommand_Executed(null, null);
                }
            }

            // Only .wfxml project files are offered.
            var dlg = new OpenFileDialog();
            dlg.Filters.Add("*.wfxml (Waveform Projects)|*.wfxml");

            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                OpenProject(dlg.FileName);
            }
        }

        public void OpenProject(string filepath, bool addToRecentFiles = true)
        {
            // The previous session is closed before loading. A failed load therefore leaves no
            // session open and project set to the null result, and returns after an error box.
            BProject.saveSession.CloseSession();
            project = BProject.Load(filepath);
            if (project == null)
            {
                MessageBox.Show(this, "Unable to open the project " + filepath, "Waveform", MessageBoxType.Error);
                return;
            }
            // The session starts only after a successful load, from the loaded project's
            // directories.
            BProject.saveSession.StartNewSession(project.project.SolutionDir, project.project.ProjectDir);
            Title = filepath;
            OnProjectLoad(filepath, addToRecentFiles);
        }

        /// <summary>
        /// Walks the root folder and all its descendants in the order SelfAndDescendants yields
        /// them, adding one root-level row per timeline or export item; folders and other items get
        /// no row. Each call replaces the whole row list.
        /// </summary>
        public void PopulateWorkspaceTree()
        {
            workspaceRootItems = new TreeGridItemCollection();
            foreach (var item in ((FolderItem)project.project.Root).SelfAndDescendants)
            {
                if (item is TimelineItem)
                    workspaceRootItems.Add(new WorkspaceListItem(item as TimelineItem, null));
                else if (item is ExportItem)
                    workspaceRootItems.Add(new WorkspaceListItem(null, item as ExportItem));
            }

            // The new list is assigned and the view reloaded, so rows from the previous project
            // are dropped.
            workspaceTree.DataStore = workspaceRootItems;
            workspaceTree.ReloadData();
        }

        private void OnProjectLoad(string filepath, bool addToRecentFiles = true)
        {
            // Order here matters: state is cleared and the drop-downs reset to index 0 first, the
            // project's UI delegates are hooked to this form, then the tree is built, then the
            // master tree, then item types are set from it.
            BProject.ClearAll();
            //defaults to full view for each project load
            focusMenu.SelectedIndex = 0;
            uvMenu.SelectedIndex    = 0;
            animMenu.SelectedIndex  = 0;

            // Hooks the project's UI delegates to this form before the master tree is created or
            // the editor is loaded.
            SetupBProjectUIActions();

            PopulateWorkspaceTree();

            // Builds a master tree over the project root and makes it active; later tree
            // selections go through BProject.Instance.Master.
            CreateAndSetNewMaster();
            //Setup the Asset Type based on first block type
            SetWorkspaceItemIconsToFirstBlockType();

            //make sure the blockly window is visible
            if (leftContainer.Panel1 != blocklyEditor)
            {
                // The export panel may still be showing from the previous project.
                leftContainer.Panel1 = blocklyEditor;
            }

            // When the Blockly page is already open it is cleared to an empty workspace with no
            // active item. On the welcome page nothing is loaded until an item is chosen.
            if (!BProject.OnChangeObj.OnWelcomeScreen)
                OpenInBlocklyEditor(null);

            if (addToRecentFiles)
                AddRecentFile(filepath);



            // Refreshes the error list and its counts for the new project.
            UpdateErrorList();

            // A watcher on the textures folder sends its file list to the Blockly page on each
            // change.
            SetupResourcesFileWatch();

            // The view resets to the first style on every load; MainForm_Shown may change it
            // afterwards for the default project.
            viewMenu.SelectedIndex = 0;
            onProjectLoadedCallback?.Invoke();
        }


        private void SetupBProjectUIActions()
        {
            // Runs the action inline on the UI thread; from any other thread it is queued with
            // AsyncInvoke and the call returns without waiting.
            project.UIDispatchAction = (Action action) =>
            {
                if (Thread.CurrentThread == uiThread)
                {
                    action();
                }
                else
                {
                    Application.Instance.AsyncInvoke(action);
                }

            };
            // Blocking variant. From a worker thread it queues the action and polls every 10 ms
            // until the action has run, with VisualiserAnimationInProcess true for that span. On
            // the UI thread it runs the action inline, since waiting there would block the queue
            // it waits on.
            project.UIDispatchActionAndWait = (Action action) =>
            {
                if (Thread.CurrentThread == uiThread)
                {
                    action();
                }
                else
                {
                    // Obj<bool> is the shared flag the queued action sets and the polling loop
                    // reads.
                    var awaiter = new Obj<bool>(false);
                    Atom.VisualiserAnimationInProcess = true;
                    Application.Instance.AsyncInvoke(() =>
                    {
                        action();
                        awaiter.Value = true;
                        Atom.VisualiserAnimationInProcess = false;
                    });
                    while (!awaiter.Value)
                        Thread.Sleep(10);
                }
            };

            // Keeps the newest message and queues a label update that shows whichever message is
            // current when it runs.
            project.UIDispatchStatus = (string msg) =>
            {
                nextStatusMessage = msg;
                if (!awaitingStatusMessageUpdate)
                    Application.Instance.AsyncInvoke(() =>
                    {
                        statusLabel.Text = "Status: " + nextStatusMessage;
                        awaitingStatusMessageUpdate = false;
                    });
            };

            // Enables or disables the whole form on the calling thread, without dispatching.
            project.UIToggleEnabled = (bool state) =>
            {
                Enabled = state;
            };

            // Clears only the selections whose drop-down is at index 0 ("Selection" or "None"), so
            // models the user picked from a menu stay in the 3D view.
            project.UIDispatchClearNonLockedItemsFrom3dView = () =>
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    //clear these selections first so that when the models are removed their index in UI lists is correct
                    if (animMenu.SelectedIndex == 0)
                        BProject.UserSelection.ClearAnimation();

                    if (uvMenu.SelectedIndex == 0)
                        BProject.UserSelection.ClearUV();

                    if (focusMenu.SelectedIndex == 0)
                    {
                        BProject.UserSelection.ClearModel();
                        BProject.UserSelection.ClearPhysics();
                    }
                });
            };

            // Rebuilds the workspace tree on the UI thread from the project's current items.
            project.UIRefreshWorkspaceTree = () =>
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    PopulateWorkspaceTree();
                });
            };

            // Reloads the active item's tab XML into the browser and does nothing when no item is
            // open. With no tab the XML is null, and LoadWorkspace then sends an empty workspace.
            project.UIRefreshJSWorkspace = () =>
            {
                if (activeTimelineItem == null)
                    return;

                Application.Instance.AsyncInvoke(() =>
                {
                    var defaultTabXml = activeTimelineItem.TabItems.SingleOrDefault()?.Xml;
                    LoadWorkspace(defaultTabXml);
                });
            };

            // Any change to the project's error collection refreshes the error list.
            project.BlockErrors.CollectionChanged += BlockErrors_CollectionChanged;

            // Autosave pulls the XML from the browser on the UI thread and saves the active item
            // with its autosave flag set.
            project.AutoSaveWorkspace = () =>
            {
                SaveWorkspace(true);
            };

            // Opens the dev tools window only when none is open; a call while one is open does
            // nothing.
            project.ShowHideDevTools = () =>
            {
                project.UIDispatchAction(() =>
                {
                    if (devTools == null)
                    {
                        devTools = new DevTools();
                        devTools.Closing += (object s, CancelEventArgs ev) => { devTools = null; };
                        devTools.Show();
                    }
                });
            };
        }

        /// <summary>
        /// Calls SetTypeToFirstBlock on each timeline item directly under the project root; items
        /// in sub-folders are not visited.
        /// </summary>
        private void SetWorkspaceItemIconsToFirstBlockType()
        {
            foreach (var wi in BProject.Instance.project.Root.Children)
            {
                if (wi is TimelineItem)
                    (wi as TimelineItem).SetTypeToFirstBlock();
            }
        }



        /// <summary>
        /// Creates the textures folder if it is missing, then watches it for changes, creations,
        /// deletions and renames. Each project load makes a new watcher and stores it in the field.
        /// </summary>
        public void SetupResourcesFileWatch()
        {
            if (!System.IO.Directory.Exists(project.project.TexturesDir))
            {
                DirectoryExt.Create(project.project.TexturesDir);
            }
            resourcesDirWatch = new FileSystemWatcher(project.project.TexturesDir);
            resourcesDirWatch.Changed += ResourcesDirWatch_OnChange;
            resourcesDirWatch.Created += ResourcesDirWatch_OnChange;
            resourcesDirWatch.Deleted += ResourcesDirWatch_OnChange;
            resourcesDirWatch.Renamed += ResourcesDirWatch_OnChange;
            resourcesDirWatch.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Sends every file name in the textures folder to the page's SetResourceDirFileNames. The
        /// sender and arguments are not read, so Control_DocumentLoaded can call this with nulls.
        /// Watcher events arrive on a worker thread, hence the script call goes through
        /// UIDispatchAction.
        /// </summary>
        private void ResourcesDirWatch_OnChange(object sender, FileSystemEventArgs e)
        {
            var files = new DirectoryInfo(project.project.TexturesDir).GetFiles().Select(f => f.Name).ToList();
            char q = '\"';
            // Builds a JavaScript array literal of quoted names. Example: files a.png and b.png
            // give ["a.png", "b.png"].
            var names = "[{0}{1}{0}]".ToFormat(q, string.Join("{0}, {0}".ToFormat(q), files));

            BProject.Instance.UIDispatchAction(() =>
            {
                blocklyBrowser.ExecuteScript("SetResourceDirFileNames({0})".ToFormat(names));
            });
        }

        /// <summary>
        /// Makes two paths comparable: converts them through Uri to a local path, makes that
        /// absolute, drops trailing separators and upper-cases it. Example: C:/Work/a.wfxml/ and
        /// c:\work\A.WFXML both become C:\WORK\A.WFXML on Windows.
        /// </summary>
        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(new Uri(path).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }

        private void SaveProjectCommand_Executed(object sender, EventArgs e)
        {
            // Reset on every save; only the Save As branch below sets it again.
            saveAsCancelled = false;
            if (BProject.Instance == null)
                return;

            // The default project is never saved in place. Its active item is saved as an
            // autosave, then the user must pick a new location.
            if (BProject.saveSession.DefaultProjectOpen)
            {
                if (activeTimelineItem != null)
                    GetWorkspaceXmlAndSave(activeTimelineItem, true);

                // Counts as cancelled until a new location has been saved; MainForm_Closing reads
                // this flag.
                saveAsCancelled = true;

                var dlg = new SaveFileDialog();
                dlg.Filters.Add("*.wfxml (Waveform Projects)|*.wfxml");

                if (dlg.ShowDialog(this) == DialogResult.Ok)
                {
                    var solutionDirWithExt  = dlg.FileName;
                    // Same folder-plus-file split as CreateProject.
                    var solutionDirWithoutExt = solutionDirWithExt.Remove(solutionDirWithExt.Length - Path.GetExtension(solutionDirWithExt).Length);
                    var filepath            = Path.Combine(solutionDirWithoutExt, Path.GetFileName(solutionDirWithExt));

                    // Refuses a location that is the default project's own file, checking both the
                    // picked path and the derived file path inside the new folder.
                    if (NormalizePath(dlg.FileName) == NormalizePath(BProject.Instance.project.Filepath)
                        || NormalizePath(filepath) == NormalizePath(BProject.Instance.project.Filepath)
                        )
                    {
                        global::Eto.Forms.MessageBox.Show(this, "Can not modify the default project", "Waveform", MessageBoxButtons.OK, MessageBoxType.Warning);
                        return;
                    }

                    DirectoryExt.Create(solutionDirWithoutExt);
                    Title = filepath;

                    // Writes the default project into the new folder; the flag is cleared only
                    // after that call.
                    BProject.saveSession.SaveDefaultProjectTo(solutionDirWithoutExt);
                    saveAsCancelled = false;
                                        
                    AddRecentFile(filepath);
                }
            } else
            {
                // Normal save: the active item's XML is written without the autosave flag, then
                // the project is saved.
                if (activeTimelineItem != null)
                    GetWorkspaceXmlAndSave(activeTimelineItem, false);

                BProject.Instance.Save(false);
            }
        }

        private void BlockErrors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Fires for every change to BlockErrors, so adding or removing each error rebuilds the
            // list.
            UpdateErrorList();
        }


        private void AboutCommand_Executed(object sender, EventArgs e)
        {
            new AboutDialog().ShowModal(this);
        }

        private void makeBackupsCommand_Executed(object sender, EventArgs e)
        {
            // Flips the menu tick and stores the new state in the user config, which is saved
            // straight away.
            UserConfigFile.Instance.SetBackupUnsavedSessions(SwapMenuItemIsChecked(sender));
            UserConfigFile.Instance.Save();
        }

        private void checkForUpdatesCommand_Executed(object sender, EventArgs e)
        {
            // Same pattern as the backup toggle: the tick state becomes the config value and the
            // config is saved.
            UserConfigFile.Instance.CheckForUpdatesOnStartup = SwapMenuItemIsChecked(sender);
            UserConfigFile.Instance.Save();
        }


        private void ExitCommand_Executed(object sender, EventArgs e)
        {
            Application.Instance.Quit();
        }

        void AddRecentFile(string filepath)
        {
            // The path is recorded in the user config first, and the menu below is then rebuilt
            // from that list.
            UserConfigFile.Instance.AddRecentFile(filepath);

            //this stuff is all a hack because for some reason when we reload the recent files we loose the menu
            //without having to reload the entire File tool menu
            recentFilesItem.Items.Clear();
            recentFilesItem.Items.AddRange(CreateRecentFilesMenu());
        }

        /// <summary>
        /// On the welcome page this loads the editor page (only when the browser version check
        /// passes) and defers opening the item until the page has loaded, carrying the item and
        /// callback in the browser's Tag. Otherwise the item opens directly.
        /// </summary>
        private void OpenInBlocklyEditor(TimelineItem item, System.Action<string> onCallback = null)
        {
            if(BProject.OnChangeObj.OnWelcomeScreen)
            {
                if(BProject.BrowserVersionIsValid)
                {
                    BProject.OnChangeObj.OnWelcomeScreen = false;
                    // The editor page is loaded from a blockly.webpage folder beside the running
                    // assembly.
                    blocklyBrowser.Url = new Uri(string.Format("file:///{0}/blockly.webpage/index.html", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
                    blocklyBrowser.Tag = new object[] { item, onCallback };
                    blocklyBrowser.DocumentLoaded += Control_DocumentLoaded;
                }
            }
            else
            {
                OpenInBlocklyEditor2(item, onCallback);
            }
        }
        /// <summary>
        /// Queued on the UI thread: first sends the textures file list to the fresh page, then
        /// opens the item stored in Tag.
        /// </summary>
        private void Control_DocumentLoaded(object sender, WebViewLoadedEventArgs e)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                ResourcesDirWatch_OnChange(null, null);
                var param = (object[])blocklyBrowser.Tag;
                // Tag holds {item, callback} from OpenInBlocklyEditor; the as-casts give null for
                // a null item or callback.
                OpenInBlocklyEditor2(param[0] as TimelineItem, param[1] as System.Action<string>);
            });
        }
        private void OpenInBlocklyEditor2(TimelineItem item, System.Action<string> onCallback)
        {
            // Saves the outgoing item's XML as an autosave before the editor content is replaced;
            // reopening the same item skips this.
            if (item != activeTimelineItem && activeTimelineItem != null)
                GetWorkspaceXmlAndSave(activeTimelineItem, true);

            // Marks the editor as unloaded and stops browser events until CallWorkspaceLoaded
            // turns them back on.
            WorkspaceLoaded = false;
            BProject.OnChangeObj.EventRaisingEnabled = false;

            if (item != null)
            {
                // Makes the item's tree the master's selected tree. With a null item the master
                // keeps whatever tree was selected before.
                var tree = item.GetOrCreateTree();
                if (tree != null)
                    BProject.Instance.Master.SetSelectedTree(tree);

                activeTimelineItem = item;
            }
            else
            {
                activeTimelineItem = null;
            }

            //clear the errors for the newly loaded page because we want to recompile with  fresh page load with default intervals outlining models
            BProject.Instance.DispatchRemoveErrorsStartingFrom();

            //make sure all errors are loaded even if blockly can't handle it
            if (BrowserLoaded)
                LoadWorkspace(item?.TabItems.SingleOrDefault()?.Xml, onCallback);
        }

        /// <summary>
        /// Static because it reads only BProject.Instance; returns the master tree it installs.
        /// </summary>
        private static BlocklyMasterTree CreateAndSetNewMaster()
        {
            var master = BlocklyMasterTree.Create(BProject.Instance.project.Root);
            BProject.Instance.SetActiveMasterTree(master);
            return master;
        }

        public void LoadWorkspace(string xmlString, System.Action<string> onCallback = null)
        {
            // The editor stays disabled until the XML is in. With null or empty XML it stays
            // disabled, and WorkspaceLoaded stays false, because CallWorkspaceLoaded runs only for
            // non-empty XML.
            WorkspaceLoaded = false;
            blocklyEditor.Enabled = false;

            // Throws NotSupportedException if the web view was never created.
            var browser = blocklyBrowser ?? throw new NotSupportedException();

            var xmlStringExists = !string.IsNullOrEmpty(xmlString);

            // Escapes backslashes first and then quotes, so the XML fits inside a quoted
            // JavaScript string. Escaping quotes first would have their added backslashes doubled.
            // Example: x="1" becomes x=\"1\".
            var escapedString = xmlStringExists ? xmlString.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'") : "";
            var cmd = $"setXml(\"{escapedString}\")";
            // ExecuteScript returns the script's result as a string, which is handed to
            // onCallback.
            var result = browser.ExecuteScript(cmd);

            // The callback runs even when the XML was empty.
            onCallback?.Invoke(result);

            if (xmlStringExists)
            {
                CallWorkspaceLoaded();
            }
        }

        /// <summary>
        /// Completes a load. It sorts the selected tree's root blocks by position, tells the master
        /// to process the new user changes and pass variables to the page on its next update,
        /// resumes browser events and re-enables the editor.
        /// </summary>
        private void CallWorkspaceLoaded()
        {
            WorkspaceLoaded = true;
            BProject.Instance.Master.SelectedTree?.OrderRootBlocksByXYPosition(true);
            BProject.Instance.Master.newBlocklyUserChangesNeedProcessing = true;
            BProject.Instance.Master.PassVarsToJSOnNextUpdate = true;
            BProject.OnChangeObj.StartEventRaisingEnabled();
            blocklyEditor.Enabled = true;
        }
        /// <summary>
        /// Routed through UIDispatchAction so the browser is only used on the UI thread; called
        /// from another thread it returns before the save runs.
        /// </summary>
        public void SaveWorkspace(bool isAutosave)
        {
            BProject.Instance.UIDispatchAction(() =>
            {
                if (activeTimelineItem != null)
                    GetWorkspaceXmlAndSave(activeTimelineItem, isAutosave);
            });
        }

        /// <summary>
        /// Does nothing until both the browser and the workspace are loaded, and ignores a blank
        /// getXml result, so an empty page never overwrites the item's stored XML. Only the first
        /// tab's XML is written.
        /// </summary>
        public void GetWorkspaceXmlAndSave(TimelineItem item, bool isAutosave)
        {
            if (!BrowserLoaded)
                return;

            if (!WorkspaceLoaded)
                return;

            var xml = blocklyBrowser.ExecuteScript("getXml()");

            if (!string.IsNullOrWhiteSpace(xml))
            {
                item.TabItems[0].Xml = xml;
                item.Save(isAutosave);
            }
        }

        /// <summary>
        /// A row holds either a timeline item or an export item. A timeline item shows the Blockly
        /// editor and opens in it; an export item swaps in the export panel and selects its tree in
        /// the master. No selection does nothing.
        /// </summary>
        void WorkspaceList_SelectionChanged(object sender, EventArgs e)
        {
            var wslItem = workspaceTree.SelectedItem as WorkspaceListItem;
            if (wslItem == null)
                return;

            if (wslItem.item != null)
            {
                if (leftContainer.Panel1 != blocklyEditor)
                {
                    leftContainer.Panel1 = blocklyEditor;
                }
                OpenInBlocklyEditor(wslItem.item);
            }
            else if (wslItem.exportItem != null)
            {
                if (leftContainer.Panel1 != exportItemLayout)
                {
                    leftContainer.Panel1 = exportItemLayout;
                }
                BProject.Instance.Master.SetSelectedTree(wslItem.exportItem.GetOrCreateTree());
                exportPanel.LoadExportItem(wslItem.exportItem);
            }
        }

        void addButton_Executed(object sender, EventArgs e)
        {
            // The add menu opens only once a project exists.
            if (BProject.Instance == null)
                return;

            OpenContextMenuUnderControl(addWorkspaceBtnMenu, addButton);
        }
        public void AddExtrudeProcessCommand_Executed(object sender, EventArgs e)
        {
            // Asks for a name; the lambda's result tells InputBox whether the name was accepted.
            // The embedded XML template is read whole, and AddNewWorkspaceItem fills in its {NAME}
            // placeholder.
            InputBox.ShowDialog(this, "Add Pattern", "Set Name:", "", (name) =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrisaLia.Editor.Desktop.Resources.ExtrudeProcessXmlFormat.txt"))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return AddNewWorkspaceItem(name, TimelineTabItemType.Pattern, text);
                }
            });
        }

        public void AddComposeProcessCommand_Executed(object sender, EventArgs e)
        {
            // Same flow as adding a pattern, using the compose template and the Compose type.
            InputBox.ShowDialog(this, "Add Compose Process", "Set Name:", "", (name) =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrisaLia.Editor.Desktop.Resources.ComposeProcessXmlFormat.txt"))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return AddNewWorkspaceItem(name, TimelineTabItemType.Compose, text);
                }
            });
        }


        public void AddUVLayoutCommand_Executed(object sender, EventArgs e)
        {
            // Same flow as adding a pattern, using the UV layout template and the UV type.
            InputBox.ShowDialog(this, "Add UV Layout", "Set Name:", "", (name) =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrisaLia.Editor.Desktop.Resources.UVLayoutXmlFormat.txt"))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return AddNewWorkspaceItem(name, TimelineTabItemType.UV, text);
                }
            });
        }


        public void addAnimPoseCommand_Executed(object sender, EventArgs e)
        {
            // Same flow as adding a pattern, using the animation pose template and the AnimPose
            // type.
            InputBox.ShowDialog(this, "Add Animation Pose", "Set Name:", "", (name) =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrisaLia.Editor.Desktop.Resources.AnimationPoseXmlFormat.txt"))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return AddNewWorkspaceItem(name, TimelineTabItemType.AnimPose, text);
                }
            });
        }

        public void addAnimClipCommand_Executed(object sender, EventArgs e)
        {
            // Same flow as adding a pattern, using the animation clip template and the AnimClip
            // type.
            InputBox.ShowDialog(this, "Add Animation Clip", "Set Name:", "", (name) =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrisaLia.Editor.Desktop.Resources.AnimationClipXmlFormat.txt"))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return AddNewWorkspaceItem(name, TimelineTabItemType.AnimClip, text);
                }
            });
        }

        public void ExportCommand_Executed(object sender, EventArgs e)
        {
            InputBox.ShowDialog(this, "Add Export Item", "Set Name:", "", (name) =>
            {
                // An empty name shows an error and returns false to InputBox.
                if (string.IsNullOrEmpty(name))
                {
                    global::Eto.Forms.MessageBox.Show("Invalid name", MessageBoxType.Error);
                    return false;
                }

                var root = BProject.Instance.project.Root;

                // New items go right after the selected row, or at the end when nothing is
                // selected. Example: with rows A, B and C and B selected, the index is 2, so the
                // item lands between B and C. The same index is used for the project root, the
                // master tree and the row list.
                var selectedIndex = workspaceTree.SelectedItem == null
                    ? root.Children.Count
                    : root.Children.IndexOf((workspaceTree.SelectedItem as WorkspaceListItem).FileItem) + 1;

                // The export file is <name>.export in the root folder; its export target starts as
                // an Export folder plus the project file's name without extension.
                var exportItem = new ExportItem(Path.Combine(root.Filepath, name + ".export"));
                root.ChildrenInsert(selectedIndex, exportItem);

                exportItem.ExportInfo.Filepath = Path.Combine("Export", Path.GetFileNameWithoutExtension(BProject.Instance.project.Filepath));
                // Both the new item and the project are saved before the tree is added to the
                // master.
                exportItem.Save(true);
                BProject.Instance.Save(true);

                // The master records the export item with its tree, so renames reach its settings.
                exportItem.GetOrCreateTree().AddToMasterTree(BProject.Instance.Master, exportItem, selectedIndex);

                // The new row goes in at the same index as the file item, then is selected.
                var wsli = new WorkspaceListItem(null, exportItem);
                workspaceRootItems.Insert(selectedIndex, wsli);
                workspaceTree.ReloadData();
                workspaceTree.SelectedItem = wsli;
                return true;
            });
        }

        /// <summary>
        /// Imports .item files picked in a multi-select dialog. Each is read as a list of tab
        /// items, and its first tab's XML becomes a new timeline item named after the file, typed
        /// from its first block. Files with any other extension are skipped.
        /// </summary>
        void AddExistingItemCommand_Executed(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filters.Add("*.* (All Files)|*.*");
            dlg.MultiSelect = true;
            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                foreach (var filepath in dlg.Filenames)
                {
                    string extension = Path.GetExtension(filepath).ToLower();
                    switch (extension)
                    {
                        case (".item"):
                            var timelineItem = XmlFile.Load<List<TimelineTabItem>>(filepath);
                            AddTimelineItem(Path.GetFileNameWithoutExtension(filepath), timelineItem[0].Xml, TimelineTabItemType.Export, true);
                            break;
                        case (".export"):
                            break;
                        default:
                            break;
                    }
                }

                // After all files have been added: reload the tree, save the project, mark the
                // master dirty from index 0 and mark every selection dirty.
                workspaceTree.ReloadData();
                BProject.Instance.Save(true);
                BProject.Instance.Master.SetIsDirtyPoint(0);
                BProject.UserSelection.SetAllSelectedDirty();
            }
        }

        /// <summary>
        /// Rejects an empty name with an error box and returns false. Otherwise it fills {NAME} in
        /// the template, adds the item, selects its new row and saves the project.
        /// </summary>
        bool AddNewWorkspaceItem(string name, TimelineTabItemType type, string xmlFormat)
        {
            if (string.IsNullOrEmpty(name))
            { 
                global::Eto.Forms.MessageBox.Show("Invalid name", MessageBoxType.Error);
                return false;
            }

            var xml = xmlFormat.Replace("{NAME}", name);
            var wsli = AddTimelineItem(name, xml, type);

            workspaceTree.ReloadData();
            workspaceTree.SelectedItem = wsli;
            BProject.Instance.Save(true);

            return true;
        }

        /// <summary>
        /// Inserts a timeline item at one index in the project root, the master tree and the row
        /// list, keeping the three in the same order. The XML's Windows line breaks are removed
        /// before the item is saved. With createType the type is then set from the first block,
        /// which the import path uses for items created with the Export type. The tree view is not
        /// reloaded here; callers do that.
        /// </summary>
        WorkspaceListItem AddTimelineItem(string name, string xml, TimelineTabItemType type, bool createType = false)
        {
            var root = BProject.Instance.project.Root;

            var selectedIndex = workspaceTree.SelectedItem == null 
                ? root.Children.Count
                : root.Children.IndexOf((workspaceTree.SelectedItem as WorkspaceListItem).FileItem)+1;

            var timelineItem = new TimelineItem(Path.Combine(root.Filepath, name + ".item"), type);
            root.ChildrenInsert(selectedIndex, timelineItem);

            timelineItem.TabItems[0].SetXmlAndRemoveWindowsLinebreaks(xml);
            timelineItem.Save(true);

            timelineItem.GetOrCreateTree().AddToMasterTree(BProject.Instance.Master, timelineItem, selectedIndex);
            if(createType)
            {
                timelineItem.SetTypeToFirstBlock();
            }

            var wsli = new WorkspaceListItem(timelineItem, null);
            workspaceRootItems.Insert(selectedIndex, wsli);
            return wsli;
        }

        public void WorkspaceList_KeyUp(object sender, KeyEventArgs e)
        {
            if (BProject.Instance == null)
                return;

            // Keys are ignored when the tree is not focused or a name is being edited.
            if (!workspaceTree.HasFocus)
            {
                return;
            }

            if(WorkspaceItemTextBeingEdited)
            {
                return;
            }

            // Delete removes the selected row's item from the project, its tree from the master
            // and its row from the tree.
            if (e.Key == Keys.Delete)
            {
                var item = workspaceTree.SelectedItem;

                FileFolderTreeviewItem ffti = null;
                var wrkItem = workspaceTree.SelectedItem as WorkspaceListItem;
                if(wrkItem == null)
                {
                    return;
                }

                if (wrkItem.item != null)
                    ffti = wrkItem.item;
                else
                    ffti = wrkItem.exportItem;

                if(ffti != null)
                {

                    // Before its tree is removed, the master is marked dirty from the tree before
                    // it, clamped at 0. Example: a tree at master index 3 marks from 2, and index
                    // 0 marks from 0.
                    var treeTob = (ffti as ITreesContainerFileItem)?.Tree;
                    if (treeTob != null)
                    {
                        BProject.Instance.Master.SetIsDirtyPoint(System.Math.Max(treeTob.currentMasterIndex - 1, 0));
                        BProject.Instance.Master.RemoveTree(treeTob);

                        BProject.UserSelection.SetAllSelectedDirty();
                    }



                    //remove the child item from the menu
                    ffti.ParentItem.Children.Remove(ffti);

                    // The project is saved after the item is removed from its parent's children.
                    BProject.Instance.Save(true);

                    workspaceRootItems.Remove(item);
                    workspaceTree.ReloadData();
                    workspaceTree.SelectedItem = null;

                    // Runs with the cleared selection, which returns without opening anything.
                    WorkspaceList_SelectionChanged(null, null);
                }

                // Ends with the Blockly editor visible and an empty workspace with no active item.
                if (leftContainer.Panel1 != blocklyEditor)
                {
                    leftContainer.Panel1 = blocklyEditor;
                }
                OpenInBlocklyEditor(null);
            }
        }

        /// <summary>
        /// Moves the selected row up one place in the row list and asks the project to move the
        /// same file item; the top row stays where it is.
        /// </summary>
        public void moveUpButton_Executed(object sender, EventArgs e)
        {
            var wsItem = workspaceTree.SelectedItem as WorkspaceListItem;
            if (wsItem != null)
            {
                int index = workspaceRootItems.IndexOf(wsItem);
                if (index > 0)
                {
                    workspaceRootItems.RemoveAt(index);
                    workspaceRootItems.Insert(index-1, wsItem);
                    workspaceTree.ReloadData();
                    BProject.Instance.MoveWorkspaceUpOne(wsItem.FileItem);
                    DebugAssetIndiciesMatch(wsItem);
                    BProject.Instance.Save(true);
                }
            }
        }

        /// <summary>
        /// Mirror of moving up: the last row stays where it is, any other moves down one place in
        /// both lists.
        /// </summary>
        public void moveDownButton_Executed(object sender, EventArgs e)
        {
            var wsItem = workspaceTree.SelectedItem as WorkspaceListItem;
            if (wsItem != null)
            {
                int index = workspaceRootItems.IndexOf(wsItem);
                if (index < (workspaceRootItems.Count - 1))
                {
                    workspaceRootItems.RemoveAt(index);
                    workspaceRootItems.Insert(index + 1, wsItem);
                    workspaceTree.ReloadData();
                    BProject.Instance.MoveWorkspaceDownOne(wsItem.FileItem);
                    DebugAssetIndiciesMatch(wsItem);
                    BProject.Instance.Save(true);
                }
            }
        }

        private void DebugAssetIndiciesMatch(WorkspaceListItem item)
        {
            var index1 = workspaceRootItems.IndexOf(item);
            var index2 = BProject.Instance.project.Root.Children.IndexOf(item.FileItem);
        }
        
        /// <summary>
        /// Starts a possible drag by recording the item selected when the button goes down.
        /// </summary>
        void WorkspaceTree_MouseDown(object sender, MouseEventArgs e)
        {
            treeMouseDown = true;
            treeMouseDownItem = workspaceTree.SelectedItem;
            treeMouseIsDragging = false;
        }

        /// <summary>
        /// Any move while pressed with an item recorded counts as a drag; the event is marked
        /// handled.
        /// </summary>
        void WorkspaceTree_MouseMove(object sender, MouseEventArgs e)
        {

            if (!treeMouseDown || treeMouseDownItem == null)
                return;
            treeMouseIsDragging = true;


            e.Handled = true;
        }

        /// <summary>
        /// On release after a drag, moves the pressed row to the row under the cursor. Removing it
        /// first shifts later rows up, so a target below the source is decremented: moving row 1
        /// onto row 3 removes it and inserts at 2, just above the old row 3. The drag state is
        /// cleared on every release.
        /// </summary>
        void WorkspaceTree_MouseUp(object sender, MouseEventArgs e)
        {
            if (treeMouseIsDragging)
            {
                var targetCell = workspaceTree.GetCellAt(e.Location);
                if (targetCell != null)
                {
                    var targetIndex = workspaceRootItems.IndexOf(targetCell.Item as WorkspaceListItem);
                    if (targetIndex != -1)
                    {
                        var fromIndex = workspaceRootItems.IndexOf(treeMouseDownItem as WorkspaceListItem);
                        if (targetIndex != fromIndex)
                        {
                            workspaceRootItems.RemoveAt(fromIndex);
                            if (fromIndex < targetIndex)
                                targetIndex--;
                            workspaceRootItems.Insert(targetIndex, treeMouseDownItem);
                            workspaceTree.ReloadData();
                        }
                    }
                }
            }
            treeMouseDown = false;
            treeMouseDownItem = null;
            treeMouseIsDragging = false;
        }

        /// <summary>
        /// Rebuilds the Focus list each time it opens: "Selection", then the master's variables
        /// whose block is a pattern extrude or compose block, sorted by name.
        /// </summary>
        void FocusMenu_onOpenHandler(object sender, EventArgs e)
        {
            focusMenuOpening = true;

            var dd = sender as DropDown;
            var vars = BProject.Instance.Master.GetVariableNames().Where((v) =>
             {
                 var blockType = v.GetBlock();
                 return blockType is PatternExtrudeProcessVarBlock || blockType is ComposeVarBlock;
             }).OrderBy((v) =>
             {
                 return v.VarName;
             }).ToList<object>();
            vars.Insert(0, "Selection");

            // The previous index is kept if it is still in range, otherwise reset to 0. The index
            // is kept, not the item, so a changed list can move the selection to a different
            // variable.
            var prevSelectedIndex = dd.SelectedIndex;
            dd.DataStore = vars;
            if (prevSelectedIndex >= vars.Count)
            {
                dd.SelectedIndex = 0;
            }
            else
            {
                dd.SelectedIndex = prevSelectedIndex;
            }
            dd.MaxDropDownHeight = 200;

            focusMenuOpening = false;
        }

        /// <summary>
        /// Index 0 or no selection shows the user's current selection; any other index pins the 3D
        /// view to that variable's model.
        /// </summary>
        void FocusMenu_onSelectHandler(object sender, EventArgs e)
        {
            if (focusMenuOpening)
                return;


            // At index 0 the selected value is the "Selection" string, so this cast gives null; it
            // is used only in the else branch.
            var treeVariable = (sender as DropDown).SelectedValue as TreeVariable;
            var selectedDD = (sender as DropDown);
            if (selectedDD.SelectedIndex <= 0)
            {
                BProject.ViewUserModelSelection = true;
            }
            else
            {
                BProject.ViewUserModelSelection = false;

                var block = treeVariable.GetBlock();
                if (block is PatternExtrudeProcessVarBlock)
                {
                    var process = block as PatternExtrudeProcessVarBlock;
                    BProject.UserSelection.SetSelectedModel(process);
                }
                else if (block is ComposeVarBlock)
                {
                    var process = block as ComposeVarBlock;
                    BProject.UserSelection.SetSelectedModel(process);
                }
            }
        }

        /// <summary>
        /// Same rebuild as the Focus menu, listing UV layout variables after "None".
        /// </summary>
        void uvMenu_onOpenHandler(object sender, EventArgs e)
        {
            uvMenuOpening = true;

            var dd = sender as DropDown;
            var vars = BProject.Instance.Master.GetVariableNames().Where((v) =>
            {
                var blockType = v.GetBlock();
                return blockType is UVLayoutBlock;
            }).OrderBy((v) =>
            {
                return v.VarName;
            }).ToList<object>();
            vars.Insert(0, "None");
            var prevSelectedIndex = dd.SelectedIndex;
            dd.DataStore = vars;
            if (prevSelectedIndex >= vars.Count)
            {
                dd.SelectedIndex = 0;
            }
            else
            {
                dd.SelectedIndex = prevSelectedIndex;
            }
            dd.MaxDropDownHeight = 200;

            uvMenuOpening = false;
        }

        /// <summary>
        /// "None" or no selection clears the UV block and shows the user's UV selection.
        /// </summary>
        void uvMenu_onSelectHandler(object sender, EventArgs e)
        {
            if (uvMenuOpening)
                return;

            if ((sender as DropDown).SelectedIndex <= 0)
            {
                BProject.ViewUserUVSelection = true;
                BProject.UserSelection.SetSelectedUVBlock(null);
            }
            else
            {
                // If this pick makes UV data available where it was not before and a model is
                // selected, that model is marked dirty.
                var oldUVAvailable = BProject.UserSelection.UVIsAvailable;
                BProject.ViewUserUVSelection = false;
                var treeVariable = (sender as DropDown).SelectedValue as TreeVariable;

                var block = treeVariable.GetBlock();
                var process = block as UVLayoutBlock;
                BProject.UserSelection.SetSelectedUVBlock(process);

                if (!oldUVAvailable && BProject.UserSelection.UVIsAvailable && BProject.UserSelection.SelectedModelBlock != null)
                {
                    BProject.UserSelection.SetSelectedModelIsDirty();
                }
            }
        }

        /// <summary>
        /// Same rebuild as the Focus menu, listing animation pose and clip variables after "None".
        /// </summary>
        void animMenu_onOpenHandler(object sender, EventArgs e)
        {
            animMenuOpening = true;

            var dd = sender as DropDown;
            var vars = BProject.Instance.Master.GetVariableNames().Where((v) =>
            {
                var blockType = v.GetBlock();
                return blockType is AnimPoseBlock || blockType is AnimClipVar;
            }).OrderBy((v) =>
            {
                return v.VarName;
            }).ToList<object>();
            vars.Insert(0, "None");
            var prevSelectedIndex = dd.SelectedIndex;
            dd.DataStore = vars;
            if (prevSelectedIndex >= vars.Count)
            {
                dd.SelectedIndex = 0;
            }
            else
            {
                dd.SelectedIndex = prevSelectedIndex;
            }
            dd.MaxDropDownHeight = 200;

            animMenuOpening = false;
        }

        /// <summary>
        /// "None" or no selection clears both the pose and the clip; otherwise the pose or clip is
        /// set according to the block's kind.
        /// </summary>
        void animMenu_onSelectHandler(object sender, EventArgs e)
        {
            if (animMenuOpening)
                return;

            if ((sender as DropDown).SelectedIndex <= 0)
            {
                BProject.ViewUserAnimSelection = true;
                BProject.UserSelection.SetSelectedAnimPose(null);
                BProject.UserSelection.SetSelectedAnimClip(null);
            }
            else
            {
                BProject.ViewUserAnimSelection = false;
                var treeVariable = (sender as DropDown).SelectedValue as TreeVariable;

                var block = treeVariable.GetBlock();
                if (block is AnimPoseBlock)
                {
                    var apb = block as AnimPoseBlock;
                    BProject.UserSelection.SetSelectedAnimPose(apb);
                }
                else if (block is AnimClipVar)
                {
                    var acv = block as AnimClipVar;
                    BProject.UserSelection.SetSelectedAnimClip(acv);
                }
            }
        }

        private void showCommand_Executed(object sender, EventArgs e)
        {
            // Opens the Show menu under its toolbar button.
            OpenContextMenuUnderControl(_3dviewShowMenu, _3dViewToolbarShowBtn);
        }

        /// <summary>
        /// Each Show toggle flips its menu tick and writes the new state to the matching BProject
        /// flag.
        /// </summary>
        private void GridCommand_Executed(object sender, EventArgs e)
        {
            BProject.ShowGrid = SwapMenuItemIsChecked(sender);
        }

        private void BonesCommand_Executed(object sender, EventArgs e)
        {
            BProject.ShowBones = SwapMenuItemIsChecked(sender);
        }

        /// <summary>
        /// Turning seams on marks the selected model dirty; turning them off does not.
        /// </summary>
        private void SeamsCommand_Executed(object sender, EventArgs e)
        {
            BProject.ShowUVSeams = SwapMenuItemIsChecked(sender);
            if(BProject.ShowUVSeams && BProject.UserSelection.SelectedModelBlock != null)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }

        private void skyboxCommand_Executed(object sender, EventArgs e)
        {
            BProject.ShowSkybox = SwapMenuItemIsChecked(sender);
        }

        private void enableCommand_Executed(object sender, EventArgs e)
        {
            OpenContextMenuUnderControl(_3dviewEnableMenu, _3dViewToolbarEnableBtn);
        }

        private void PhysicsCommand_Executed(object sender, EventArgs e)
        {

            // Assignment inside the condition: the flag takes the new tick state and the branch
            // follows it. Turning physics on marks the selected model dirty.
            if(BProject.PhysicsRagdollOn = SwapMenuItemIsChecked(sender))
            {
                if(BProject.UserSelection.SelectedModelBlock != null)
                {
                    BProject.UserSelection.SetSelectedModelIsDirty();
                }
            }
            else
            {
                //when stopping the physics we simulate (for on/off switch performance) we must transform back to original scales and offsets
                lock (BProject.UserSelection.UpdateRenderLock)
                {
                    // Each rendered model's absolute transforms are rebuilt while UpdateRenderLock
                    // is held for the whole walk of RenderModels.
                    foreach (var model in BProject.UserSelection.RenderModels)
                    {
                        model.odeModel.PopulateAbsoluteTransforms();
                    }
                }
            }
        }

        /// <summary>
        /// Marks the selected model dirty whichever way the option is toggled.
        /// </summary>
        private void CsgCommand_Executed(object sender, EventArgs e)
        {
            BProject.EnableCSG = SwapMenuItemIsChecked(sender);
            if (BProject.UserSelection.SelectedModelBlock != null)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }

        private void CullCommand_Executed(object sender, EventArgs e)
        {
            // Culling only writes its flag; no model is marked dirty.
            BProject.EnableCulling = SwapMenuItemIsChecked(sender);
        }

        private void visCommand_Executed(object sender, EventArgs e)
        {
            OpenContextMenuUnderControl(_3dviewVisMenu, _3dViewToolbarVisBtn);
        }

        /// <summary>
        /// Switches normals and forces the other two options off, so at most one visualisation is
        /// on. The selected model is marked dirty after any change.
        /// </summary>
        private void visNormalsCommand_Executed(object sender, EventArgs e)
        {
            BProject.VisNormals = SwapMenuItemIsChecked(visNormalsCommand);
            BProject.VisUVSeamsMeshes = SetMenuItemIsChecked(visUVMeshesCommand, false);
            BProject.VisCSGProcess = SetMenuItemIsChecked(visCSGProcessCommand, false);

            if (BProject.UserSelection.SelectedModelBlock != null)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }

        /// <summary>
        /// Switches the separate UV meshes view and forces the other two options off.
        /// </summary>
        private void uvMeshesCommand_Executed(object sender, EventArgs e)
        {
            BProject.VisNormals = SetMenuItemIsChecked(visNormalsCommand, false);
            BProject.VisUVSeamsMeshes = SwapMenuItemIsChecked(visUVMeshesCommand);
            BProject.VisCSGProcess = SetMenuItemIsChecked(visCSGProcessCommand, false);

            if (BProject.UserSelection.SelectedModelBlock != null)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }

        private void csgProcessCommand_Executed(object sender, EventArgs e)
        {
            BProject.VisNormals = SetMenuItemIsChecked(visNormalsCommand, false);
            BProject.VisUVSeamsMeshes = SetMenuItemIsChecked(visUVMeshesCommand, false);
            BProject.VisCSGProcess = SwapMenuItemIsChecked(visCSGProcessCommand);

            // The boolean-process view marks the selected model dirty only when it is a compose
            // block.
            if (BProject.UserSelection.SelectedModelBlock is ComposeVarBlock)
            {
                BProject.UserSelection.SetSelectedModelIsDirty();
            }
        }

        /// <summary>
        /// Flips the filter and rebuilds the list; both buttons' counts are recomputed as well.
        /// </summary>
        private void FilterErrorsCommand_Executed(object sender, EventArgs e)
        {
            showErrors = ToggleErrorEnabled(filterErrorsBtn);
            UpdateErrorList();
        }

        private void filterWarningsCommand_Executed(object sender, EventArgs e)
        {
            showWarnings = ToggleErrorEnabled(filterWarningsBtn);
            UpdateErrorList();
        }

        /// <summary>
        /// Moves the error table between the bottom of the left column and the bottom of the whole
        /// window, keeping its height. The button's arrow shows the way the next click moves it.
        /// </summary>
        private void errorListShiftLeftRightCommand_Executed(object sender, EventArgs e)
        {
            if (errorListIsShiftedLeft)
            {
                ShiftErrorList(mainLeftContainer, mainContainer);
                errorListShiftLeftRightBtn.Text = "<";
            }
            else
            {
                ShiftErrorList(mainContainer, mainLeftContainer);
                errorListShiftLeftRightBtn.Text = ">";
            }

            errorListIsShiftedLeft = !errorListIsShiftedLeft;
        }

        /// <summary>
        /// The current height is read before the source's panel is replaced with an empty one and
        /// collapsed with no splitter; the destination then gets the error table at that height
        /// with a 5-pixel splitter.
        /// </summary>
        void ShiftErrorList(Splitter source, Splitter dest)
        {
            int prevSourceHeight = source.Panel2.Height;

            source.Panel2 = new Panel();
            source.FixedPanel = SplitterFixedPanel.Panel2;
            source.SplitterWidth = 0;
            source.SetPanel2Height(0);

            dest.Panel2 = errorTable;
            dest.SplitterWidth = 5;
            dest.SetPanel2Height(prevSourceHeight);
        }

        /// <summary>
        /// The button's Tag holds its on state as a bool and must already be a bool, as
        /// CreateErrorListToolbar sets it to false. On shows dark4, off shows dark1, and the new
        /// state is returned.
        /// </summary>
        private bool ToggleErrorEnabled(Button button)
        {
            if ((bool)button.Tag == false)
            {
                button.BackgroundColor = DarkSkin.dark4;
                button.Tag = true;
                return true;
            }
            else
            {
                button.BackgroundColor = DarkSkin.dark1;
                button.Tag = false;
                return false;
            }
        }

        /// <summary>
        /// Counts every error and warning but lists only the kinds whose filter is on; other error
        /// types are neither counted nor listed. Labels are plural except for exactly one: 0
        /// Errors, 1 Error, 2 Errors.
        /// </summary>
        void UpdateErrorList()
        {
            if (BProject.Instance == null)
                return;

            var items = new List<BlockErrorItem>(BProject.Instance.BlockErrors.Count);
            int errorCount = 0;
            int warningsCount = 0;
            foreach (var err in BProject.Instance.BlockErrors)
            {
                switch (err.Type)
                {
                    case BlockErrorType.Error:
                        errorCount++;
                        if (showErrors)
                            items.Add(err);
                        break;
                    case BlockErrorType.Warning:
                        warningsCount++;
                        if (showWarnings)
                            items.Add(err);
                        break;
                    default:
                        break;
                }
            }

            filterErrorsBtn.Text = string.Format("{0} Error", errorCount) + (errorCount == 1 ? "" : "s");
            filterWarningsBtn.Text = string.Format("{0} Warning", warningsCount) + (warningsCount == 1 ? "" : "s");

            errorList.DataStore = items;
        }

        /// <summary>
        /// An error in another tree opens the root item at that tree index and selects the block
        /// once the callback runs after setXml. An error in the current tree selects its block
        /// directly.
        /// </summary>
        private void ErrorList_SelectionChanged(object sender, EventArgs e)
        {
            var selection = errorList.SelectedItems.FirstOrDefault() as BlockErrorItem;
            if (selection == null)
                return;

            if (selection.TreeIndex != BProject.Instance.Master.SelectedTreeIndex)
            {
                // The error's TreeIndex is used as a position in the project root's Children; an
                // index past the end or a non-timeline item there does nothing.
                var timelineItem = BProject.Instance.project.Root.Children.ElementAtOrDefault(selection.TreeIndex) as TimelineItem;
                if (timelineItem != null)
                {
                    OpenInBlocklyEditor(timelineItem, (r) =>
                    {
                        if (selection.Block != null)
                            selection.Block.JS_SelectBlock();
                    });
                }
            }
            else
            {
                if (selection.Block != null)
                    selection.Block.JS_SelectBlock();
            }
        }

        /// <summary>
        /// Does nothing while the menu is already open.
        /// </summary>
        void OpenContextMenuUnderControl(ContextMenu menu, Control control)
        {
            if (menu.IsOpen) return;

            var position = Eto.Forms.Mouse.Position;




            var localPoint = control.PointFromScreen(position);



            var point = control.Location;
            // The menu opens at the control's left edge, just below its bottom.
            menu.Show(control, new PointF(0, control.Size.Height));

        }

        /// <summary>
        /// The command's Tag is the menu item made for it, and that item's tick image is the
        /// checked state. Flips it and returns the new state; Tag must already be set, as
        /// Create3dViewToolbar and InitializeComponent do.
        /// </summary>
        private bool SwapMenuItemIsChecked(object sender)
        {
            var b = (sender as Command).Tag as ButtonMenuItem;
            if (b.Image == null)
            {
                b.Image = tickIcon;
                return true;
            }
            else
            {
                b.Image = null;
                return false;
            }
        }

        /// <summary>
        /// Sets the tick to value and returns value, changing the image only when the state
        /// actually differs.
        /// </summary>
        private bool SetMenuItemIsChecked(Command command, bool value)
        {
            var b = command.Tag as ButtonMenuItem;

            bool currentValue = b.Image != null;
            if (currentValue && value == false)
            {
                b.Image = null;
            }
            else if (currentValue == false && value == true)
            {
                b.Image = tickIcon;
            }

            return value;
        }

        /// <summary>
        /// Builds the menu bar, the two help-menu toggles, the main layout and the add-item menu.
        /// The help commands' Tag is the item returned by HelpItems.Add, which lets
        /// SwapMenuItemIsChecked flip their ticks, and their first ticks come from the user config.
        /// Content is built before the add commands read the icon fields, since
        /// CreateWorkspaceBrowser assigns those fields during that build.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Waveform";

            WindowState = WindowState.Maximized;

            var namespacePrefix = "BrisaLia.Editor.Desktop";

            tickIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.tick.png".ToFormat(namespacePrefix));

            var newCommand = new Command { MenuText = "New Project", Shortcut = Application.Instance.CommonModifier | Keys.N, Image = Eto.Drawing.Bitmap.FromResource("{0}.Resources.new.png".ToFormat(namespacePrefix)) };
            newCommand.Executed += NewProjectCommand_Executed;
            var openWorkspaceCommand = new Command { MenuText = "Open Project", Shortcut = Application.Instance.CommonModifier | Keys.O, Image = Eto.Drawing.Bitmap.FromResource("{0}.Resources.open.png".ToFormat(namespacePrefix)) };
            openWorkspaceCommand.Executed += OpenProjectCommand_Executed;
            var saveWorkspaceCommand = new Command { MenuText = "Save Project", Shortcut = Application.Instance.CommonModifier | Keys.S, Image = Eto.Drawing.Bitmap.FromResource("{0}.Resources.save.png".ToFormat(namespacePrefix)) };
            saveWorkspaceCommand.Executed += SaveProjectCommand_Executed;
            recentFilesItem = new ButtonMenuItem() { Text = "Recent Files" };
            recentFilesItem.Items.AddRange(CreateRecentFilesMenu());
            var quitCommand = new Command { MenuText = "Exit" };
            quitCommand.Executed += ExitCommand_Executed;
            var aboutCommand = new Command { MenuText = "About" };
            aboutCommand.Executed += AboutCommand_Executed;

            Menu = new MenuBar
            {
                Items =
                {
                    new ButtonMenuItem //File menu
                    {
                        Text = "&File",
                        Items = {
                            newCommand,
                            openWorkspaceCommand,
                            saveWorkspaceCommand,
                            recentFilesItem,
                        }
                    },
                },
                QuitItem = quitCommand,
                AboutItem = aboutCommand
            };

            var checkForUpdatesCommand = new Command { MenuText = "Check for Updates on Startup" };
            var makeBackupsCommand = new Command { MenuText = "Backup Unsaved Sessions" };
            checkForUpdatesCommand.Executed += checkForUpdatesCommand_Executed;
            makeBackupsCommand.Executed += makeBackupsCommand_Executed;

            if (UserConfigFile.Instance.CheckForUpdatesOnStartup)
                checkForUpdatesCommand.Image = tickIcon;
            if (UserConfigFile.Instance.BackupUnsavedSessions)
                makeBackupsCommand.Image = tickIcon;

            checkForUpdatesCommand.Tag = this.Menu.HelpItems.Add(checkForUpdatesCommand, 0);
            makeBackupsCommand.Tag = this.Menu.HelpItems.Add(makeBackupsCommand, 0);

            Content = new TableLayout
            {
                Size = new Size(1200, 600),
                Rows =
                {
                    new TableRow(new TableCell(mainContainer = new Splitter
                    {
                        Orientation = Orientation.Vertical,
                        Panel1 = CreateMainContainer(),
                        Panel2 = new Panel() { Size = new Size(-1, 0) }, //blank control for error list
                        FixedPanel = SplitterFixedPanel.Panel2,
                        SplitterWidth = 0
                    }, true)) { ScaleHeight = true },
                    new TableRow(
                        new TableCell(new Panel
                        {
                            Padding = new Padding(2),
                            Content = statusLabel = new Label
                            { 
                                Text = "Status: Ready",
                            }
                        })
                    )
                }
            };

            exportItemLayout = new TableLayout()
            {
                Size = new Size(400, -1),
                Rows = {
                    CreateHeaderRow("Export"),
                    new TableRow(exportPanel = new ExportModelPanel(this) { Size = new Size(-1, -1) })
                }
            };

            var addPatternCommand = new Command { MenuText = "Add Pattern" };
            var addCompositionCommand = new Command { MenuText = "Add Composition" };
            var addUVLayoutCommand = new Command { MenuText = "Add UV Layout" };
            var addAnimPoseCommand = new Command { MenuText = "Add Animation Pose" };
            var addAnimClipCommand = new Command { MenuText = "Add Animation Clip" };
            var addExportCommand = new Command { MenuText = "Add Export Item" };
            var addExistingItemCommand = new Command { MenuText = "Add Existing Item" };
            addPatternCommand.Executed += AddExtrudeProcessCommand_Executed;
            addCompositionCommand.Executed += AddComposeProcessCommand_Executed;
            addUVLayoutCommand.Executed += AddUVLayoutCommand_Executed;
            addAnimPoseCommand.Executed += addAnimPoseCommand_Executed;
            addAnimClipCommand.Executed += addAnimClipCommand_Executed;
            addExportCommand.Executed += ExportCommand_Executed;
            addExistingItemCommand.Executed += AddExistingItemCommand_Executed;
            addPatternCommand.Image = patternIcon;
            addCompositionCommand.Image = composeIcon;
            addUVLayoutCommand.Image = uvIcon;
            addAnimPoseCommand.Image = poseIcon;
            addAnimClipCommand.Image = clipIcon;
            addExportCommand.Image = exportIcon;

            addWorkspaceBtnMenu = new ContextMenu(
                addPatternCommand,
                addCompositionCommand,
                addUVLayoutCommand,
                addAnimPoseCommand,
                addAnimClipCommand,
                addExportCommand,
                new SeparatorMenuItem(),
                addExistingItemCommand);
        }

        /// <summary>
        /// Places the window at (326, 262) with a size of 1296 by 758.
        /// </summary>
        void ScreenCap_Shown(object sender, EventArgs e)
        {
            Location = new Point(326, 262);
            Size = new Size(1296, 758);
        }

        void ScreenCap_LocationSizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// One menu item per recent path, with the path as its text; a click opens it. Select runs
        /// lazily, so the items are made when AddRange enumerates them.
        /// </summary>
        IEnumerable<MenuItem> CreateRecentFilesMenu()
        {
            return UserConfigFile.Instance.RecentFiles.Select((r) =>
            {
                var button = new ButtonMenuItem() { Text = r };
                button.Click += recentFileButton_Click;
                return button;
            });
        }

        /// <summary>
        /// Same save prompt as the other project commands, then the clicked item's text is opened
        /// as the project path and added to recent files.
        /// </summary>
        private void recentFileButton_Click(object sender, EventArgs e)
        {
            if (BProject.saveSession.ShouldShowSaveDialog)
            {
                var result = MessageBox.Show(this, "This project has been modified. Do you want to save your changes?", "Waveform", MessageBoxButtons.YesNoCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                if (result == DialogResult.Cancel)
                {
                    return;
                }
                else if (result == DialogResult.Yes)
                {
                    SaveProjectCommand_Executed(null, null);
                }
            }
            var filepath = (sender as ButtonMenuItem).Text;
            OpenProject(filepath, true);
        }

        /// <summary>
        /// Nested splitters: the outer one splits the left column from the 3D view, the left column
        /// splits editor-and-tree from the error list, and the inner one splits the editor from the
        /// tree. The splitter fields are assigned here as Content is built.
        /// </summary>
        Control CreateMainContainer()
        {
            return new TableLayout()
            {
                Size = new Size(800, 300),
                Rows = {
                    new TableRow(new TableCell(new Splitter()
                    {
                        Panel1 = mainLeftContainer = new Splitter()
                        {
                            Orientation = Orientation.Vertical,               
                            Panel1 = leftContainer = new Splitter() //blocklywindow vs everything else
                            {
                                Size = new Size(800, -1),
                                Panel1 = CreateBlocklyEditor(),
                                Panel2 = CreateWorkspaceBrowser(),
                                FixedPanel = SplitterFixedPanel.Panel2

                            }, 
                            Panel2 = CreateErrorList(),
                            FixedPanel = SplitterFixedPanel.Panel2
                        },
                        Panel2 = Create3dView(),
                        FixedPanel = SplitterFixedPanel.Panel1 /*FixedPanel on Panel2 would be nice but
                        that causes it to keep to the left when we shrink the window*/
                    }, false)) { ScaleHeight = true }
                }
            };
        }

        /// <summary>
        /// Header bar: a label on a CornflowerBlue panel with 1 pixel of padding.
        /// </summary>
        TableRow CreateHeaderRow(string text)
        {
            Color headerColor = Colors.CornflowerBlue;

            return new TableRow(new TableCell(new Panel() { Padding = new Padding(1), BackgroundColor = headerColor, Content = new Label() { Text = text, BackgroundColor = headerColor } }));
        }
        /// <summary>
        /// Creates the web view and its browser event handler together, and starts the view on the
        /// welcome page; OpenInBlocklyEditor loads the editor page later.
        /// </summary>
        Control CreateBlocklyEditor()
        {
            blocklyEditor = new TableLayout()
            {
                Size = new Size(400, -1),
                Rows = {
                    CreateHeaderRow("Editor"),
                    new TableRow(new TableCell(blocklyBrowser = new WebView()))
                }
            };
            BProject.OnChangeObj = new Blockly.Blockly.Events.BrowserNativeHandler(blocklyBrowser);
            var onWelcomeScreen = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            blocklyBrowser.Url = new Uri(string.Format("file:///{0}/blockly.webpage/welcomeScreen.html", onWelcomeScreen));
            return blocklyEditor;
        }

        /// <summary>
        /// Loads the type icons and adds a single editable name column whose icon follows the
        /// item's type.
        /// </summary>
        Control CreateWorkspaceBrowser()
        {
            var forms = "BrisaLia.Editor.Desktop";
            workspaceTree = new TreeGridView() { ShowHeader = false };
            patternIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.pattern.png".ToFormat(forms));
            composeIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.compose.png".ToFormat(forms));
            uvIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.uv.png".ToFormat(forms));
            poseIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.pose.png".ToFormat(forms));
            clipIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.clip.png".ToFormat(forms));
            exportIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.blocktypes.export.png".ToFormat(forms));

            workspaceTree.Columns.Add(new GridColumn() { HeaderText = "Name", DataCell = new ImageTextCell() { ImageBinding = Binding.Property<WorkspaceListItem, Image>((r) => GetWorkspaceIcon(r)), TextBinding = Binding.Property<WorkspaceListItem, string>((r) => r.Name) }, Editable = true, AutoSize = true, Resizable = true });
            workspaceTree.SelectionChanged += WorkspaceList_SelectionChanged;
            workspaceTree.KeyUp += WorkspaceList_KeyUp;
            // The editing hooks keep WorkspaceItemTextBeingEdited current for the Delete key
            // handler.
            workspaceTree.CellEditing += WorkspaceTree_CellEditing;
            workspaceTree.CellEdited += WorkspaceTree_CellEdited;

            return new TableLayout()
            {
                Size = new Size(150, -1),
                Rows = {
                    CreateHeaderRow("Workspaces"),
                    new TableRow(new TableCell(CreateWorkspaceToolbar())),
                    new TableRow(workspaceTree)

                }
            };
        }

        private void WorkspaceTree_CellEditing(object sender, GridViewCellEventArgs e)
        {
            WorkspaceItemTextBeingEdited = true;
        }

        private void WorkspaceTree_CellEdited(object sender, GridViewCellEventArgs e)
        {
            WorkspaceItemTextBeingEdited = false;
        }

        /// <summary>
        /// Export and any other unlisted type fall back to the export icon.
        /// </summary>
        Image GetWorkspaceIcon(WorkspaceListItem r) {
            switch (r.Type)
            {
                case TimelineTabItemType.Pattern:
                    return patternIcon;
                case TimelineTabItemType.Compose:
                    return composeIcon;
                case TimelineTabItemType.UV:
                    return uvIcon;
                case TimelineTabItemType.AnimPose:
                    return poseIcon;
                case TimelineTabItemType.AnimClip:
                    return clipIcon;
                case TimelineTabItemType.Export:
                default:
                    return exportIcon;
            }
        }

        /// <summary>
        /// Header, toolbar, then the 3D surface filling the rest of the column.
        /// </summary>
        Control Create3dView()
        {
            return new TableLayout()
            {
                Size = new Size(-1, -1),
                Rows = {
                    CreateHeaderRow("3D View"),

                    new TableRow(new TableCell(Create3dViewToolbar())),

                    new TableRow(new TableCell(dx3dViewSurface = new MonogameSurface(), false))
                }
            };
        }

        /// <summary>
        /// The icon column shows errorIcon for errors and warningIcon for every other type. The
        /// icons are loaded before CreateErrorListToolbar, built below, uses them.
        /// </summary>
        Control CreateErrorList()
        {
            errorList = new GridView();
            errorList.SelectionChanged += ErrorList_SelectionChanged;

            var forms = "BrisaLia.Editor.Desktop";
            errorIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.error.png".ToFormat(forms));
            warningIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.warning.png".ToFormat(forms));

            errorList.Columns.Add(new GridColumn()
            {
                DataCell = new ImageViewCell()
                {
                    Binding = Binding.Property<BlockErrorItem, Image>((r) => r.Type == BlockErrorType.Error ? errorIcon : warningIcon)
                },
                AutoSize = false,
                Resizable = false,
                Width = 16
            });

            errorList.Columns.Add(new GridColumn()
            {
                HeaderText = "Message",
                DataCell = new TextBoxCell()
                {
                    Binding = Binding.Property<BlockErrorItem, string>((r) => r.ErrorMessage)
                }
            });

            errorList.Columns.Add(new GridColumn()
            {
                HeaderText = "Resolution",
                DataCell = new TextBoxCell()
                {
                    Binding = Binding.Property<BlockErrorItem, string>((r) => r.Resolution)
                }
            });

            errorList.Columns.Add(new GridColumn()
            {
                HeaderText = "Workspace",
                DataCell = new TextBoxCell()
                {
                    Binding = Binding.Property<BlockErrorItem, string>((r) => r.Workspace)
                }
            });

            return errorTable = new TableLayout()
            {
                Size = new Size(-1, 100),
                Rows = {
                    CreateHeaderRow("Error List"),
                    new TableRow(new TableCell(CreateErrorListToolbar())),
                    new TableRow(errorList)
                }
            };
        }

        /// <summary>
        /// An empty toolbar row of MENU_HEIGHT with one stretching cell.
        /// </summary>
        TableLayout CreateEditorToolbar()
        {
            return new TableLayout()
            {
                Size = new Size(-1, MENU_HEIGHT),
                Padding = new Padding(1),
                Style = "menu-bar",
                Rows = {
                    new TableRow(
                        new TableCell() { ScaleWidth = true }
                    ) { ScaleHeight = false }
                }
            };
        }

        /// <summary>
        /// Add, up and down buttons, each with its own Command, followed by a stretching cell.
        /// </summary>
        TableLayout CreateWorkspaceToolbar()
        {
            var forms = "BrisaLia.Editor.Desktop";

            var addIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.add.png".ToFormat(forms));
            var upIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.arrow_up.png".ToFormat(forms));
            var downIcon = Eto.Drawing.Bitmap.FromResource("{0}.Resources.arrow_down.png".ToFormat(forms));
            addButton = new Button() { Image = addIcon, Command = new Command(), Size = new Size(-1, -1) };
            (addButton.Command as Command).Executed += addButton_Executed;
            var moveUpButton = new Button() { Image = upIcon, Command = new Command(), Size = new Size(-1, -1) };
            (moveUpButton.Command as Command).Executed += moveUpButton_Executed;
            var moveDownButton = new Button() { Image = downIcon, Command = new Command(), Size = new Size(-1, -1) };
            (moveDownButton.Command as Command).Executed += moveDownButton_Executed;


            return new TableLayout()
            {
                Size = new Size(-1, MENU_HEIGHT),
                Style = "menu-bar",
                Rows = {
                    new TableRow(
                        addButton,
                        moveUpButton,
                        moveDownButton,
                        new TableCell() { ScaleWidth = true }
) { ScaleHeight = true }
                }
            };
        }

        /// <summary>
        /// Grid, Skybox, Boolean Operations and Culling start ticked, and the toggles flip from
        /// those states. Each command's Tag is the menu item the ContextMenu made for it, found by
        /// position, so the Items indexes must follow the constructor order.
        /// </summary>
        TableLayout Create3dViewToolbar()
        {
            var showCommand = new Command() { MenuText = "Show..." };
            showCommand.Executed += showCommand_Executed;

            _3dViewToolbarShowBtn = new Button() { Text = "Show...", Command = showCommand, Size = new Size(-1, -1) };

            var GridCommand = new Command { MenuText = "Show Grid", Image = tickIcon };
            var BonesCommand = new Command { MenuText = "Show Bones" };
            var SeamsCommand = new Command { MenuText = "Show UV Seams" };
            var SkyboxCommand = new Command { MenuText = "Show Skybox", Image=tickIcon };
            GridCommand.Executed += GridCommand_Executed;
            BonesCommand.Executed += BonesCommand_Executed;
            SeamsCommand.Executed += SeamsCommand_Executed;
            SkyboxCommand.Executed += skyboxCommand_Executed;

            _3dviewShowMenu = new ContextMenu(GridCommand, BonesCommand, SeamsCommand, SkyboxCommand);
            GridCommand.Tag = _3dviewShowMenu.Items[0];
            BonesCommand.Tag = _3dviewShowMenu.Items[1];
            SeamsCommand.Tag = _3dviewShowMenu.Items[2];
            SkyboxCommand.Tag = _3dviewShowMenu.Items[3];


            var enableCommand = new Command() { MenuText = "Enable..." };
            enableCommand.Executed += enableCommand_Executed;

            _3dViewToolbarEnableBtn = new Button() { Text = "Enable...", Command = enableCommand, Size = new Size(-1, -1) };

            var PhysicsCommand = new Command { MenuText = "Enable Physics" };
            var CsgCommand = new Command { MenuText = "Enable Boolean Operations", Image = tickIcon };
            var CullCommand = new Command { MenuText = "Enable Culling", Image = tickIcon };
            PhysicsCommand.Executed += PhysicsCommand_Executed;
            CsgCommand.Executed += CsgCommand_Executed;
            CullCommand.Executed += CullCommand_Executed;

            _3dviewEnableMenu = new ContextMenu(PhysicsCommand, CsgCommand, CullCommand);
            PhysicsCommand.Tag = _3dviewEnableMenu.Items[0];
            CsgCommand.Tag = _3dviewEnableMenu.Items[1];
            CullCommand.Tag = _3dviewEnableMenu.Items[2];

            var visCommand = new Command() { MenuText = "Vis..." };
            visCommand.Executed += visCommand_Executed;

            _3dViewToolbarVisBtn = new Button() { Text = "Vis...", Command = visCommand, Size = new Size(-1, -1) };

            visNormalsCommand = new Command { MenuText = "Visualise Normals" };
            visUVMeshesCommand = new Command { MenuText = "Visualise Separate UV Meshes" };
            visCSGProcessCommand = new Command { MenuText = "Visualise Boolean Process" };

            visNormalsCommand.Executed += visNormalsCommand_Executed;
            visUVMeshesCommand.Executed += uvMeshesCommand_Executed;
            visCSGProcessCommand.Executed += csgProcessCommand_Executed;


            _3dviewVisMenu = new ContextMenu(visNormalsCommand, visUVMeshesCommand, visCSGProcessCommand);
            visNormalsCommand.Tag = _3dviewVisMenu.Items[0];
            visUVMeshesCommand.Tag = _3dviewVisMenu.Items[1];
            visCSGProcessCommand.Tag = _3dviewVisMenu.Items[2];

            return this._3dviewtoolbar = new TableLayout()
            {
                Size = new Size(-1, MENU_HEIGHT),
                Spacing = new Size(5, 1),
                Style = "menu-bar",
                Rows = {
                    new TableRow(
                        new TableCell() { Control = new Label() { Text = "View:", VerticalAlignment = VerticalAlignment.Center } },
                        CreateMenuDropDown(typeof(ViewStyle), ViewStyle_onSelectHandler, out viewMenu),
                        new TableCell() { Control = new Label() { Text = "Focus:", VerticalAlignment = VerticalAlignment.Center } },
                        CreateMenuDropDown(new string[]{ "Selection" }, FocusMenu_onSelectHandler, FocusMenu_onOpenHandler, out focusMenu),
                        new TableCell() { Control = new Label() { Text = "UV:", VerticalAlignment = VerticalAlignment.Center } },
                        CreateMenuDropDown(new string[] { "None" }, uvMenu_onSelectHandler, uvMenu_onOpenHandler, out uvMenu),
                        new TableCell() { Control = new Label() { Text = "Anim:", VerticalAlignment = VerticalAlignment.Center } },
                        CreateMenuDropDown(new string[] { "None" }, animMenu_onSelectHandler, animMenu_onOpenHandler, out animMenu),
                        _3dViewToolbarShowBtn,
                        _3dViewToolbarEnableBtn,
                        _3dViewToolbarVisBtn,
                        new TableCell() { ScaleWidth = true }
                    ) { ScaleHeight = true }
                }
            };
        }


        /// <summary>
        /// Tag false marks both filters off; MainForm_Shown toggles them on. The shift button
        /// starts as "&gt;" because the table starts in the left column.
        /// </summary>
        TableLayout CreateErrorListToolbar()
        {
            filterErrorsBtn = new Button() { Text = "Errors", Image = errorIcon, Command = new Command(), Tag = false };
            (filterErrorsBtn.Command as Command).Executed += FilterErrorsCommand_Executed;

            filterWarningsBtn = new Button() { Text = "Warnings", Image = warningIcon, Command = new Command(), Tag = false };
            (filterWarningsBtn.Command as Command).Executed += filterWarningsCommand_Executed;

            errorListShiftLeftRightBtn = new Button() { Text = ">", Command = new Command(), Tag = false, Width = 20, Size = new Size(20, -1) };
            (errorListShiftLeftRightBtn.Command as Command).Executed += errorListShiftLeftRightCommand_Executed;


            return new TableLayout()
            {
                Size = new Size(-1, MENU_HEIGHT),
                Rows =
                {
                    new TableRow(
                        filterErrorsBtn,
                        filterWarningsBtn,
                        errorListShiftLeftRightBtn,
                        new TableCell() { ScaleWidth = true }
                    ) { ScaleHeight = true }
                }
            };
        }


        /// <summary>
        /// One entry per enum member, with underscores as spaces, so Fill_and_Contours shows as
        /// "Fill and Contours"; no opening handler is attached.
        /// </summary>
        Panel CreateMenuDropDown(Type enumType, EventHandler<EventArgs> onSelectHandler, out DropDown dropdown)
        {
            return CreateMenuDropDown(
                Enum.GetNames(enumType).Select((s) => { return s.Replace('_', ' '); }),
                onSelectHandler, null, out dropdown);
        }

        Panel CreateMenuDropDown(IEnumerable<string> items, EventHandler<EventArgs> onSelectHandler, EventHandler<EventArgs> onOpenHandler, out DropDown dropdown)
        {
            var PaddingPixelsToShrinkDropDown = 24;

            // Vertical padding is ceiling((25 - 24) / 2) = 1 pixel at top and bottom, with 3
            // pixels at each side.
            var TopBottomPadding = (int)System.Math.Ceiling((25 - PaddingPixelsToShrinkDropDown) / 2f);

            dropdown = new DropDown();
            foreach (var item in items)
            {
                dropdown.Items.Add(item);
            }
            // A null onOpenHandler adds nothing. The first entry is selected after the handlers
            // are attached.
            dropdown.SelectedIndexChanged += onSelectHandler;
            dropdown.DropDownOpening += onOpenHandler;
            dropdown.SelectedIndex = 0;
            dropdown.ShowBorder = false;
            var panel = new Panel() { Padding = new Padding(3, TopBottomPadding, 3, TopBottomPadding), Content = dropdown };
            return panel;
        }
    }
}
