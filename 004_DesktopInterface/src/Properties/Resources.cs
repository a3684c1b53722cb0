using System.Drawing;

namespace DesktopInterface.Properties
{
    /// <summary>
    /// The client's own images; the icon is the embedded Resources/TorleTec.ico.
    /// </summary>
    internal static class Resources
    {
        internal static Icon TorleTec => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("DesktopInterface.Resources.TorleTec.ico"));
    }
}
