using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using ObvaZa;
using norveRio;

namespace TalveVel._Store
{
	/// <summary>
	/// One store: its clients, servers and disks, and settings, with the store as DataContext.
	/// </summary>
	public partial class StoreWindow : Window
	{
		public bool auto;
		public string _storeId;

		private Store store => Store.getById(_storeId);

		public StoreWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = store?.name + " - " + Title;
			DataContext = store;
			refreshStore();
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Store.Live.get(_storeId).removeWindow("StoreWindow");
		}

		private void refreshButton_Click(object sender, RoutedEventArgs e)
		{
			refreshStore();
		}

		/// <summary>
		/// Loads the store again, with its clients and settings, from the store list, copies it into
		/// the Store this window shows and fills the controls again.
		/// </summary>
		public async void refreshStore()
		{
			refreshButton.IsEnabled = false;
			wHttpClientContext context = await wHttpClient.request("http", App.domainSet, "/Manager/StoreGetList", null,
				new wHttpClientContext()
				{
					requestContent = "auth=" + App.auth,
					requestTimeout = 10000
				});
			refreshButton.IsEnabled = true;

			var store = this.store;
			if (store == null || context.responseStatusCode != HttpStatusCode.OK ||
				!wJson.deserializeJsonFromBytes(out List<Store> storeList, App.encDecHttp.decompressAndDecrypt(context.responseContentBytes, App.encDecPasswordHttp)))
			{
				wMessageBox.show(this, string.Format("매장 정보를 가져오는 데 실패하였습니다. ({0})", context.responseStatusCode), "매장 새로 고침 실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			var loaded = storeList.Find(i => i._id?.ToUpperInvariant() == _storeId);
			if (loaded == null)
				return;

			foreach (var property in typeof(Store).GetProperties().Where(i => i.CanWrite))
				property.SetValue(store, property.GetValue(loaded));
			store._id = _storeId;
			foreach (var server in store.servers ?? new List<Server>())
				server._id = server._id.ToUpperInvariant();
			Store.setMap(Store.getListAsObservable(null).ToList());
			TalveVel._Main.MainWindow.mainWindow.serverControl.updateServerList();

			Title = store.name + " - 매장";
			DataContext = null;
			DataContext = store;
		}

		/// <summary>
		/// Called from the worker thread when a server's status changed: refreshes its row and the
		/// clients connected to it.
		/// </summary>
		public void serverChangedAll(string _serverId)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var store = this.store;
				store?.servers?.Find(i => i._id == _serverId)?.changedAll();
				foreach (var client in store?.clients?.Where(i => i._connectedServerIdFromModule == _serverId || i._primaryServerIdStr == _serverId) ?? new Client[0])
					client.changedAll();
			}));
		}
	}
}
