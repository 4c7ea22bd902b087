/*
 * Sends a free-text command to the given clients of a store. The counter shows the trimmed length
 * against MaxLength. Send ignores an empty command, asks for confirmation, requires at least one
 * online server in store.servers, and then passes the group id and the clients' socket ids to the
 * manager. The window stays open after sending.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// CommandWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class CommandWindow : Window
	{
		public System.Collections.Generic.List<Client> clients;
		public Store store;

		public CommandWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) { commandTextBox.Focus(); }

		private void commandTextBox_TextChanged(object sender, TextChangedEventArgs e) { commandTextBlock.Text = $"({commandTextBox.Text.Trim().Length} / {commandTextBox.MaxLength})"; }

		private void sendButton_Click(object sender, RoutedEventArgs e)
		{
			string command = commandTextBox.Text.Trim();

			if (command.Length == 0) return;
			else if (wMessageBox.show(this, "선택한 클라이언트들에게 커맨드 실행을 보내시겠습니까?", "커맨드 실행 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

			if (!store.servers.Any(i => i.isOnline))
			{
				wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			App.wmscManager.sendCommandRunRequest
				(
					store.groupId,
					(from i in clients select i.socketId).Where(i => i != null),
					command
				);

			wMessageBox.show(this, "커맨드 실행을 보냈습니다.", "커맨드 실행 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void closeButton_Click(object sender, RoutedEventArgs e) { Close(); }
	}
}
