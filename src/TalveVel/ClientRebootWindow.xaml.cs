/*
 * Confirmation dialog that asks the server side to reboot the chosen clients. The caller fills
 * clients and store first. The three buttons pass mode 0, 1 or 2 to reboot, which refuses while no
 * server of the store is online and otherwise sends one request for the store's group and closes
 * with DialogResult true.
 */
using ObvaZa;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using norveRio;

namespace TalveVel
{
    public partial class ClientRebootWindow : Window
    {
        public List<Client> clients = null;
        public Store store = null;
        public ClientRebootWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            rebootButton.Focus();
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void rebootButton_Click(object sender, RoutedEventArgs e)
        {
            reboot(0);
        }
        private void ssdRebootButton_Click(object sender, RoutedEventArgs e)
        {
            reboot(1);
        }
        private void forceRebootButton_Click(object sender, RoutedEventArgs e)
        {
            reboot(2);
        }
        private void reboot(int mode)
        {
            if (store.servers.Any(i => i.isOnline) == false)
            {
                wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Clients whose socketId is null are left out, so only connected clients are named in
            // the request.
            App.wmscManager.sendRebootRequest(store.groupId, clients.Select(i => i.socketId).Where(i => i != null).ToList(), mode);

            DialogResult = true;
        }
    }
}
