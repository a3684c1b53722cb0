/*
 * Lets the user pick a billing code either by browsing a tree that loads its levels on demand, or
 * by a text search whose results replace the tree with a separate list. Root codes are requested
 * from the cache when the control is built. Each time a tree node is expanded, its children are
 * fetched from the cache. Only one of the two views is visible at a time, and switching clears any
 * selection, so SelectedBillingCode reads from the view in use. Selection changes in either view
 * raise PropertyChanged for IsBillingCodeSelected so that bindings can refresh.
 */
using DesktopInterface.BillingCodes;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DesktopInterface.Windows
{
    public partial class BillingCodesBrowseAll : UserControl, INotifyPropertyChanged
    {
        private readonly IBillingCodesCache billingCodesCache;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBillingCodeSelected => SelectedBillingCode != null;

        /// <summary>
        /// A tree selection wins over a search-list selection. When neither view has a selection,
        /// the `as` cast yields null.
        /// </summary>
        public Contracts.BillingCode SelectedBillingCode
        {
            get
            {
                if (BillingCodesTreeView.SelectedItem != null)
                {
                    return ((BillingCodeTreeViewItem)BillingCodesTreeView.SelectedItem).BillingCode;
                }

                return FoundBillingCodes.SelectedItem as Contracts.BillingCode;
            }
        }

        public ObservableCollection<BillingCodeTreeViewItem> BillingCodes { get; } = new ObservableCollection<BillingCodeTreeViewItem>();
        public ObservableCollection<Contracts.BillingCode> SearchedBillingCodes { get; } = new ObservableCollection<Contracts.BillingCode>();

        public BillingCodesBrowseAll(IBillingCodesCache billingCodesCache)
        {
            this.billingCodesCache = billingCodesCache;

            // This call is started before InitializeComponent and is not awaited. It fills
            // BillingCodes, which already exists from the field initializer, so the items are
            // added after the constructor has returned.
            ReloadRoots();

            InitializeComponent();
            DataContext = this;
        }

        private async void ReloadRoots()
        {
            // ConfigureAwait(true) resumes on the captured UI context, so the collection is
            // changed on the thread that owns the control.
            var roots = await billingCodesCache.GetRoots().ConfigureAwait(true);
            var treeViewItems = roots.Select(bc => new BillingCodeTreeViewItem(bc));
            foreach (var item in treeViewItems)
            {
                BillingCodes.Add(item);
            }
        }

        private async void Search(object sender, RoutedEventArgs e)
        {
            // An empty pattern runs no search and just switches back to the tree.
            if (string.IsNullOrEmpty(SearchPattern.Text))
            {
                ToggleTreeViewVisibility(true);
                return;
            }

            SearchedBillingCodes.Clear();
            // Both buttons stay disabled while the search is awaited, so no second search or clear
            // can start before the results are in.
            SearchButton.IsEnabled = false;
            ClearButton.IsEnabled = false;
            var codes = await billingCodesCache.SearchBillingCodes(SearchPattern.Text).ConfigureAwait(true);
            foreach (var code in codes)
            {
                SearchedBillingCodes.Add(code);
            }
            SearchButton.IsEnabled = true;
            ClearButton.IsEnabled = true;
            // Switching to the list also deselects, so a tree selection made before the search is
            // not returned as SelectedBillingCode.
            ToggleTreeViewVisibility(false);
        }

        private void ClearSearchPattern(object sender, RoutedEventArgs e)
        {
            SearchPattern.Text = "";
            BillingCodesTreeView.Visibility = Visibility.Visible;
            FoundBillingCodes.Visibility = Visibility.Collapsed;
        }

        private async void TreeViewItemExpanded(object sender, RoutedEventArgs e)
        {
            var treeViewItem = e.OriginalSource as TreeViewItem;
            var viewItem = treeViewItem?.DataContext as BillingCodeTreeViewItem;
            if (viewItem == null)
            {
                return;
            }

            // Children are fetched again on every expansion. The node's ItemsSource is replaced
            // with fresh wrappers rather than appended to.
            var children = await billingCodesCache.GetChildren(viewItem.BillingCode).ConfigureAwait(true);
            treeViewItem.ItemsSource = children.Select(bc => new BillingCodeTreeViewItem(bc)).ToList();
        }

        private void ToggleTreeViewVisibility(bool isVisible)
        {
            DeselectItem();
            if (isVisible)
            {
                BillingCodesTreeView.Visibility = Visibility.Visible;
                FoundBillingCodes.Visibility = Visibility.Collapsed;
            }
            else
            {
                BillingCodesTreeView.Visibility = Visibility.Collapsed;
                FoundBillingCodes.Visibility = Visibility.Visible;
            }
        }

        public void DeselectItem()
        {
            // A tree selection is cleared through the wrapper's IsSelected flag, because
            // TreeView.SelectedItem is read-only.
            var selectedBillingCodesTreeViewItem = BillingCodesTreeView.SelectedItem as BillingCodeTreeViewItem;
            if (selectedBillingCodesTreeViewItem != null)
            {
                selectedBillingCodesTreeViewItem.IsSelected = false;
            }

            if (FoundBillingCodes.SelectedItem != null)
            {
                FoundBillingCodes.SelectedItem = null;
            }
        }

        /// <summary>
        /// The two overloads serve list selection events (SelectionChangedEventArgs) and the
        /// TreeView's item change (RoutedPropertyChangedEventArgs&lt;object&gt;). Both only
        /// announce that IsBillingCodeSelected may have changed.
        /// </summary>
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsBillingCodeSelected));
        }

        private void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            OnPropertyChanged(nameof(IsBillingCodeSelected));
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
