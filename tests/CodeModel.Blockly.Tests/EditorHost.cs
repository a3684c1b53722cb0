using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CodeModel.Blockly.Blockly.Events;
using CodeModel.Blockly.Models;
using Eto.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using SandboxLib.Foundations;
using SandboxLib.Textures;

namespace CodeModel.Blockly.Tests
{
    /// <summary>
    /// The editor's joins (032 MainForm and 012's view loop) without their windows: a project with
    /// its workspace items and master tree, the block editor's web view on a recording Eto handler
    /// that the Blockly page's navigations are sent through, and the 3D view's per-frame update on
    /// a MonoGame device (Xvfb).
    /// </summary>
    sealed class EditorHost : IDisposable
    {
        class DeviceGame : Game
        {
            public DeviceGame()
            {
                new GraphicsDeviceManager(this) { GraphicsProfile = GraphicsProfile.HiDef };
            }
        }

        /// <summary>
        /// An Eto platform whose web view and clipboard only record what they are given.
        /// </summary>
        class TestPlatform : Eto.Platform
        {
            public override string ID => "test";

            public TestPlatform()
            {
                Add<WebView.IHandler>(() => Recorder.Create<WebView.IHandler>());
                Add<Clipboard.IHandler>(() => Recorder.Create<Clipboard.IHandler>());
            }
        }

        public class Recorder : DispatchProxy
        {
            public static readonly List<string> Scripts = new List<string>();
            readonly Dictionary<string, object> properties = new Dictionary<string, object>();

            public static T Create<T>() => DispatchProxy.Create<T, Recorder>();

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == "ExecuteScript")
                    lock (Scripts) Scripts.Add((string)args[0]);
                if (method.Name.StartsWith("set_"))
                    properties[method.Name.Substring(4)] = args[0];
                else if (method.Name.StartsWith("get_") && properties.TryGetValue(method.Name.Substring(4), out var value))
                    return value;
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }

        static EditorHost()
        {
            Eto.Platform.Initialize(new TestPlatform());
        }

