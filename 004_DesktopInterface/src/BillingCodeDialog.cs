/*
 * Shows a modal picker for billing codes as a lazily loaded tree. The tree starts with a single
 * placeholder item, and root codes are fetched from the billing code cache once the dialog is
 * first shown. A code that has children gets a placeholder child, and its real children are
 * fetched from the cache when it is expanded. Reload clears the cache and rebuilds the roots.
 * Accept asks the cache to confirm the selected code, then either closes the dialog with that
 * code's id or warns the user and reloads the tree.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Contracts;
using Localization;

namespace DesktopInterface
{
	using DesktopInterface.BillingCodes;

	class BillingCodeDialog : BaseDialog
	{
		/// <summary>
		/// Text of the placeholder item, wrapped in parentheses, used both for the initial root
		/// entry and for the child under each unexpanded node.
		/// </summary>
		private static readonly string loadingItemText = $"({Localization.Properties.Resources.BillingCodeDialog_TreeView_BillingCodeLoadingPlaceholder})";

		private readonly IBillingCodesCache billingCodesCache;
		private TreeView treeView;

		/// <summary>
		/// Tree item that carries the billing code it shows, which lets handlers tell real codes
		/// apart from plain placeholder items.
		/// </summary>
		internal class BillingCodeNode : TreeItem
		{
			public BillingCodeNode()
			{
			}

			public BillingCode BillingCode { get; set; }
			public bool IsLoaded { get; set; }
		}

		/// <summary>
		/// Set only when Accept succeeds, just before the dialog closes with DialogResult.Ok;
		/// otherwise it stays 0.
		/// </summary>
		public long SelectedBillingCodeId { get; private set; }

		public BillingCodeDialog(IBillingCodesCache billingCodesCache)
		{
			this.billingCodesCache = billingCodesCache;

			SetupDialog();
		}

		private void SetupDialog()
		{
			Icon = Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");
			Title = Localization.Properties.Resources.BillingCodeDialog_Title;
			ID = "SelectBillingCodeDialog";
			ClientSize = new Size(400, 350);

			SetupControls();
			SetDialogContent(GetContentLayout());
			// Loading waits until the first show, so the placeholder is visible while the cache
			// call runs.
			FirstShown += OnFirstShown;
		}

		private void SetupControls()
		{
			var treeItems = new TreeItemCollection();
			treeItems.Add(CreateLoadingItem());

			treeView = new TreeView
			{
				ID = "TreeView",
				DataStore = treeItems
			};
			treeView.Expanded += OnTreeViewExpanded;

			CreateExtraButton(Localization.Properties.Resources.BillingCodeDialog_ReloadButton_Content, "ReloadButton", OnReloadButtonClicked);
			CreateAcceptButton(Localization.Properties.Resources.BillingCodeDialog_AcceptButton_Content, OnAcceptButtonClicked);
			CreateCancelButton();
		}

		private static TreeItem CreateLoadingItem()
		{
			return new TreeItem
			{
				Text = loadingItemText
			};
		}

		private Layout GetContentLayout()
		{
			var tableLayout = new TableLayout();
			tableLayout.Rows.Add(new TableRow(new TableCell(treeView, true)) { ScaleHeight = true });
			return tableLayout;
		}

		private void OnFirstShown(object sender, EventArgs e)
		{
			RunInBackground(async () =>
			{
				await ReloadRoots().ConfigureAwait(false);
			});
		}

		private async Task ReloadRoots()
		{
			// ConfigureAwait(true) resumes on the captured context, so the tree view changes below
			// run on the context that started the reload.
			var roots = (await billingCodesCache.GetRoots().ConfigureAwait(true))
				.Select(ToTreeItem);
			// The existing collection is cleared and refilled in place, then RefreshData makes the
			// view show the new items; this also removes the initial placeholder.
			var dataStore = treeView.DataStore as TreeItemCollection;
			dataStore.Clear();
			dataStore.AddRange(roots);
			treeView.RefreshData();
			treeView.SelectedItem = dataStore.FirstOrDefault();
			treeView.Focus();
		}

		private static TreeItem ToTreeItem(BillingCode billingCode)
		{
			var node = new BillingCodeNode
			{
				Expanded = false,
				Text = billingCode.Code,
				Key = billingCode.Id.ToString(),
				BillingCode = billingCode,
				IsLoaded = false
			};

			// The placeholder child gives the node an expander without fetching its children yet;
			// OnTreeViewExpanded replaces it later.
			if (billingCode.HasChildren)
			{
				node.Children.Add(CreateLoadingItem());
			}

			return node;
		}

		private void OnReloadButtonClicked(object sender, EventArgs eventArgs)
		{
			RunActionInBackground(async () =>
			{
				// The cache is dropped before reloading so the roots are fetched again rather than
				// served from the cache.
				billingCodesCache.Drop();
				await ReloadRoots().ConfigureAwait(false);
			}, Localization.Properties.Resources.BillingCodeDialog_Message_ErrorDuringReload);
		}

		private void OnAcceptButtonClicked(object sender, EventArgs eventArgs)
		{
			RunActionInBackground(async () =>
			{
				// Nothing happens when no item is selected or the selection is a placeholder,
				// because neither is a BillingCodeNode.
				if (((treeView.SelectedItem as BillingCodeNode)) is BillingCodeNode selectedItem)
				{
					var stillExists = await billingCodesCache.SelectCode(selectedItem.BillingCode).ConfigureAwait(true);
					// A false result means the code is no longer valid, so the dialog stays open
					// and the tree is rebuilt from a cleared cache.
					if (!stillExists)
					{
						MessageBox.Show(this,
							Localization.Properties.Resources.BillingCodeDialog_Message_BillingCodesProbablyOutOfDate, MessageBoxType.Warning);
						billingCodesCache.Drop();
						await ReloadRoots().ConfigureAwait(false);
					}
					else
					{
						SelectedBillingCodeId = selectedItem.BillingCode.Id;
						Close(DialogResult.Ok);
					}
				}
			}, Localization.Properties.Resources.BillingCodeDialog_Message_ErrorDuringSelection);
		}

		private void OnTreeViewExpanded(object sender, TreeViewItemEventArgs args)
		{
			RunInBackground(async () =>
			{
				if (args.Item is BillingCodeNode treeItem)
				{
					// Each expansion fetches the children again and replaces whatever the node
					// held, including the placeholder.
					var children = await billingCodesCache.GetChildren(treeItem.BillingCode).ConfigureAwait(true);
					treeItem.Children.Clear();
					treeItem.Children.AddRange(children.Select(ToTreeItem));
					treeItem.IsLoaded = true;
					treeView.RefreshItem(treeItem);
				}
			});
		}
	}
}
