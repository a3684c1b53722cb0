/*
 * Lists the user's recently used billing codes in a bound list and reports whether one is
 * selected. The codes load asynchronously after construction. Each selection change raises
 * PropertyChanged for IsBillingCodeSelected, and SelectedBillingCode reads the list's current item
 * directly.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using Contracts;
using DesktopInterface.BillingCodes;

namespace DesktopInterface.Windows
{
    /// <summary>
    /// The user's recently used billing codes, the first view of BillingCodesControl.
    /// </summary>
    public partial class BillingCodesRecentlyUsed : UserControl, INotifyPropertyChanged
    {
        private readonly IBillingCodesCache billingCodesCache;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<BillingCode> RecentlyUsedBillingCodes { get; } = new ObservableCollection<BillingCode>();

        public BillingCode SelectedBillingCode => RecentlyUsedList.SelectedItem as BillingCode;

        public bool IsBillingCodeSelected => SelectedBillingCode != null;

        public BillingCodesRecentlyUsed(IBillingCodesCache billingCodesCache)
        {
            this.billingCodesCache = billingCodesCache;
            InitializeComponent();
            DataContext = this;
            // Because this is async void, the constructor returns before the codes arrive, and
            // load failures never reach the caller.
            LoadRecentlyUsed();
        }

        private async void LoadRecentlyUsed()
        {
            // ConfigureAwait(true) resumes on the UI thread, where the bound collection must be
            // changed.
            foreach (var code in await billingCodesCache.GetRecentlyUsed().ConfigureAwait(true))
            {
                RecentlyUsedBillingCodes.Add(code);
            }
        }

        public void DeselectItem()
        {
            RecentlyUsedList.SelectedItem = null;
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only IsBillingCodeSelected is announced, and it is recomputed from the list on each
            // read.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBillingCodeSelected)));
        }
    }
}
