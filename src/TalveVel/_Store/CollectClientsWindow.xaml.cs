/*
 * Shows clients found on the store's group network so the user can choose which ones to add.
 * Loading the window, pressing F5 or clicking refresh clears the list and sends a collect request
 * for store.groupId. addClients then merges each batch of results into the list, tags clients that
 * are already known, servers and gateways, and preselects the rest. OK copies the selection into
 * newClients, sorts it and closes the dialog with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// CollectClientsWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class CollectClientsWindow : Window
	{
		/// <summary>
		/// Filled only by okButton_Click, so it stays null if the dialog is cancelled.
		/// </summary>
		public List<Client> newClients;
		public Store store;

		public CollectClientsWindow()
		{
			InitializeComponent();
			new wListViewColumnResizer(clientListView);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) { refreshButton_Click(null, null); }

		/// <summary>
		/// Unregisters this window from the live store entry, under a key built from store.groupId.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e) { Store.Live.get(store._id).removeWindow($"CollectClientsWindow_{store.groupId}"); }

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F5) refreshButton_Click(null, null);
		}

		private void refreshButton_Click(object sender, RoutedEventArgs e)
		{
			// Clearing the list first means the next addClients call starts from an empty list
			// instead of merging into the old rows.
			clientListView.ItemsSource = null;

			App.wmscManager.sendCollectClientsRequest(store.groupId);
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			newClients = new List<Client>();

			foreach (Client client in clientListView.SelectedItems) newClients.Add(client);

			newClients.Sort();

			DialogResult = true;
		}

		public void addClients(List<Client> newClients)
		{
			// The merge is posted through the Dispatcher, so a caller on any thread can hand in
			// results and the work runs later on the UI thread.
			Dispatcher.BeginInvoke((Action)(() =>
			{
				var oldClients = clientListView.ItemsSource as List<Client> ?? new List<Client>();
				var checkedClients = new List<Client>();

				foreach (var newClient in newClients)
				{
					// A client is skipped if its MAC or IP (other than 0, unassigned) already
					// appears in the list, so repeated replies do not duplicate rows.
					if (oldClients.Find(i => i.mac == newClient.mac || newClient.addressIp != 0 && i.addressIp == newClient.addressIp) == null)
					{
						bool isRegistered = store.clients?.Find(i => i.mac == newClient.mac || newClient.addressIp != 0 && i.addressIp == newClient.addressIp) != null;
						Server regServer = store.servers.Find(i => wCommon.ipAddressToIpUInt(i.openedIpEndPoint?.Address) == newClient.addressIp);
						bool isRegisteredServer = newClient.addressIp != 0 && regServer != null;
						bool isGateway = newClient.addressIp != 0 && newClient.addressIp == newClient.gatewayIp;

						// At most one tag is added: registration wins over server, and server wins
						// over gateway.
						if (isRegistered) newClient.comment += "(이미 추가되어 있음)";
						else if (isRegisteredServer) newClient.comment += $"({regServer.name} {regServer.openedIpEndPoint.Address} 서버)";
						else if (isGateway) newClient.comment += "(게이트웨이)";

						oldClients.Add(newClient);

						if (!isRegistered && !isRegisteredServer && !isGateway) checkedClients.Add(newClient);
					}
				}

				// Setting the source to null before assigning it again makes the ListView re-read
				// the same List, which raises no change notifications of its own.
				clientListView.ItemsSource = null;
				clientListView.ItemsSource = oldClients;

				clientListView.Focus();

				foreach (var client in checkedClients) clientListView.SelectedItems.Add(client);
			}));
		}
	}
}
