namespace Lego.Retail.Lobby
{
    using System.Windows.Controls;
    using NationalInstruments.X3.PluginInterfaces;

    /// <summary>
    /// The lobby's view; it keeps the editor it is started for.
    /// </summary>
    public class MainPage : UserControl
    {
        public IX3Editor Editor { get; private set; }

        public void Init(IX3Editor editor)
        {
            Editor = editor;
        }
    }
}
