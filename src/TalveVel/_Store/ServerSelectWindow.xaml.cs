/*
 * Lets the user pick one of the store's servers; OK without a selection does nothing, and
 * otherwise it sets server and closes with true.
 */
using System.Windows;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// Picks one of the store's servers; OK sets server.
	/// </summary>
	public partial class ServerSelectWindow : Window
	{
		public Store store;
		public Server server;

		public ServerSelectWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			serverListView.ItemsSource = store?.servers;
			// A server passed in beforehand stays selected; otherwise the first online server, or
			// none, is selected.
			serverListView.SelectedItem = server ?? store?.servers?.Find(i => i.isOnline);
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			server = serverListView.SelectedItem as Server;
			if (server == null)
				return;

			DialogResult = true;
		}
	}
}
