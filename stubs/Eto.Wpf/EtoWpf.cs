// Stand-in for Eto.Wpf, Eto's WPF platform (not served): the handler base a custom control's WPF
// handler derives from, the platform's data grid and its colour conversion, at compile level. No
// WPF window runs here, so the members keep their values and do nothing on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using swm = System.Windows.Media;

namespace Eto.Wpf
{
    public static class WpfConversions
    {
        /// <summary>
        /// The colour as a WPF brush: the solid brush given, recoloured, or a new one.
        /// </summary>
        public static swm.Brush ToWpfBrush(this Color color, swm.Brush brush = null)
        {
            var wpfColor = swm.Color.FromArgb((byte)color.Ab, (byte)color.Rb, (byte)color.Gb, (byte)color.Bb);
            // A frozen brush is recoloured here as well, and WPF throws InvalidOperationException
            // when a frozen brush is changed.
            if (brush is swm.SolidColorBrush solid)
            {
                solid.Color = wpfColor;
                return solid;
            }
            return new swm.SolidColorBrush(wpfColor);
        }
    }
}

namespace Eto.Wpf.Forms.Controls
{
    public class EtoDataGrid : System.Windows.Controls.DataGrid
    {
    }
}

namespace Eto.Wpf.Forms
{
    /// <summary>
    /// A WPF element as the handler of an Eto control.
    /// </summary>
    public abstract class WpfFrameworkElement<TControl, TWidget, TCallback> : Control.IHandler
        where TControl : System.Windows.FrameworkElement
        where TWidget : Control
        where TCallback : Control.ICallback
    {
        public TControl Control { get; set; }

        public TWidget Widget { get; set; }

        Widget Widget.IHandler.Widget { get => Widget; set => Widget = (TWidget)value; }

        public string ID { get; set; }

        public IntPtr NativeHandle => IntPtr.Zero;

        public virtual Color BackgroundColor { get; set; }

        public Size Size { get; set; }

        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }

        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }

        /// <summary>
        /// Enabled and Visible are only stored in this stub; Eto.Wpf passes them on to the WPF
        /// element's IsEnabled and Visibility.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public bool HasFocus => Control?.IsFocused ?? false;

        public bool Visible { get; set; } = true;

        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();

        public Point Location { get; set; }

        public string ToolTip { get; set; }

        public Cursor Cursor { get; set; }

        public int TabIndex { get; set; }

        public bool TabStop { get; set; }

        public IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        public bool AllowDrop { get; set; }

        public bool IsMouseCaptured => false;

        public ContextMenu ContextMenu { get; set; }

        public virtual void Initialize() { }
        /// <summary>
        /// No event is hooked up in this stub, so the widget's events never fire; Eto.Wpf attaches
        /// handlers to the WPF element's events here.
        /// </summary>
        public void HandleEvent(string id, bool defaultEvent = false) { }
        public void UnhandleEvent(string id) { }
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void Focus() => Control?.Focus();
        public virtual void OnPreLoad(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void OnLoadComplete(EventArgs e) { }
        public virtual void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public PointF PointFromScreen(PointF point) => point;
        public PointF PointToScreen(PointF point) => point;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow() => null;
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public void UpdateLayout() { }
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture gesture) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture gesture) { }
    }
}