        /// <summary>
        /// The OpenGL work that other threads queue for the device's thread, run once a frame by
        /// MonoGame's own game loop (a frame run one at a time leaves it to the caller).
        /// </summary>
        static readonly Action RunQueuedDeviceWork = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).CreateDelegate<Action>();

        readonly DeviceGame game = new DeviceGame();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly WebView Browser = new WebView();
        public readonly List<string> Statuses = new List<string>();
        public BProject Project;

        public BlocklyMasterTree Master => Project.Master;

        public EditorHost()
        {
            game.RunOneFrame();
            DI.Register(game.GraphicsDevice, typeof(EditorHost));
            DI.Register(new BlankTexture(), typeof(EditorHost));
            BProject.CreateTextures(game.GraphicsDevice);
            // The view's fonts (012 loads them from its content): one blank glyph stands for all.
            var glyph = new List<Rectangle> { new Rectangle(0, 0, 1, 1) };
            JitterDemo.Display.font1 = JitterDemo.Display.font2 = new SpriteFont(new Texture2D(game.GraphicsDevice, 1, 1), glyph, glyph, new List<char> { ' ' }, 1, 0, new List<Vector3> { Vector3.Zero }, ' ');
            // The view's physics world and its drawers, as 012 sets them up.
            BProject.PhysicsWorld = new BEPUphysics.Space();
            BProject.ModelDrawer = new BEPUphysicsDrawer.Models.InstancedModelDrawer(game.GraphicsDevice, game.Services);
            BProject.ConstraintDrawer = new BEPUphysicsDrawer.Lines.LineDrawer(game.GraphicsDevice);
            BProject.OnChangeObj = new BrowserNativeHandler(Browser) { OnWelcomeScreen = false };
            lock (Recorder.Scripts) Recorder.Scripts.Clear();
        }

        public void Dispose()
        {
            BProject.saveSession.CloseSession();
            BProject.ClearAll();
            BProject.OnChangeObj = null;
            // The view menu's toggles that a test turned on.
            BProject.ShowUVMap = BProject.ShowPhysicsBodies = false;
            DI.Clear(typeof(EditorHost));
            game.Dispose();
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
        }

        /// <summary>
        /// As MainForm.CreateProject: "name.wfxml" becomes the folder Dir/name holding name.wfxml.
        /// </summary>
        public string CreateProject(string name)
        {
            BProject.saveSession.CloseSession();
            var filepath = Path.Combine(Dir, name, name + ".wfxml");
            Directory.CreateDirectory(Path.GetDirectoryName(filepath));
            Project = BProject.Create(filepath);
            BProject.saveSession.StartNewSession(Project.project.SolutionDir, Project.project.ProjectDir);
            Project.Save(false);
            OnProjectLoad();
            return filepath;
        }

        /// <summary>
        /// As MainForm.OpenProject.
        /// </summary>
        public void OpenProject(string filepath)
        {
            BProject.saveSession.CloseSession();
            Project = BProject.Load(filepath);
            BProject.saveSession.StartNewSession(Project.project.SolutionDir, Project.project.ProjectDir);
            OnProjectLoad();
        }

        void OnProjectLoad()
        {
            BProject.ClearAll();
            Project.UIDispatchAction = action => action();
            Project.UIDispatchActionAndWait = action => action();
            Project.UIDispatchStatus = status => { lock (Statuses) Statuses.Add(status); };
            Project.UIToggleEnabled = _ => { };
            Project.SetActiveMasterTree(BlocklyMasterTree.Create(Project.project.Root));
        }

        /// <summary>
        /// As MainForm.AddTimelineItem, at the end of the list.
        /// </summary>
        public TimelineItem AddItem(string name, string xml, TimelineTabItemType type)
        {
            var root = Project.project.Root;
            var index = root.Children.Count;
            var item = new TimelineItem(Path.Combine(root.Filepath, name + ".item"), type);
            root.ChildrenInsert(index, item);
            item.TabItems[0].SetXmlAndRemoveWindowsLinebreaks(xml);
            item.Save(true);
            item.GetOrCreateTree().AddToMasterTree(Master, item, index);
            Project.Save(true);
            return item;
        }

        /// <summary>
        /// As MainForm's export item command, at the end of the list.
        /// </summary>
        public ExportItem AddExportItem(string name)
        {
            var root = Project.project.Root;
            var index = root.Children.Count;
            var item = new ExportItem(Path.Combine(root.Filepath, name + ".export"));
            root.ChildrenInsert(index, item);
            item.ExportInfo.Filepath = Path.Combine("Export", Path.GetFileNameWithoutExtension(Project.project.Filepath));
            item.Save(true);
            Project.Save(true);
            item.GetOrCreateTree().AddToMasterTree(Master, item, index);
            return item;
        }

        /// <summary>
        /// As MainForm.OpenInBlocklyEditor2 and the page's workspace load that follows.
        /// </summary>
        public void Open(TimelineItem item)
        {
            BProject.OnChangeObj.EventRaisingEnabled = false;
            Master.SetSelectedTree(item.GetOrCreateTree());
            Master.SelectedTree.OrderRootBlocksByXYPosition(true);
            Master.newBlocklyUserChangesNeedProcessing = true;
            Master.PassVarsToJSOnNextUpdate = true;
            BProject.OnChangeObj.StartEventRaisingEnabled();
        }

        /// <summary>
        /// The Blockly page's navigation: the segment count, then the base64url data.
        /// </summary>
        public void Navigate(string command, string data)
        {
            var encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(data)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var callback = (WebView.ICallback)((Eto.ICallbackSource)Browser).Callback;
            callback.OnDocumentLoading(Browser, new WebViewLoadingEventArgs(new Uri("http://length/?url=1"), true));
            callback.OnDocumentLoading(Browser, new WebViewLoadingEventArgs(new Uri($"http://{command}/?url={encoded}"), true));
        }

        /// <summary>
        /// A Blockly event as the page sends it.
        /// </summary>
        public void Change(object blocklyEvent) => Navigate("change", JsonConvert.SerializeObject(blocklyEvent));

        /// <summary>
        /// A click on a block in the editor.
        /// </summary>
        public void Select(string blockId) => Change(new { type = "ui", element = "selected", blockId, newValue = blockId });

        /// <summary>
        /// The 3D view's frames until the master tree has nothing left to do.
        /// </summary>
        public void Update()
        {
            var watch = Stopwatch.StartNew();
            do
            {
                Master.OnUpdate();
                game.RunOneFrame();
                RunQueuedDeviceWork();
                Thread.Sleep(5);
                if (watch.Elapsed > TimeSpan.FromMinutes(1))
                    throw new TimeoutException("the model pipeline did not finish");
            }
            while (Master.IsDirty);

            // A pass that failed leaves its exception on the master's task, where the editor
            // never looks.
            var pass = (System.Threading.Tasks.Task)typeof(BlocklyMasterTree).GetField("processBlocklyThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Master);
            if (pass?.Exception != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(pass.Exception.InnerException);
        }
    }
}
