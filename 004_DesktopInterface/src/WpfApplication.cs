namespace DesktopInterface
{
    /// <summary>
    /// The WPF application that drives the message loop on Windows (see Ui).
    /// </summary>
    public class WpfApplication : System.Windows.Application
    {
    }
}
