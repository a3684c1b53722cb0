/*
 * Holds the currently open block-editor project, its UI callbacks, its list of block errors, and
 * the static display, physics and texture settings that the 3D view reads. Error-list edits go
 * only through the UIDispatchAction callback, so the observable collection is changed only where
 * that callback runs, and nothing changes while it is unset. SaveSession keeps edits in a session
 * folder beside the solution until the user saves, and on close it archives or deletes that
 * folder. Autosave uses two shared timers: the workspace is saved 5 seconds after an edit, and 2
 * seconds later the status goes back to "Idle". StartNewSession must run before the session path
 * helpers are used.
 */
using BEPUphysics;
using BEPUphysicsDrawer;
using BEPUphysicsDrawer.Models;
using FileFolderTreeview.Models;
using CodeModel.Blockly.Models;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models._3d;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Ode.Model;
using SandboxLib;
using SandboxLib.Render;
using SandboxLib.Textures;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace CodeModel.Blockly
{
    /// <summary>
    /// An executable C# 'project' allowing the CodeModel library to store project data such as the workspace
    /// and the 3d scene (though no project running logic is contained within this class).
    /// 
    /// In this project the window is programatically created.
    /// 
    /// The root object of a project is a folder, sub folders can contain other blockly & c# files, as well as
    /// texture or model files.
    /// </summary>
    public class BProject
    {
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently constructed
        /// BProject; the autosave timers and SaveDefaultProjectTo reach the project through it.
        /// </summary>
        public static BProject Instance;

        /// <summary>
        /// Encoded as major * 1000 + minor, e.g. 11000 for version 11.0.
        /// </summary>
        public static uint IEVersion;

        /// <summary>
        /// Turns the encoded number back into major.minor, e.g. 11000 gives 11.0 and 9500 gives
        /// 9.5.
        /// </summary>
        public static float IEVersionReadable { get { return ((float)IEVersion / 1000); } }

        /// <summary>
        /// Encoded 9.0 is the lowest version accepted.
        /// </summary>
        public static bool BrowserVersionIsValid {  get { return IEVersion >= 9000; } }

        /// <summary>
        /// The Internet Explorer behind the block editor's web view on Windows (its svcVersion, e.g.
        /// "11.0.19041" gives 11000); elsewhere the web view is no IE and counts as 9.0, the lowest
        /// the editor page needs.
        /// </summary>
        public static uint DetectIEVersion()
        {
            if (!OperatingSystem.IsWindows())
            {
                return 9000;
            }
            var key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer";
            // svcVersion is read first and Version only when it is absent; a missing key or a
            // value that is not a string gives null.
            var text = (Microsoft.Win32.Registry.GetValue(key, "svcVersion", null) ?? Microsoft.Win32.Registry.GetValue(key, "Version", null)) as string;
            // No readable value becomes "0.0", which encodes as 0 and fails BrowserVersionIsValid.
            var parts = (text ?? "0.0").Split('.');
            // A part that does not parse leaves its number at 0.
            uint.TryParse(parts[0], out var major);
            uint.TryParse(parts.Length > 1 ? parts[1] : "0", out var minor);
            // Anything after the second part is ignored: "11.0.19041" splits into 11, 0, 19041 and
            // gives 11 * 1000 + 0 = 11000.
            return major * 1000 + minor;
        }

        /// <summary>
        /// Null until Create or Load fills it; Save does nothing while it is null.
        /// </summary>
        public BlocklyProject project;
        public BlocklyMasterTree Master;

        /// <summary>
        /// Invoked from the autosave timer's callback, which does not run on the UI thread.
        /// </summary>
        public Action AutoSaveWorkspace;

        public static bool IsTestMode = false;
        public static bool ShowBones = false;
        public static bool ShowContours = true;
        public static bool ShowWireFrame = false;
        public static bool ShowPhysicsBodies = false;

        public static bool ShowFillModel = true;
        public static bool ShowUVSeams = false;
        public static bool ShowUVMap = false;

        public static bool ShowGrid = true;
        public static bool ShowSkybox = true;

        public static bool DisablePhysics = false;
        public static bool PhysicsRagdollOn = false;
        /// <summary>
        /// True only while the ragdoll is on and DisablePhysicsWhile is not suspending it.
        /// </summary>
        public static bool PhysicsEnabled { get { return PhysicsRagdollOn && !DisablePhysics; } }
        /// <summary>
        /// Also true when the physics bodies are only shown, so physics data is still needed for
        /// drawing.
        /// </summary>
        public static bool PhysicsOn { get { return PhysicsEnabled || ShowPhysicsBodies; } }
        public static bool EnableCSG = true;

        public static bool EnableCulling = true;

        public static int UserFillValue = 0;
        public static bool ShowUVOutline = false;

        /// <summary>
        /// Every change to BlockErrors is wrapped in UIDispatchAction; while it is null, error adds
        /// and removals are dropped.
        /// </summary>
        public Action<Action> UIDispatchAction, UIDispatchActionAndWait;
        public Action<string> UIDispatchStatus;
        public Action<bool> UIToggleEnabled;
        public Action UIDispatchClearNonLockedItemsFrom3dView;

        public Action UIRefreshWorkspaceTree;
        public Action UIRefreshJSWorkspace;
        public Action ShowHideDevTools;
        /// <summary>
        /// Created once in the constructor; the reference never changes, so bindings to it stay
        /// valid for the life of the project.
        /// </summary>
        public readonly ObservableCollection<BlockErrorItem> BlockErrors;

        public BProject()
        {
            Instance = this;

            BlockErrors = new ObservableCollection<BlockErrorItem>();
        }

        public static Blockly.Events.BrowserNativeHandler OnChangeObj;

        /// <summary>
        /// Resets the shared selection and the mesh counters before a different project is opened.
        /// </summary>
        public static void ClearAll()
        {
            UserSelection.ClearAllForNewProject();
            VertexCount = 0;
            FaceCount = 0;
        }

        /// <summary>
        /// Must run with a live GraphicsDevice before DrawFillModel, which reads whiteTex and
        /// darkBlueTex. Each image is an embedded resource that is looked up by name; a renamed or
        /// missing resource gives a null stream.
        /// </summary>
        public static void CreateTextures(GraphicsDevice device)
        {
            // Multiplying a Color by a float scales all four channels, alpha included, so this
            // blank texture is WhiteSmoke at 80% strength.
            whiteTex = new BlankTexture(Color.WhiteSmoke * 0.8f);
            darkBlueTex = new BlankTexture(Color.RoyalBlue * 1f);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.bw_checkerboard.png"))
                checkerboardTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.white.png"))
                whiteTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.black.png"))
                blackTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.red.png"))
                redTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.orange.png"))
                orangeTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.yellow.png"))
                yellowTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.green.png"))
                greenTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.blue.png"))
                blueTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.indigo.png"))
                indigoTexture = Texture2D.FromStream(device, fileStream);

            using (var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CodeModel.Resources.Textures.violet.png"))
                violetTexture = Texture2D.FromStream(device, fileStream);
        }

        #region New / Load methods

        /// <summary>
        /// Building the BProject also makes it the static Instance.
        /// </summary>
        public static BProject Create(string filepath)
        {
            return new BProject()
            {
                project = BlocklyProject.Create(filepath)
            };
        }

        /// <summary>
        /// Returns null without touching Instance when the file cannot be read.
        /// </summary>
        public static BProject Load(string filepath)
        {
            // As BlocklyProject.Load, a file that cannot be read gives no project.
            var blocklyProject = BlocklyProject.Load(filepath);
            if (blocklyProject == null)
            {
                return null;
            }
            var project = new BProject()
            {
                project = blocklyProject
            };
            // The root's post-load pass runs with a null argument before the project is handed to
            // callers.
            project.project.Root.AfterDeserialize(null);
            return project;
        }

        #endregion Load

        /// <summary>
        /// The outgoing master is emptied rather than discarded, so any code still holding it sees
        /// no trees.
        /// </summary>
        public void SetActiveMasterTree(BlocklyMasterTree master)
        {
            if(Master != null)
            {
                Master.Trees.Clear();   // Ensure no references will be kept to any blgXMLs ("used repeatedly" error)
            }
            Master = master;
        }

        public void DispatchStatus(string message)
        {
            // A null or empty message shows "Idle"; the autosave end timer passes null to reset
            // the status this way.
            UIDispatchStatus?.Invoke(string.IsNullOrEmpty(message) ? "Idle" : message);
        }

        public void DispatchError(BlockErrorItem item)
        {
            UIDispatchAction?.Invoke(() =>
            {
                // The duplicate check runs inside the dispatched action, so errors queued together
                // are each compared with the list as it stands when they run.
                if (!BlockErrors.Any(b => b.Match(item)))
                {
                    BlockErrors.Add(item);
                }
            });
        }

        /// <summary>
        /// Finds the first error at or after position (treeIndex, blockIndex), then drops it and
        /// everything after it, so the list is treated as ordered by position. For example, with
        /// errors at (0,2), (1,-1) and (1,5), a call with (1,3) passes (0,2), matches (1,-1)
        /// because a BlockIndex of -1 marks the whole tree, and leaves only (0,2). With the
        /// defaults, the first error with a tree index of 0 or more starts the cut.
        /// </summary>
        public void DispatchRemoveErrorsStartingFrom(int treeIndex = 0, int blockIndex = 0)
        {
            UIDispatchAction?.Invoke(() =>
            {
                for (int i = 0; i < BlockErrors.Count; i++)
                {
                    var blockErrorItem = BlockErrors[i];
                    if (blockErrorItem.TreeIndex > treeIndex
                    || (blockErrorItem.TreeIndex == treeIndex && blockErrorItem.BlockIndex == -1)
                    || (blockErrorItem.TreeIndex == treeIndex && blockErrorItem.BlockIndex >= blockIndex))
                    {
                        if (i == 0)
                        {
                            // When the first item matches, everything goes, so a single Clear
                            // replaces the per-item removals.
                            BlockErrors.Clear();
                        }
                        else
                        {
                            // Removing from the end keeps the indices still to be visited valid.
                            for (int x = BlockErrors.Count - 1; x >= i; x--)
                            {
                                BlockErrors.RemoveAt(x);
                            }
                        }
                        // Only one cut is made; items before i were already found not to match.
                        break;
                    }
                }
            });
        }

        public void DispatchRemoveErrorsOnBlockOrChildren(BlocklyBlock rootBlock)
        {
            UIDispatchAction?.Invoke(() =>
            {
                // Walks backwards so that RemoveAt does not shift items that have not been checked
                // yet.
                for (int i = BlockErrors.Count - 1; i >= 0; i--)
                {
                    var blockErrorItem = BlockErrors[i];
                    // Matches the block itself, or any block whose RootSibling is that block.
                    if (blockErrorItem.Block == rootBlock ||
                        blockErrorItem.Block.RootSibling == rootBlock)
                    {
                        BlockErrors.RemoveAt(i);
                    }
                }
            });
        }

        public void DispatchRemoveErrorsOnBlockOrChildrenWithTag(object tag)
        {
            UIDispatchAction?.Invoke(() =>
            {
                for (int i = BlockErrors.Count - 1; i >= 0; i--)
                {
                    var blockErrorItem = BlockErrors[i];
                    // Both sides are typed object, so this compares references; boxed values match
                    // only if they are the same box.
                    if (blockErrorItem.Tag == tag)
                        BlockErrors.RemoveAt(i);
                }
            });
        }

        #region Workspace Management

        /// <summary>
        /// The flag is reset to false rather than restored, so when a nested call returns, physics
        /// counts as enabled again for the rest of the outer action.
        /// </summary>
        public static void DisablePhysicsWhile(Action action)
        {
            DisablePhysics = true;
            try
            {
                action();
            }
            finally
            {
                DisablePhysics = false;
            }
        }

        /// <summary>
        /// Moves the tree inside Master.Trees and the file item inside its parent's Children using
        /// the same two indices, so the item's position among its siblings must equal the tree's
        /// master index. For example, trees A, B, C with A moved to 2 becomes B, C after the
        /// removal and B, C, A after the insert.
        /// </summary>
        public void MoveWorkspaceTo(FileFolderTreeviewItem fileItem, int newIndex)
        {
            var tree = (fileItem as ITreesContainerFileItem).Tree;
            var oldIdx = tree.currentMasterIndex;
            var setIdx = newIndex; // IMPORTANT: For some reason, Blockly swaps indexes (for node at newIndex and node at old index) when UI tree moves
            Master.Trees.RemoveAt(oldIdx);
            Master.Trees.Insert(setIdx, tree);
            fileItem.ParentItem.Children.RemoveAt(oldIdx);
            fileItem.ParentItem.Children.Insert(setIdx, fileItem);
            // Runs only after both lists are reordered, so the renumbering sees the final order;
            // the flag then schedules variables to be sent to the JavaScript side again.
            Master.ResetTreeIndicies();
            Master.PassVarsToJSOnNextUpdate = true;
        }

        public void MoveWorkspaceDownOne(FileFolderTreeviewItem fileItem)
        {
            var curIndex = ((fileItem as ITreesContainerFileItem).Tree).currentMasterIndex;
            var newIndex = curIndex + 1;
            // A tree that is already last stays where it is.
            if (newIndex >= Master.Trees.Count)
                return;
            MoveWorkspaceTo(fileItem, newIndex);
        }

        public void MoveWorkspaceUpOne(FileFolderTreeviewItem fileItem)
        {
            var curIndex = ((fileItem as ITreesContainerFileItem).Tree).currentMasterIndex;
            var newIndex = curIndex - 1;
            // A tree that is already first stays where it is.
            if (newIndex < 0)
                return;
            MoveWorkspaceTo(fileItem, newIndex);
        }

        #endregion Workspace Management

        public void Save(bool isAutosave)
        {
            project?.Save(isAutosave);
        }

        #region 3d Model

        public static bool ViewUserModelSelection = true;
        public static bool ViewUserUVSelection = true;
        public static bool ViewUserAnimSelection = true;

        /// <summary>
        /// Shared by all projects and reset by ClearAll.
        /// </summary>
        public static UserModelSelection UserSelection = new UserModelSelection();

        /// <summary>
        /// The <see cref="BEPUphysics.Space"/> physics world used internally and used in a <see cref="MonoGame.Framework.Game"/> as this projects game world.
        /// </summary>
        public static Space PhysicsWorld;
        public static ModelDrawer ModelDrawer;
        public static BEPUphysicsDrawer.Lines.LineDrawer ConstraintDrawer;

        public static BlankTexture whiteTex;
        public static Texture2D darkBlueTex;

        /// <summary>
        /// Could be renamed 'Show Uncolored'
        /// </summary>
        public static bool ShowTextured = false;

        public static Texture2D checkerboardTexture;
        public static Texture2D whiteTexture;
        public static Texture2D blackTexture;
        public static Texture2D redTexture;
        public static Texture2D orangeTexture;
        public static Texture2D yellowTexture;
        public static Texture2D greenTexture;
        public static Texture2D blueTexture;
        public static Texture2D indigoTexture;
        public static Texture2D violetTexture;

        public static int VertexCount = 0;
        public static int FaceCount = 0;

        public static bool VisNormals = false;
        public static bool VisUVSeamsMeshes = false;
        public static bool VisCSGProcess = false;

        /// <summary>
        /// Draws each given model, or the selection's models when none are given, as an opaque,
        /// depth-tested fill. The texture chosen here stays set on the model's OdeType after
        /// drawing.
        /// </summary>
        public static void DrawFillModel(IMessageRenderer r, List<RenderModel> otherRenderModels = null)
        {
            foreach (var rm in otherRenderModels ?? UserSelection.RenderModels)
            {
                var diffuseModel = rm.odeModel;
                if (ShowTextured)
                {
                    // Falls back to whiteTex when there is no flattened UV model or no diffuse
                    // texture; normal and specular maps are cleared so only the diffuse colour
                    // shows.
                    diffuseModel.OdeType.Texture = UserSelection.UVFlattened?.UVModelDiffuseTexture ?? whiteTex;
                    diffuseModel.OdeType.NormalTexture = null;
                    diffuseModel.OdeType.SpecularTexture = null;
                }
                else
                {
                    diffuseModel.OdeType.Texture = darkBlueTex;
                }
                // Culling is switched off only when EnableCulling is false; otherwise null is
                // passed for the rasterizer state.
                r.WithStates(BlendState.Opaque, DepthStencilState.Default, EnableCulling ? null : RasterizerState.CullNone, () =>
                {
                    // withStates is false because the surrounding WithStates call has already set
                    // the states.
                    diffuseModel.Draw(r, withStates: false);
                });
            }
        }

        #endregion 3d Model

        #region Logging

        public static string ErrorLogFile;

        public static void ErrorLog_AppendLine(string msg)
        {
            // ErrorLogFile must be set first; AppendAllText creates the file if it is missing, and
            // each entry ends with "\n".
            System.IO.File.AppendAllText(ErrorLogFile, msg + "\n");
        }

        #endregion Logging

        public static SaveSession saveSession = new SaveSession();
    }

    /// <summary>
    /// The session lives under solutionDir/_activeSession_, with a subfolder named after the
    /// project folder. Backups go to solutionDir/_unsavedSessions_/Session plus a number. Members
    /// that touch paths lock on the instance.
    /// </summary>
    public class SaveSession
    {
        private const string SessionDirName = "_activeSession_", PrevSessionsDirName = "_unsavedSessions_";
        private string SolutionDir, ProjectDir;
        public string ActiveSolDir;
        private string ActiveProjDir, PreviousDir;
        public bool IsDirty { get; set; }
        public bool BackupUnsavedSessions { get; set; }
        public bool ShouldShowSaveDialog
        { get { return !BProject.IsTestMode && IsDirty; } }
        public bool DefaultProjectOpen { get; set; }

        public SaveSession()
        {
        }

        public void CloseSession()
        {
            lock (this)
            {
                // Backs up before the paths are cleared, because BackupSession needs them.
                BackupSession();
                SolutionDir = null;
                ProjectDir = null;
                ActiveSolDir = null;
                ActiveProjDir = null;
                PreviousDir = null;
                IsDirty = false;
                ForceStopAutosaveTimers();
                DefaultProjectOpen = false;
            }
        }

        private static void ForceStopAutosaveTimers()
        {
            // The timers are static, so this stops autosaving for every SaveSession instance, not
            // only this one.
            autosaveEndTimer?.Stop();
            autosaveTimer?.Stop();
            autosaveEndTimer = null;
            autosaveTimer = null;
        }

        /// <summary>
        /// For example, solutionDir Sol and projectDir Sol/Proj give ActiveSolDir
        /// Sol/_activeSession_, ActiveProjDir Sol/_activeSession_/Proj and PreviousDir
        /// Sol/_unsavedSessions_. Only ActiveSolDir is created here.
        /// </summary>
        public void StartNewSession(string solutionDir, string projectDir)
        {
            lock (this)
            {
                SolutionDir = solutionDir;
                ProjectDir = projectDir;
                ActiveSolDir = Path.Combine(solutionDir, SessionDirName);
                ActiveProjDir = Path.Combine(ActiveSolDir, Path.GetFileName(projectDir));
                PreviousDir = Path.Combine(solutionDir, PrevSessionsDirName);
                IsDirty = false;
                DirectoryExt.Create(ActiveSolDir);
            }
        }

        public string ToSolutionSessionFilepath(string filepath)
        {
            lock (this)
            {
                // Every call marks the session dirty, whether or not a file is then written to the
                // path.
                IsDirty = true;
                // Only the file name is kept, so files with the same name in different folders map
                // to the same session path.
                return Path.Combine(ActiveSolDir, Path.GetFileName(filepath));
            }
        }

        public string ToProjectSessionFilepath(string filepath)
        {
            lock (this)
            {
                IsDirty = true;
                // As with the solution path, only the file name survives, and the call marks the
                // session dirty.
                return Path.Combine(ActiveProjDir, Path.GetFileName(filepath));
            }
        }

        private static System.Timers.Timer autosaveTimer, autosaveEndTimer;
        public void StartAutosave()
        {
            // Does nothing before a session has been started.
            if (string.IsNullOrWhiteSpace(SolutionDir))
                return;

            lock (this)
            {
                BProject.saveSession.IsDirty = true;
                if (autosaveTimer == null)
                {
                    // With AutoReset left at true, the timer would fire every 5 seconds, but the
                    // Elapsed handler stops it after the first firing.
                    autosaveTimer = new System.Timers.Timer(5000d);
                    autosaveTimer.Elapsed += AutosaveTimer_Elapsed;
                }
                else
                    if (autosaveTimer.Enabled)
                    return;
                // Stopping the end timer keeps a pending "Idle" from overwriting the status of the
                // coming save.
                autosaveEndTimer?.Stop();
                autosaveTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread without taking the lock. Timeline: edit at 0 s, save and
        /// "Autosaved" at about 5 s, "Idle" at about 7 s.
        /// </summary>
        private static void AutosaveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            autosaveTimer.Stop();
            BProject.Instance.AutoSaveWorkspace?.Invoke();
            BProject.Instance.DispatchStatus("Autosaved");
            if (autosaveEndTimer == null)
            {
                autosaveEndTimer = new System.Timers.Timer(2000d);
                autosaveEndTimer.Elapsed += AutosaveEndTimer_Elapsed;
            }
            autosaveEndTimer.Start();
        }

        private static void AutosaveEndTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            autosaveEndTimer.Stop();
            BProject.Instance.DispatchStatus(null);
        }

        /// <summary>
        /// Returns the archive folder when something was archived and null otherwise. Without
        /// backups, the session folder is deleted instead.
        /// </summary>
        public string BackupSession()
        {
            lock (this)
            {
                if (Directory.Exists(ActiveSolDir))
                {
                    if (BackupUnsavedSessions)
                    {
                        // Get a unique isolated dirpath
                        int iOut;
                        // iOut is the number SelfOrFreeName reports for the free Session name that
                        // was found.
                        var newSessionDir = Path.Combine(PreviousDir, "Session").SelfOrFreeName(s => !Directory.Exists(s), out iOut);
                        bool backedUp = false;
                        // (number of sessions > 10) Then Delete oldest session.x
                        if (iOut > 10)
                        {
                            var topItemPath = Path.Combine(PreviousDir, "Session");
                            var i = 0;
                            string pathOut;
                            do
                            {
                                pathOut = topItemPath + i;
                                ++i;
                            } while (!Directory.Exists(pathOut) && i < 15);
                            DirectoryExt.Delete(pathOut);
                        }
                        // (Session is not empty) Then Archive current session as session.0
                        if (new DirectoryInfo(ActiveSolDir).GetFiles().Length != 0)
                        {
                            DirectoryExt.Create(PreviousDir);
                            Directory.Move(ActiveSolDir, newSessionDir);
                            backedUp = true;
                        }
                        // This is reached with an existing folder only when the step above did not
                        // move the session, so project-only edits are archived under
                        // newSessionDir/<project folder name>.
                        if (Directory.Exists(ActiveProjDir))
                        {// dirs are name unique to projects to avoid overwriting
                            if (new DirectoryInfo(ActiveProjDir).GetFiles().Length != 0)
                            {
                                DirectoryExt.Create(newSessionDir);
                                Directory.Move(ActiveProjDir, Path.Combine(newSessionDir, Path.GetFileName(ProjectDir)));
                                backedUp = true;
                            }
                        }
                        return backedUp ? newSessionDir : null;
                    }
                    else
                    {
                        DirectoryExt.Delete(ActiveSolDir);
                    }
                }
            }
            return null;
        }

        // Saving as a default project requires that the filepath is stored after the other files are moved
        public void SaveDefaultProjectTo(string newSolutionDir)
        {
            lock (this)
            {
                ForceStopAutosaveTimers();

                //Make a copy of anything in solution folder, including files that may have been moved into the session dir.
                Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(SolutionDir, newSolutionDir);

                var proj = BProject.Instance.project;
                var newProjectDir = Path.Combine(newSolutionDir, Path.GetFileName(newSolutionDir));

                var temp_projDir = Path.Combine(newSolutionDir, Path.GetFileName(ProjectDir));
                Directory.Move(temp_projDir, newProjectDir);
                // The project file at the new solution root is renamed after the new folder, e.g.
                // newSolutionDir .../MyGame gives MyGame.wfxml.
                File.Move(Path.Combine(newSolutionDir, Path.GetFileName(proj.Filepath)), Path.Combine(newSolutionDir, Path.GetFileNameWithoutExtension(newSolutionDir) + ".wfxml"));

                // Pending session edits from the old location are applied to the copy, so the copy
                // holds the latest files.
                MakeAutosaveChangesPermanent(newSolutionDir, newProjectDir, ActiveSolDir, ActiveProjDir);

                DirectoryExt.Delete(ActiveSolDir);
                DirectoryExt.Delete(PreviousDir);

                // TexturesDir is read here, before the project paths below are rewritten.
                foreach (var file in new DirectoryInfo(proj.TexturesDir).GetFiles())
                {
                    file.FullName.Delete();
                }

                proj.Filepath = ModPath(proj.Filepath, ProjectDir, newProjectDir);
                proj.SolutionDir = newSolutionDir;
                proj.ProjectDir = newProjectDir;
                proj.Root.Filepath = newProjectDir;

                // Skip(1) leaves out the root, whose path was set just above.
                foreach (var item in BProject.Instance.project.Root.SelfAndDescendants.Skip(1))
                {
                    item.Filepath = ModPath(item.Filepath, ProjectDir, newProjectDir);
                }

                // lock is re-entrant on the same thread, so this nested locked call does not
                // block.
                StartNewSession(newSolutionDir, newProjectDir);
                // CopyDirectory also copied the old session and backup folders into the new
                // solution, so they are removed and an empty session is recreated.
                DirectoryExt.Delete(ActiveSolDir);
                DirectoryExt.Delete(PreviousDir);
                DirectoryExt.Create(ActiveSolDir);
                DefaultProjectOpen = false;
                BProject.Instance.Save(false);
            }
        }

        /// <summary>
        /// Swaps the prefix by length only, so filepath must start with oldDir; both folders must
        /// be non-empty, because Last() throws on an empty string. Example: A/Proj/x with oldDir
        /// A/Proj/ and newDir B/New trims to A/Proj (6 characters), keeps /x and gives B/New/x.
        /// </summary>
        private string ModPath(string filepath, string oldDir, string newDir)
        {
            while (oldDir.Last() == '/' || oldDir.Last() == '\\') { oldDir = oldDir.Remove(oldDir.Length - 1); }
            while (newDir.Last() == '/' || newDir.Last() == '\\') { newDir = newDir.Remove(newDir.Length - 1); }
            return newDir + filepath.Substring(oldDir.Length); ;
        }

        public void UserSaveSession()
        {
            lock (this)
            {
                MakeAutosaveChangesPermanent(SolutionDir, ProjectDir, ActiveSolDir, ActiveProjDir);
                // Files whose move failed stay in the session, so the session stays dirty while
                // any file remains at either level.
                IsDirty = Directory.Exists(ActiveSolDir) &&
                    (Directory.GetFiles(ActiveSolDir).Length != 0 ||
                    (Directory.Exists(ActiveProjDir) && Directory.GetFiles(ActiveProjDir).Length != 0));
                if (IsDirty)
                    BProject.Instance?.DispatchStatus("Some files could not be saved");
            }
        }

        /// <summary>
        /// The parameters shadow the instance fields, which lets SaveDefaultProjectTo apply the old
        /// session to new targets. Only top-level files are moved, and an existing target is
        /// deleted first. A failed file is skipped silently and stays in the session.
        /// </summary>
        private static void MakeAutosaveChangesPermanent(string SolutionDir, string ProjectDir, string ActiveSolDir, string ActiveProjDir)
        {
            if (Directory.Exists(ActiveSolDir))
            {
                var solutionSession = new DirectoryInfo(ActiveSolDir);
                foreach (var file in solutionSession.GetFiles())
                {
                    var dest = Path.Combine(SolutionDir, file.Name);
                    try
                    {
                        if (File.Exists(dest))
                        {
                            File.Delete(dest);
                        }

                        File.Move(file.FullName, dest);
                    }
                    catch
                    {
                    }
                }

                // Project-level edits are applied only when the solution session folder exists.
                if (Directory.Exists(ActiveProjDir))
                {
                    var projSession = new DirectoryInfo(ActiveProjDir);
                    foreach (var file in projSession.GetFiles())
                    {
                        var dest = Path.Combine(ProjectDir, file.Name);
                        try
                        {
                            if (File.Exists(dest))
                            {
                                File.Delete(dest);
                            }

                            File.Move(file.FullName, dest);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches a cancellable closing handler; it archives or deletes the session without
        /// changing e.Cancel.
        /// </summary>
        public void Instance_Terminating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lock (this)
            {
                BackupSession();
            }
        }
    }
}
