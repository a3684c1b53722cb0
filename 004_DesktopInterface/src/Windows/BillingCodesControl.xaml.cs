/*
 * Hosts two billing-code views, recently used and browse-all, that share one cache, and swaps
 * which of them fills the content area. When a code is chosen, it closes the dialog with a
 * positive result. Switching views deselects the view being left, so only the shown view keeps a
 * selection. DataContext follows the shown view, so bindings in this control see that view's
 * properties.
 */
using System.Windows;
using System.Windows.Controls;
using Contracts;
using DesktopInterface.BillingCodes;

namespace DesktopInterface.Windows
{
    /// <summary>
    /// Interaktionslogik für BillingCodesControl.xaml
    /// </summary>
    public partial class BillingCodesControl : UserControl
    {
        private readonly IBillingCodesCache billingCodesCache;
        private readonly BillingCodesBrowseAll browseAll;
        private readonly BillingCodesRecentlyUsed recentlyUsed;

        /// <summary>
        /// Gets the selected Billing Code's ID 
        /// </summary>
        public long? SelectedBillingCode
        {
            get
            {
                // Recently used takes priority over browse-all when both report a code.
                if (recentlyUsed.SelectedBillingCode != null)
                {
                    return recentlyUsed.SelectedBillingCode.Id;
                }

                return browseAll.SelectedBillingCode?.Id;
            }
        }

        public BillingCodesControl(IBillingCodesCache billingCodesCache, string jobTitle)
        {
            this.billingCodesCache = billingCodesCache;
            recentlyUsed = new BillingCodesRecentlyUsed(billingCodesCache);
            browseAll = new BillingCodesBrowseAll(billingCodesCache);

            InitializeComponent();

            JobTitle.Text = jobTitle;
            // This is called with null arguments to make recently used the starting view; the
            // handler does not read them.
            ShowRecentlyUsed(null, null);
        }

        private void ShowRecentlyUsed(object sender, RoutedEventArgs e)
        {
            browseAll.DeselectItem();
            BillingCodesContentControl.Content = recentlyUsed;
            DataContext = recentlyUsed;
        }

        private void ShowBrowseAll(object sender, RoutedEventArgs e)
        {
            recentlyUsed.DeselectItem();
            BillingCodesContentControl.Content = browseAll;
            DataContext = browseAll;
        }

        private async void SelectBillingCode(object sender, RoutedEventArgs e)
        {
            // The dialog is closed with DialogResult true before the chosen code is passed to the
            // cache. Because the handler is async void, nothing awaits that call.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }

            // Here browse-all is checked first, the reverse of the order in SelectedBillingCode.
            // After a view switch, only one of the two views has a selection.
            if (browseAll.SelectedBillingCode != null)
            {
                await billingCodesCache.SelectCode(browseAll.SelectedBillingCode).ConfigureAwait(false);
            }
            else if (recentlyUsed.SelectedBillingCode != null)
            {
                await billingCodesCache.SelectCode(recentlyUsed.SelectedBillingCode).ConfigureAwait(false);
            }
        }
    }
}
