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

			new wListViewColumnResizer(clientListView);
			updateColumns();
		}

		private Store store => DataContext as Store;

		private List<Client> selectedClients => clientListView.SelectedItems.Cast<Client>().ToList();

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var store = this.store;
			if (store == null) return;

			clientListView.ItemsSource = store.clients?.OrderBy(i => i.number).ToList();
			messageTextBlock.Visibility = store.clients?.Count > 0 ? Visibility.Hidden : Visibility.Visible;
		}

		/// <summary>
		/// Columns are addressed by position, in the order of the XAML and of Setting.
		/// </summary>
		private void updateColumns()
		{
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
			var count = clientListView.SelectedItems.Count;
			foreach (var item in (sender as ContextMenu).Items.OfType<MenuItem>())
			{
				switch ((string)item.Header)
				{
					case "추가":
					case "클라이언트 수집":
					case "사양":
					case "컬럼":
						item.IsEnabled = true;
						break;
					case "커널 디버그":
					case "디스크 볼륨":
					case "덤프 파일":
					case "프로세스 목록":
						item.IsEnabled = count == 1;
						break;
					default:
						item.IsEnabled = count > 0;
						break;
				}
			}
		}

		/// <summary>
		/// After a change: the servers reload their settings and the store is loaded again.
		/// </summary>
		private void refreshStore()
		{
			App.wmscManager.sendReloadSettingsRequest(store.groupId);
			(Window.GetWindow(this) as StoreWindow)?.refreshStore();
		}

		private void showDialog(Window window)
		{
			window.Owner = Window.GetWindow(this);
			if (window.ShowDialog() == true) refreshStore();
		}

		private void showKeyed(string key, Window window)
		{
			if (store.live.showWindow(key)) return;
			window.Owner = Window.GetWindow(this);
			store.live.setWindow(key, window);
		}

		private void clientListViewContextMenuAdd_Click(object sender, RoutedEventArgs e) =>
			showDialog(new ClientWindow() { store = store, type = ClientWindow.Type.Add });

		private void clientListViewContextMenuModify_Click(object sender, RoutedEventArgs e)
		{
			if (clientListView.SelectedItems.Count == 0) return;
			showDialog(new ClientWindow() { store = store, type = ClientWindow.Type.Modify, clients = selectedClients });
		}

		private void clientListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
			clientListViewContextMenuModify_Click(sender, e);

		private void clientListViewContextMenuKernelDebug_Click(object sender, RoutedEventArgs e) =>
			showDialog(new KernelDebugWindow() { client = selectedClients[0], store = store });

		private void clientListViewContextMenuWriteback_Click(object sender, RoutedEventArgs e) =>
			showDialog(new WritebackWindow() { clientControl = this, clients = selectedClients, store = store });

		private void clientListViewContextMenuPersonal_Click(object sender, RoutedEventArgs e) =>
			showDialog(new PersonalWindow() { clientControl = this, clients = selectedClients, store = store });

		private void clientListViewContextMenuPowerOff_Click(object sender, RoutedEventArgs e) =>
			showDialog(new ClientPowerOffWindow() { clients = selectedClients, store = store });

		private void clientListViewContextMenuReboot_Click(object sender, RoutedEventArgs e) =>
			showDialog(new ClientRebootWindow() { clients = selectedClients, store = store });

		/// <summary>
		/// The collected clients are registered as new clients of the store.
		/// </summary>
		private async void clientListViewContextMenuCollectClients_Click(object sender, RoutedEventArgs e)
		{
			var store = this.store;
			var window = new CollectClientsWindow() { store = store, Owner = Window.GetWindow(this) };
			store.live.setWindow($"CollectClientsWindow_{store.groupId}", window, true, true);
			if (window.DialogResult != true || !(window.newClients?.Count > 0)) return;

			var context = await ClientWindow.request(store._id, window.newClients, ClientWindow.Type.Add);
			if (context.responseStatusCode != HttpStatusCode.OK)
			{
				wMessageBox.show(this, string.Format("등록을 실패하였습니다. ({0})", context.responseStatusCode), "등록 실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			refreshStore();
		}

		private void clientListViewContextMenuCommand_Click(object sender, RoutedEventArgs e) =>
			new CommandWindow() { clients = selectedClients, store = store, Owner = Window.GetWindow(this) }.Show();

		private void clientListViewContextMenuClientSpec_Click(object sender, RoutedEventArgs e) =>
			showKeyed($"ClientSpecWindow_{store.groupId}", new ClientSpecWindow() { store = store });

		private void clientListViewContextMenuDiskVolumeList_Click(object sender, RoutedEventArgs e)
		{
			var client = selectedClients[0];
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
			if (new ColumnWindow() { Owner = Window.GetWindow(this) }.ShowDialog() == true) updateColumns();
		}
	}
}
