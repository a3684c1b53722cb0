/*
 * Presents a list of printers to pick from and shows a notice when any listed printer is
 * unavailable. The notice names the last printer in the list, whatever that printer's own
 * availability. Print closes the hosting window with DialogResult true and leaves the choice in
 * SelectedPrinter. Cancel clears the selection first, so SelectedPrinter reads null after the
 * window closes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Contracts;
using Localization.Properties;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// Interaktionslogik für OfflinePrinterSelectionControl.xaml
    /// </summary>
    public partial class OfflinePrinterSelectionControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<Printer> OfflinePrinters { get; }
        public Printer SelectedPrinter => OfflinePrintersListBox.SelectedItem as Printer;
        public bool IsPrinterSelected => SelectedPrinter != null;

        public OfflinePrinterSelectionControl(List<Printer> printers)
        {
            OfflinePrinters = printers;
            InitializeComponent();
            DataContext = this;

            // OfflinePrinters holds the caller's list and must be non-null here. Any is true when
            // at least one printer has IsAvailable false, which also guarantees that Last finds an
            // element.
            if (OfflinePrinters.Any(p => !p.IsAvailable))
            {
                ShowNotification(printers.Last());
            }
        }

        private void ShowNotification(Printer printer)
        {
            NotificationLabel.Visibility = Visibility.Visible;
            // The printer name is passed as the single format argument to the localized text.
            NotificationLabel.Text = string.Format(Localization.Properties.Resources.OfflinePrinterSelectionDialog_UnavailableNotification, printer.Name);
        }

        private void SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Only IsPrinterSelected is announced. SelectedPrinter is read from the list box
            // whenever it is asked for.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPrinterSelected)));
        }

        private void Print(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private void CancelPrint(object sender, RoutedEventArgs e)
        {
            // Clearing the selection before closing means a cancelled dialog leaves
            // SelectedPrinter null, and DialogResult is not set to true.
            OfflinePrintersListBox.SelectedItem = null;
            Window.GetWindow(this)?.Close();
        }
    }
}
