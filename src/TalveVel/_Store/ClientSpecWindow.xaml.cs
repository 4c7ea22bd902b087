/*
 * Lists the clients of one store with their hardware details and can export them as a CSV file.
 * Window_Loaded binds store.clients and asks App.wmscManager for the specs of store.groupId. On
 * close, the window removes its entry, keyed by that group id, from the live store. The caller
 * must set store before the window loads.
 */
using System;
using System.Windows;
using norveRio;

namespace TalveVel._Store
{
    public partial class ClientSpecWindow : Window
    {
        public ObvaZa.Store store;

        public ClientSpecWindow()
        {
            InitializeComponent();

            // The resizer is created only for its effect on clientListView's columns; no reference
            // to it is kept.
            new wListViewColumnResizer(clientListView);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            clientListView.ItemsSource = store.clients;
            // The answer fills each client's hardware texts, which refreshes its row.
            App.wmscManager.sendClientSpecRequest(store.groupId);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Looks up the live store by store._id and removes this window's entry, whose key is
            // built from the group id.
            ObvaZa.Store.Live.get(store._id).removeWindow($"ClientSpecWindow_{store.groupId}");
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
            }
        }
        private void exportCsvButton_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*",
            };
            // ShowDialog returns a nullable bool, so both false and null end here without writing
            // a file.
            if (saveFileDialog.ShowDialog() != true) return;

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("\"번호\",\"IP\",\"MAC\",\"메인보드\",\"CPU\",\"메모리\",\"그래픽 카드\",\"그래픽 카드 장치 아이디\",\"네트워크\",\"네트워크 장치 아이디\",\"디스크\"");
                foreach (var client in store.clients)
                {
                    // Only the number is left unquoted. Null hardware fields become empty quoted
                    // strings; for example, a client with no GPU data gets "" in both GPU columns.
                    sb.AppendLine($"{client.number},\"{client.addressIpStr}\",\"{client.macStr}\",\"{client.baseboard ?? ""}\",\"{client.cpuStrOnly ?? ""}\",\"{client.memoryStrOnly ?? ""}\",\"{client.gpuStrOnly ?? ""}\",\"{client.gpuHardwareIds ?? ""}\",\"{client.nicStr ?? ""}\",\"{client.nicHardwareIds ?? ""}\",\"{client.physicalDrivesStr ?? ""}\"");
                }
                // A write error skips the confirmation and is shown instead.
                System.IO.File.WriteAllText(saveFileDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                wMessageBox.show(this, "저장되었습니다.", "확인", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                wMessageBox.show(this, $"저장을 실패하였습니다. ({exception.Message})", "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
