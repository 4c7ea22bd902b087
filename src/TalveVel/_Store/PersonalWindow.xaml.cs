/*
 * Dialog that sends a reset or format request for a set of clients in one store. Both actions need
 * at least one online server, and format also needs at least one online client. A request that is
 * sent sets DialogResult to true, which closes the dialog. A failed check shows an error and
 * leaves the dialog open.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	public partial class PersonalWindow : Window
	{
		public ClientControl clientControl;
		public List<Client> clients;
		public Store store;

		public PersonalWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Focus starts on Cancel, so pressing Enter does not trigger reset or format.
			cancelButton.Focus();
		}

		private void resetNowButton_Click(object sender, RoutedEventArgs e)
		{
			if (!store.servers.Any(i => i.isOnline))
			{
				wMessageBox.show(clientControl, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Reset is addressed by client number, so offline clients are included too.
			App.wmscManager.sendPersonalResetRequest(store.groupId, clients.Select(i => i.number).ToList());
			DialogResult = true;
		}

		private void formatButton_Click(object sender, RoutedEventArgs e)
		{
			if (clients.All(i => !i.isOnline))
			{
				wMessageBox.show(this, "클라이언트가 현재 오프라인 상태입니다.", "개별 공간 포맷 실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (!store.servers.Any(i => i.isOnline))
			{
				wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Format is addressed by socket, so clients with a null socketId are left out.
			App.wmscManager.sendPersonalFormatRequest(store.groupId, clients.Select(i => i.socketId).Where(i => i != null).ToList());
			DialogResult = true;
		}
	}
}
