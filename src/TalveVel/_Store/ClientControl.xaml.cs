/*
 * Shows the clients of the Store set as DataContext, ordered by number, and opens the windows that
 * act on the selected rows. Column widths follow App.setting, and the context menu enables items
 * from the selection size and whether the single selected client has a socketId. Dialogs that
 * report a change make the servers reload the store group's settings and ask the enclosing
 * StoreWindow to fetch the store again. Windows tied to one store group or one client socket go
 * through store.live under a string key; when showWindow reports true for that key, the newly
 * built window is not used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// The client list of the store given as DataContext, and the windows that act on the selected
	/// clients (the instances of store.clients, which several windows edit in place).
	/// </summary>
	public partial class ClientControl : UserControl
	{
		public ClientControl()
		{
			InitializeComponent();

			// The resizer is constructed for its effect on the list view; the instance is not
			// kept.
			new wListViewColumnResizer(clientListView);
			updateColumns();
		}

		/// <summary>
		/// Read on each use, so it follows a DataContext change and is null until a Store is set.
		/// </summary>
		private Store store => DataContext as Store;

		/// <summary>
		/// A new list on each read, in selection order; handlers that take element 0 rely on the
		/// menu enabling them only for one selection.
		/// </summary>
		private List<Client> selectedClients => clientListView.SelectedItems.Cast<Client>().ToList();

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var store = this.store;
			if (store == null) return;

			// A copy sorted by client number; when store.clients is null the list is given no
			// source.
			clientListView.ItemsSource = store.clients?.OrderBy(i => i.number).ToList();
			// The message shows when clients is null or empty, since null?.Count > 0 is false;
			// with 3 clients it is hidden.
			messageTextBlock.Visibility = store.clients?.Count > 0 ? Visibility.Hidden : Visibility.Visible;
		}

		/// <summary>
		/// Columns are addressed by position, in the order of the XAML and of Setting.
		/// </summary>
		private void updateColumns()
		{
			// A width of 0 hides a column; for example, store_column_number false makes the second
			// column 0 wide, and true makes it 45.
			int i = 0;
			var columns = (clientListView.View as GridView).Columns;
			columns[i++].Width = App.setting.store_column_isOnline ? 40 : 0;
			columns[i++].Width = App.setting.store_column_number ? 45 : 0;
			columns[i++].Width = App.setting.store_column_groupName ? 80 : 0;
			columns[i++].Width = App.setting.store_column_hostName ? 100 : 0;
			columns[i++].Width = App.setting.store_column_addressIp_mac ? 120 : 0;
			columns[i++].Width = App.setting.store_column_pxeSsd ? 80 : 0;
			columns[i++].Width = App.setting.store_column_diskRead_diskWrite ? 90 : 0;
			columns[i++].Width = App.setting.store_column_diskPerf ? 150 : 0;
			columns[i++].Width = App.setting.store_column_firstFileDiskName_writebackSize ? 140 : 0;
			columns[i++].Width = App.setting.store_column_primaryServerName_connectedServerName ? 100 : 0;
			columns[i++].Width = App.setting.store_column_elapsed_rdp_vnc ? 80 : 0;
			columns[i++].Width = App.setting.store_column_winVer_clientVer ? 120 : 0;
			columns[i++].Width = App.setting.store_column_baseboard_cpu_memory ? 200 : 0;
			columns[i++].Width = App.setting.store_column_gpu_nic ? 200 : 0;
			columns[i++].Width = App.setting.store_column_status ? 200 : 0;
			columns[i++].Width = App.setting.store_column_monitor_resolution2 ? 200 : 0;
		}

		private void clientListViewContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			// Items are read by position, as in the other context menus, so this order must match
			// the menu in the XAML; the bare increments skip the separators.
			int idx = 0;
			ContextMenu cm = (ContextMenu)sender;
			MenuItem clientListViewContextMenuAdd = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuModify = cm.Items[idx++] as MenuItem;
			idx++;
			MenuItem clientListViewContextMenuKernelDebug = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuWriteback = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuPersonal = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuPowerOff = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuReboot = cm.Items[idx++] as MenuItem;
			idx++;
			MenuItem clientListViewContextMenuCollectClients = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuCommand = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuClientSpec = cm.Items[idx++] as MenuItem;
			idx++;
			MenuItem clientListViewContextMenuDiskVolumeList = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuDumpFiles = cm.Items[idx++] as MenuItem;
			MenuItem clientListViewContextMenuProcessList = cm.Items[idx++] as MenuItem;
			idx++;
			MenuItem clientListViewContextMenuColumn = cm.Items[idx++] as MenuItem;

			// Read once, so every item below is judged on the same selection.
			var clients = selectedClients;
			clientListViewContextMenuAdd.IsEnabled = true;
			clientListViewContextMenuModify.IsEnabled = clients.Count > 0;
			// Kernel debug opens for selectedClients[0], so it needs exactly one selected client.
			clientListViewContextMenuKernelDebug.IsEnabled = clients.Count == 1;
			clientListViewContextMenuWriteback.IsEnabled = clients.Count > 0;
			clientListViewContextMenuPersonal.IsEnabled = clients.Count > 0;
			clientListViewContextMenuPowerOff.IsEnabled = clients.Count > 0;
			clientListViewContextMenuReboot.IsEnabled = clients.Count > 0;
			clientListViewContextMenuCollectClients.IsEnabled = true;
			clientListViewContextMenuCommand.IsEnabled = clients.Count > 0;
			clientListViewContextMenuClientSpec.IsEnabled = true;
			// These windows talk to the client's own socket, which a client without a MAC has not.
			var hasSocket = clients.Count == 1 && clients[0].socketId != null;
			clientListViewContextMenuDiskVolumeList.IsEnabled = hasSocket;
			clientListViewContextMenuDumpFiles.IsEnabled = hasSocket;
			clientListViewContextMenuProcessList.IsEnabled = hasSocket;
			clientListViewContextMenuColumn.IsEnabled = true;
		}

		/// <summary>
		/// After a change: the servers reload their settings and the store is loaded again.
		/// </summary>
		private void refreshStore()
		{
			// The reload request goes out first; if the control is not inside a StoreWindow, only
			// the request is sent and nothing is refetched.
			App.wmscManager.sendReloadSettingsRequest(store.groupId);
			(Window.GetWindow(this) as StoreWindow)?.refreshStore();
		}

		private void showDialog(Window window)
		{
			window.Owner = Window.GetWindow(this);
			// Only a true DialogResult refreshes; cancelling or closing the window leaves the
			// store as it was.
			if (window.ShowDialog() == true) refreshStore();
		}

		private void showKeyed(string key, Window window)
		{
			// A true result means the key is already taken, so the window passed in is dropped
			// without an owner or a show.
			if (store.live.showWindow(key)) return;
			window.Owner = Window.GetWindow(this);
			store.live.setWindow(key, window);
		}

		/// <summary>
		/// Adding needs no selection, matching the item that is always enabled.
		/// </summary>
		private void clientListViewContextMenuAdd_Click(object sender, RoutedEventArgs e) =>
			showDialog(new ClientWindow() { store = store, type = ClientWindow.Type.Add });

		private void clientListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
		{
			// Guards the double-click path, which can fire with nothing selected.
			if (clientListView.SelectedItems.Count == 0) return;
			showDialog(new ClientWindow() { store = store, type = ClientWindow.Type.Modify, clients = selectedClients });
		}

		private void clientListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
			clientListViewContextMenuModify_Click(sender, e);

		private void clientListViewContextMenuKernelDebug_Click(object sender, RoutedEventArgs e) =>
			showDialog(new KernelDebugWindow() { client = selectedClients[0], store = store });

		// These four reload and refresh the store themselves where they change a setting.
		private void clientListViewContextMenuWriteback_Click(object sender, RoutedEventArgs e) =>
			new WritebackWindow() { clientControl = this, clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.ShowDialog();

		private void clientListViewContextMenuPersonal_Click(object sender, RoutedEventArgs e) =>
			new PersonalWindow() { clientControl = this, clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.ShowDialog();

		/// <summary>
		/// Power off and reboot ignore the dialog result, and nothing here refreshes the store.
		/// </summary>
		private void clientListViewContextMenuPowerOff_Click(object sender, RoutedEventArgs e) =>
			new ClientPowerOffWindow() { clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.ShowDialog();

		private void clientListViewContextMenuReboot_Click(object sender, RoutedEventArgs e) =>
			new ClientRebootWindow() { clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.ShowDialog();

		/// <summary>
		/// The collected clients are registered as new clients of the store.
		/// </summary>
		private async void clientListViewContextMenuCollectClients_Click(object sender, RoutedEventArgs e)
		{
			var store = this.store;
			var window = new CollectClientsWindow() { store = store, Owner = Window.GetWindow(this) };
			// Keyed per store group, and DialogResult is read as soon as setWindow returns.
			store.live.setWindow($"CollectClientsWindow_{store.groupId}", window, true, true);
			// A cancelled window, or one with a null or empty newClients, ends here with no
			// request.
			if (window.DialogResult != true || !(window.newClients?.Count > 0)) return;

			// Uses the same ClientWindow request as the Add dialog, with the store's _id and
			// Type.Add.
			var context = await ClientWindow.request(store._id, window.newClients, ClientWindow.Type.Add);
			if (context.responseStatusCode != HttpStatusCode.OK)
			{
				wMessageBox.show(this, string.Format("등록을 실패하였습니다. ({0})", context.responseStatusCode), "등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			refreshStore();
		}

		/// <summary>
		/// Opened modeless and not keyed, so several command windows can be open at once, and none
		/// refreshes the store.
		/// </summary>
		private void clientListViewContextMenuCommand_Click(object sender, RoutedEventArgs e) =>
			new CommandWindow() { clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.Show();

		private void clientListViewContextMenuClientSpec_Click(object sender, RoutedEventArgs e) =>
			showKeyed($"ClientSpecWindow_{store.groupId}", new ClientSpecWindow() { store = store });

		private void clientListViewContextMenuDiskVolumeList_Click(object sender, RoutedEventArgs e)
		{
			var client = selectedClients[0];
			// Keyed by the client's socketId, so each client socket has at most one volume window;
			// dumps and processes follow the same rule.
			showKeyed($"DiskVolumeListWindow_{client.socketId}", new DiskVolumeListWindow() { client = client, socketId = client.socketId, store = store });
		}

		private void clientListViewContextMenuDumpFiles_Click(object sender, RoutedEventArgs e)
		{
			var client = selectedClients[0];
			showKeyed($"DumpWindow_{client.socketId}", new DumpWindow() { client = client, socketId = client.socketId, store = store });
		}

		private void clientListViewContextMenuProcessList_Click(object sender, RoutedEventArgs e)
		{
			var client = selectedClients[0];
			showKeyed($"ProcessListWindow_{client.socketId}", new ProcessListWindow() { client = client, socketId = client.socketId, store = store });
		}

		private void clientListViewContextMenuColumn_Click(object sender, RoutedEventArgs e)
		{
			// On OK, updateColumns reads App.setting again and resets every width.
			if (new ColumnWindow() { Owner = Window.GetWindow(this) }.ShowDialog() == true) updateColumns();
		}
	}
}
