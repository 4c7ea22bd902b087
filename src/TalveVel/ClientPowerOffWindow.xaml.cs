/*
 * Confirmation dialog that asks the server side to power off the chosen clients. The caller sets
 * clients and store before showing it. The normal and force buttons both go through powerOff,
 * which refuses while none of the store's servers is online and otherwise closes the dialog with
 * DialogResult true.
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
    public partial class ClientPowerOffWindow : Window
    {
        public List<Client> clients = null;
        public Store store = null;
        public ClientPowerOffWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            powerOffButton.Focus();
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void powerOffButton_Click(object sender, RoutedEventArgs e)
        {
            powerOff(false);
        }
        private void forcePowerOffButton_Click(object sender, RoutedEventArgs e)
        {
            powerOff(true);
        }
        private void powerOff(bool force)
        {
            if (store.servers.Any(i => i.isOnline) == false)
            {
                wMessageBox.show(this, "현재 온라인 상태인 서버가 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Clients without a socketId are dropped from the request, and if none remain an empty
            // list is still sent.
            App.wmscManager.sendPowerOffRequest(store.groupId, clients.Select(i => i.socketId).Where(i => i != null).ToList(), force);

            DialogResult = true;
        }
    }
}
