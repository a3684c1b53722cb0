/*
 * Shows any user control under an optional header, lets the window be dragged by pressing the left
 * mouse button anywhere on it, and activates the window once it has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopInterface.Windows
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(UserControl userControl, string title = null)
        {
            InitializeComponent();
            DataContext = this;

            // A null or empty title leaves the header text as it is.
            if (!string.IsNullOrEmpty(title))
            {
                HeaderText.Text = title;
            }
            MainContentControl.Content = userControl;
            MouseLeftButtonDown += (sender, args) => DragMove();
        }

        private void Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Activate();
        }
    }
}
