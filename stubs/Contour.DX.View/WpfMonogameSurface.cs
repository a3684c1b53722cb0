// Stand-in for the WPF control that hosts a MonoGame device (Contour.DX.View) and the service
// container of MonoGame's WinForms hosting sample; neither is in the repo. It is a device host:
// here it creates no device and raises no frames, so a view on it shows nothing.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Input;

namespace Contour.DX.View
{
    public class UpdateEventArgs : EventArgs
    {
        public TimeSpan Elapsed { get; set; }
        public InputHandler InputHandler { get; set; }
        public GraphicsDevice GraphicsDevice { get; set; }
    }

    public class DrawEventArgs : EventArgs
    {
        public GraphicsDevice GraphicsDevice { get; set; }
    }

    /// <summary>
    /// The surface the frames are drawn to, through its render target.
    /// </summary>
    public class DrawingSurface
    {
        public static DrawingSurface Instance { get; } = new DrawingSurface();

        public RenderTarget2D _renderTarget;
    }

    public class WpfMonogameSurface : System.Windows.Controls.ContentControl
    {
        public IGraphicsDeviceService _graphicsDeviceService;

        public event EventHandler<UpdateEventArgs> Update;
        public event EventHandler<UpdateEventArgs> VisualiserUpdate;
        public event EventHandler<DrawEventArgs> Draw;

        /// <summary>
        /// Creates the device on the control's window: none here.
        /// </summary>
        public void Load()
        {
        }

        /// <summary>
        /// Redraws on every frame rather than on demand: no frames run here.
        /// </summary>
        public void SetPaintToConstantly()
        {
        }
    }
}

namespace MonogameInWinformsExample
{
    /// <summary>
    /// The services a ContentManager asks for, by type.
    /// </summary>
    public class ServiceContainer : IServiceProvider
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public object GetService(Type serviceType)
        {
            services.TryGetValue(serviceType, out var service);
            return service;
        }
    }
}
