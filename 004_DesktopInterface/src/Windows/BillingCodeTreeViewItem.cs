using System.Windows.Controls;
using Contracts;

namespace DesktopInterface.Windows
{
    /// <summary>
    /// A tree item that is its own data context, so BillingCodesBrowseAll finds its code from the
    /// expanded item.
    /// </summary>
    public class BillingCodeTreeViewItem : TreeViewItem
    {
        public BillingCode BillingCode { get; }

        public BillingCodeTreeViewItem(BillingCode billingCode)
        {
            BillingCode = billingCode;
            DataContext = this;
            Header = billingCode.Code;
            // A placeholder child shows the expander; expanding replaces it with the real children.
            if (billingCode.HasChildren)
            {
                ItemsSource = new[] { "..." };
            }
        }
    }
}
