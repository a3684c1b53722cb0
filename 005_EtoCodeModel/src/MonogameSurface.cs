/*
 * An Eto control whose LoadControl forwards to the platform handler bound to IMonogameSurface by
 * the Handler attribute.
 */
using Eto.Forms;

namespace Eto.CodeModel
{
    [Handler(typeof(IMonogameSurface))]
    public class MonogameSurface : Control
    {
        new IMonogameSurface Handler { get { return (IMonogameSurface)base.Handler; } }

        public void LoadControl()
        {
            Handler.LoadControl();
        }

        public interface IMonogameSurface : IHandler
        {
            void LoadControl();
        }
    }
}
