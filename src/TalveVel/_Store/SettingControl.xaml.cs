/*
 * A WPF control that edits the settings of the Store held in its DataContext and saves them in
 * four independent groups: owner, name, type and licence; writeback paths and limits; network and
 * boot options; and a memo. UserControl_DataContextChanged fills every field from the store. Each
 * save handler validates only its own group's fields, stops at the first bad one, and posts a JSON
 * body to its own /Manager endpoint with the auth and socket-id headers. On HTTP 200 it asks
 * App.wmscManager to reload the store's group and refreshes the hosting StoreWindow. Clicking a
 * field label shows a help message, and a flag keeps the licence-type warning from appearing when
 * the value is set from code.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;
using TalveVel._Main;
using ObvaZa;

namespace TalveVel._Store
{
    public partial class SettingControl : UserControl
    {
        /// <summary>
        /// Set to true only while UserControl_DataContextChanged assigns
        /// clientLicenseTypeComboBox.SelectedIndex. clientLicenseTypeComboBox_SelectionChanged then
        /// returns at once, so loading a store does not pop up a licence warning dialog.
        /// </summary>
        private bool isClientLicenseTypeComboBoxSelectionChanging = false;

        public SettingControl()
        {
            InitializeComponent();

            // Builds the owner list once, from non-deleted managers sorted by name. Each item's
            // Tag holds the Manager object. UserControl_DataContextChanged matches it by _id and
            // modifyButton1_Click reads it back, so a store whose owner is deleted shows no owner
            // selected.
            foreach (Manager i in Manager.getListAsIEnumerable().Where(i => !i.isDeleted).OrderBy(i => i.name))
            {
                managerComboBox.Items.Add(new ComboBoxItem()
                {
                    Content = i.nameIdStr,
                    Tag = i
                });
            }

            // Any manager type other than Normal gets a view with all four save buttons disabled.
            // The fields can still be edited, but nothing can be submitted from this control.
            if (App.managerType != ManagerType.Normal)
            {
                modifyButton1.IsEnabled = false;
                modifyButton2.IsEnabled = false;
                modifyButton3.IsEnabled = false;
                memoButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Copies every Store property into its control whenever the DataContext changes. Numbers
        /// are shown in the units and formats that the save handlers parse back. If the DataContext
        /// is not a Store, it returns and the controls keep the previous store's values.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            // The selection is cleared first, so a store whose _managerId matches no listed
            // (non-deleted) manager shows an empty owner instead of the previous store's owner.
            managerComboBox.SelectedItem = null;
            foreach (ComboBoxItem i in managerComboBox.Items)
            {
                if (((Manager)i.Tag)._id == store?._managerId)
                {
                    managerComboBox.SelectedItem = i;
                    break;
                }
            }

            nameTextBox.Text = store?.name;

            // The enum value is used directly as the item index, so the combo box items must stay
            // in the same order as Store.Type. The same holds for ClientLicenseType on the next
            // lines.
            storeTypeComboBox.SelectedIndex = (int?)store?.type ?? -1;

            // The flag is set around the assignment so the SelectionChanged handler skips its
            // warning dialog and visibility toggling. Visibility is then set by the branch below
            // instead.
            isClientLicenseTypeComboBoxSelectionChanging = true;
            clientLicenseTypeComboBox.SelectedIndex = (int?)store?.clientLicenseType ?? -1;
            isClientLicenseTypeComboBoxSelectionChanging = false;
            // The count row starts hidden in XAML and shows here only for a long licence.
            if (store?.clientLicenseType == ClientLicenseType.Long)
            {
                clientLicenseCountTextBlock.Visibility = Visibility.Visible;
                clientLicenseCountTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                clientLicenseCountTextBlock.Visibility = Visibility.Hidden;
                clientLicenseCountTextBox.Visibility = Visibility.Hidden;
            }
            // A count of zero or less shows an empty box instead of "0".
            clientLicenseCountTextBox.Text = (store?.clientLicenseCount > 0) ? store?.clientLicenseCount.ToString() : null;

            writebackPathTextBox.Text = store?.writebackPath;
            // The size is stored in bytes and shown in gigabytes. For example, 21474836480 / 1024
            // / 1024 / 1024 gives "20". modifyButton2_Click multiplies the value back.
            writebackResetSizeTextBox.Text = (store != null) ? (store.writebackResetSize / 1024.0 / 1024.0 / 1024.0).ToString() : null;
            writebackResetTimerTextBox.Text = (store != null) ? store.writebackResetTimer.ToString() : null;
            personalPathTextBox.Text = store?.personalPath;
            // Index 0 means disabled and index 1 means enabled, so the stored "disabled" flag is
            // inverted here. modifyButton3_Click reads index 0 back as disabled. pxeInputComboBox
            // uses the same mapping, and for videoRegComboBox index 1 means true.
            dhcpComboBox.SelectedIndex = ((store?.isDhcpDisabled ?? false) == false) ? 1 : 0;
            dhcpDiscoverResponseCountTextBox.Text = (store?.dhcpDiscoverResponseCount > 0) ? store.dhcpDiscoverResponseCount.ToString() : null;
            pxeInputComboBox.SelectedIndex = ((store?.isPxeInputDisabled ?? false) == false) ? 1 : 0;
            videoRegComboBox.SelectedIndex = ((store?.useVideoReg ?? false) != false) ? 1 : 0;
            // permanentWritebackPath and linkSpeedAutoReboot are stored as the raw item index of
            // their combo boxes. modifyButton3_Click sends the selected index back unchanged.
            permanentWritebackPathComboBox.SelectedIndex = store?.permanentWritebackPath ?? 0;
            maxSsdVhdTransferTextBox.Text = (store != null) ? store.maxSsdVhdTransfer.ToString() : null;
            // An MTU of 0 is shown as an empty box. modifyButton3_Click turns empty text back into
            // 0.
            mtuTextBox.Text = (store?.mtu > 0) ? store.mtu.ToString() : null;
            linkSpeedAutoRebootComboBox.SelectedIndex = store?.linkSpeedAutoReboot ?? 0;
            // autoRestartTime holds minutes since midnight and is shown as HH:MM. For example, 330
            // gives 330 / 60 = 5 and 330 % 60 = 30, so "05:30". Null leaves the box empty.
            serverAutoRestartTimeTextBox.Text = (store?.autoRestartTime != null) ? string.Format("{0:D2}:{1:D2}", store.autoRestartTime / 60, store.autoRestartTime % 60) : null;

            memoTextBox.Text = store?.memo;
            // Called directly so the header counter is updated even when the new memo text equals
            // the old one, in which case TextChanged would not fire. The handler ignores its
            // arguments.
            memoTextBox_TextChanged(null, null);
        }

        /// <summary>
        /// Each label handler shows a Korean help text, captioned with the clicked TextBlock's own
        /// text. If the sender is not a TextBlock, the caption is null.
        /// </summary>
        private void storeTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "피씨방 매장을 구분하기 위함입니다. 피씨방이 아닌 모든 종류의 매장은 기타로 분류됩니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void clientLicenseTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "월 라이센스 - 클라이언트 수에 상관없이 월 단위로 과금되는 라이센스입니다.\r\n\r\n" +
                "장기 라이센스 - 정해진 클라이언트 수로 최초 과금된 후 2년 단위로 업데이트 비용이 과금되는 라이센스입니다.\r\n\r\n" +
                "임시 라이센스 - 업체에서 테스트를 위해 사용하는 임시 라이센스입니다.\r\n\r\n" +
                "정지 - 매장의 서버들을 정지시킵니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void clientLicenseCountTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "사용할 수 있는 클라이언트 라이센스 수입니다.\r\n\r\n" +
                "클라이언트 라이센스 수보다 더 많은 클라이언트들을 등록할 경우 부족한 수만큼은 클라이언트가 동작하지 않습니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reacts to a user change of licence type. It shows a warning describing the chosen type
        /// and shows the licence count row only for Long; Month, Temp and Suspend hide it. An index
        /// outside the four types, such as -1, changes nothing.
        /// </summary>
        private void clientLicenseTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isClientLicenseTypeComboBoxSelectionChanging == true)
            {
                return;
            }

            // WPF can raise SelectionChanged while InitializeComponent is still building the
            // control, before the count box field is assigned, so the handler returns in that
            // case.
            if ((clientLicenseTypeComboBox == null) || (clientLicenseCountTextBox == null))
            {
                return;
            }

            switch (clientLicenseTypeComboBox.SelectedIndex)
            {
                case (int)ClientLicenseType.Month:
                    {
                        wMessageBox.show(this, "월 라이센스는 \"PC방 또는 숙박 업소\" 등에 사용되며, 클라이언트 수에 상관없이 월 단위로 과금되는 라이센스입니다.",
                            "라이센스 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
                        clientLicenseCountTextBlock.Visibility = Visibility.Hidden;
                        clientLicenseCountTextBox.Visibility = Visibility.Hidden;
                        break;
                    }
                case (int)ClientLicenseType.Long:
                    {
                        wMessageBox.show(this, "장기 라이센스는 \"관공서 또는 학교\" 등에 사용되며, 정해진 클라이언트 수로 최초 과금된 후, " +
                            "2년 단위로 업데이트 비용이 과금되는 라이센스입니다.",
                            "라이센스 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
                        clientLicenseCountTextBlock.Visibility = Visibility.Visible;
                        clientLicenseCountTextBox.Visibility = Visibility.Visible;
                        break;
                    }
                case (int)ClientLicenseType.Temp:
                    {
                        wMessageBox.show(this, "임시 라이센스는 \"업체 사무실\" 등에 사용되며, 처음에 프로그램을 시험 사용해 보거나, 매장 설치를 나가기 전에 미리 셋팅을 하기 위한 용도의 임시 라이센스입니다.",
                            "라이센스 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
                        clientLicenseCountTextBlock.Visibility = Visibility.Hidden;
                        clientLicenseCountTextBox.Visibility = Visibility.Hidden;
                        break;
                    }
                case (int)ClientLicenseType.Suspend:
                    {
                        wMessageBox.show(this, "정지는 매장의 서버들을 정지시킵니다.",
                            "라이센스 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
                        clientLicenseCountTextBlock.Visibility = Visibility.Hidden;
                        clientLicenseCountTextBox.Visibility = Visibility.Hidden;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void writebackPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "라이트백 파일들이 저장될 경로입니다.\r\n\r\n" +
                "SSD 디스크 경로를 입력해주는 것이 좋습니다.\r\n\r\n" +
                "경로를 지정하지 않을 경우 서버 프로그램이 실행중인 폴더 아래에 생성됩니다.\r\n\r\n" +
                "Ex) X:\\_writeback\\",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void writebackResetSizeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "라이트백 경로로 지정된 디스크의 남은 공간이 이 크기보다 작을 경우 용량이 큰 라이트백 파일들을 삭제합니다.\r\n\r\n" +
                "예를 들어 20GB를 설정하였을 경우, 라이트백 디스크의 남은 공간이 20GB보다 작아지게 되면, 디스크의 남은 공간이 20GB 이상이 " +
                "될 때까지 용량이 큰 라이트백 파일들을 삭제하게 됩니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void writebackResetTimerTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트가 오프라인이 된 후 일정 시간이 지나면 자동으로 라이트백 파일들을 삭제합니다. (0은 자동으로 삭제하지 않습니다.)",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void personalPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트에게 개별 디스크 공간을 사용할 수 있도록 설정하였을 때 생성될 디스크 이미지의 경로입니다.\r\n\r\n" +
                "경로를 지정하지 않을 경우 서버 프로그램이 실행중인 폴더 아래에 생성됩니다.\r\n\r\n" +
                "Ex) X:\\_personal\\",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void dhcpTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "DHCP 기능을 켜거나 끕니다.\r\n\r\n" +
                "DHCP는 클라이언트 자리에 아이피 주소를 할당해주는 프로토콜입니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void dhcpDiscoverResponseCountTextBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "PXE로부터 DHCP 요청받았을 때 응답 패킷을 보낼 횟수입니다.\r\n\r\n" +
                "횟수가 일정 수를 넘어가면 아래와 같은 PXE DHCP 메시지가 빠르게 넘어가게 됩니다."+
                " (0은 기본값으로 설정됩니다.)\r\n\r\n" +
                "PXE가 멈추는 버그가 있는 일부 메인보드에서 응답 횟수를 1로 설정합니다.\r\n\r\n\r\n\r\n" +
                "Intel UNDI, PXE-2.1 (build 083)\r\n" +
                "Copyright (C) 1997-2000  Intel Corporation\r\n\r\n" +
                "This product is covered by one or more of the following parents:\r\n" +
                "US6,570,884, US6,115,776 and US6,327,625\r\n\r\n" +
                "Realtek PCIe GBE Family Controller Series v2.66 (05/26/17)\r\n\r\n" +
                "CLIENT MAC ADDR: XX XX XX XX XX XX  GUID: XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX\r\n" +
                "DHCP.../",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void pxeInputTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트의 MAC 주소가 등록되어 있지 않을 경우에 클라이언트의 번호를 입력하는 PXE 기능을 켜거나 끕니다.\r\n\r\n" +
                "클라이언트들을 처음 등록하거나 클라이언트의 MAC 주소가 변경되어 다시 등록하고자 할 때 유용합니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void videoRegTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "새로운 그래픽 카드가 인식되었을 때 그래픽 카드 드라이버가 재설치되는 것을"+
                "(부팅 후 모니터 해상도가 크게 나오는 현상을) 막아줍니다.\r\n\r\n" +
                "해당 현상이 나오는 클라이언트를 켰다가 끈 후에 라이트백을 적용하면 됩니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void permanentWritebackPathTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "영구 디스크의 라이트백 경로를 지정합니다. 라이트백을 이미지에 저장시킬 때 라이트백 디스크의"+
                " 활성화가 높아지는 것을 방지하기 위해서 사용됩니다.\r\n\r\n" +
                "이미지와 같은 경로에 생성 - 라이트백 파일을 이미지 파일과 같은 경로에 생성합니다.\r\n\r\n" +
                "라이트백 경로에 생성 - 라이트백 파일을 평범하게 라이트백 경로에 생성합니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void maxSsdVhdTransferTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버가 자동으로 클라이언트의 SSD에 VHD 파일을 전송할 때 동시에 부팅시킬 클라이언트의 수입니다. 0은 무제한입니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void mtuTextBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버와 클라이언트가 통신할 때 패킷의 최대 크기를 설정합니다.\r\n\r\n" +
                "(0은 기본값을 사용하도록 하고, 576 이상 1500 이하로 설정할 수 있습니다.)",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void linkSpeedAutoRebootTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "클라이언트의 네트워크 속도가 설정한 기준보다" +
                " 낮을 때 클라이언트를 강제로 재부팅시킵니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void serverAutoRestartTimeTextBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버를 특정 시각에 재실행시킵니다. 칸을 비워둘 경우 재실행시키지 않습니다.",
                (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Saves the owner, name, store type and client licence. The fields are checked in that
        /// order. The first failure shows a message, focuses that control (opening a combo box's
        /// drop-down) and returns without sending anything.
        /// </summary>
        private async void modifyButton1_Click(object sender, RoutedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            Manager manager = (managerComboBox.SelectedItem as ComboBoxItem)?.Tag as Manager;
            if (manager == null)
            {
                wMessageBox.show(this, "매장 소유자를 선택하세요.",
                    "매장 소유자 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                managerComboBox.Focus();
                managerComboBox.IsDropDownOpen = true;
                return;
            }

            string name = nameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name) == true)
            {
                wMessageBox.show(this, "매장 이름을 입력하세요.",
                    "매장 이름 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }

            Store.Type storeType = (Store.Type)storeTypeComboBox.SelectedIndex;
            // Only indices 0 and 1 are valid store types. -1, meaning nothing is selected, is
            // rejected here.
            if (((int)storeType < 0) || ((int)storeType >= 2))
            {
                wMessageBox.show(this, "매장 종류를 입력하세요.",
                    "매장 종류 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                storeTypeComboBox.Focus();
                storeTypeComboBox.IsDropDownOpen = true;
                return;
            }

            ClientLicenseType clientLicenseType = (ClientLicenseType)clientLicenseTypeComboBox.SelectedIndex;
            // Licence indices 0 to 3 correspond to the four types handled in the SelectionChanged
            // switch. Anything else, including no selection, is rejected.
            if (((int)clientLicenseType < 0) || ((int)clientLicenseType >= 4))
            {
                wMessageBox.show(this, "사용할 클라이언트 라이센스 종류를 선택하세요.",
                    "클라이언트 라이센스 종류 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                clientLicenseTypeComboBox.Focus();
                clientLicenseTypeComboBox.IsDropDownOpen = true;
                return;
            }

            string clientLicenseCountStr = clientLicenseCountTextBox.Text?.Trim();
            // A count is required only for a Long licence. For other types an empty box falls
            // through and becomes 0 below.
            if ((clientLicenseType == ClientLicenseType.Long) && (string.IsNullOrEmpty(clientLicenseCountStr) == true))
            {
                wMessageBox.show(this, "사용할 클라이언트 라이센스 수를 입력하세요.",
                    "클라이언트 라이센스 수 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                clientLicenseCountTextBox.Focus();
                clientLicenseCountTextBox.SelectAll();
                return;
            }
            int clientLicenseCount;
            // Empty or non-numeric text is treated as 0 rather than rejected.
            if (int.TryParse(clientLicenseCountStr, out clientLicenseCount) == false)
            {
                clientLicenseCount = 0;
            }
            // The accepted range is 0 to 999. For example, 1000 is rejected and 999 is kept.
            if ((clientLicenseCount < 0) || (clientLicenseCount >= 1000))
            {
                wMessageBox.show(this, "사용 가능한 클라이언트 수는 0 이상 1000 미만이어야 합니다.",
                    "사용 가능한 클라이언트 수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                clientLicenseCountTextBox.Focus();
                clientLicenseCountTextBox.SelectAll();
                return;
            }
            // Writes the parsed value back so the box shows what is sent. For example, " 050"
            // becomes "50".
            clientLicenseCountTextBox.Text = clientLicenseCount.ToString();

            // The licence type is sent as its integer value. The owner is sent as the selected
            // manager's _id, not its display text.
            string param = wJson.serializeJsonToString(new
            {
                clientLicenseCount = clientLicenseCount,
                clientLicenseType = (int)clientLicenseType,
                _id = store._id,
                _managerId = manager._id,
                name = name,
                type = storeType
            });
            // The group and its button are disabled while the request is in flight, so the fields
            // cannot change and the save cannot be sent twice. Both are re-enabled after the await
            // whatever the outcome.
            groupBox1.IsEnabled = false;
            modifyButton1.IsEnabled = false;
            // The request times out after 10000 ms.
            wHttpClientContext context = new wHttpClientContext()
            {
                requestContent = param,
                requestContentType = "application/json",
                requestTimeout = 10000
            };
            // The socket id is taken through a null-conditional call, so the header value is null
            // when App.wmscManager is null.
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            // The outcome is read from context.responseStatusCode after the await, not from a
            // return value.
            await wHttpClient.request("http", App.domainSet, "/Manager/StoreModify1", null, context);
            groupBox1.IsEnabled = true;
            modifyButton1.IsEnabled = true;
            // Any status other than 200 shows an error with that status and leaves the typed
            // values in place for another attempt.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, string.Format("수정을 실패하였습니다. ({0})", context.responseStatusCode), "수정 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // On success the store's group is told to reload settings and the host window re-reads
            // the store. The cast requires this control to be hosted in a StoreWindow.
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
            // Only this save also refreshes the main window's manager and store lists, which
            // changes to the owner, name or type can affect.
            TalveVel._Main.MainWindow.mainWindow.managerControl.refreshButton_Click(null, null);
            TalveVel._Main.MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
        }

        /// <summary>
        /// Saves the writeback path, writeback reset size, reset timer and personal disk path, with
        /// the same validate, send and refresh sequence as modifyButton1_Click.
        /// </summary>
        private async void modifyButton2_Click(object sender, RoutedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            string writebackPath = writebackPathTextBox.Text?.Trim();
            // A non-empty path gets a trailing backslash. For example, "X:\wb" becomes "X:\wb\".
            // An empty path is sent as empty.
            if ((writebackPath?.Length > 0) && (writebackPath.EndsWith("\\") == false))
            {
                writebackPath += "\\";
            }

            double writebackResetSize;
            // The size is entered in gigabytes and may have a fraction. Empty or unparsable text
            // becomes 20, and only negative values are rejected.
            if (double.TryParse(writebackResetSizeTextBox.Text?.Trim(), out writebackResetSize) == false)
            {
                writebackResetSize = 20;
            }
            if (writebackResetSize < 0)
            {
                wMessageBox.show(this, "라이트백 초기화 크기는 0 이상이어야 합니다.",
                    "라이트백 초기화 크기 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                writebackResetSizeTextBox.Focus();
                writebackResetSizeTextBox.SelectAll();
                return;
            }
            writebackResetSizeTextBox.Text = writebackResetSize.ToString();

            int writebackResetTimer;
            if (int.TryParse(writebackResetTimerTextBox.Text?.Trim(), out writebackResetTimer) == false)
            {
                // Empty or unparsable text becomes 600. Zero is accepted, and the help text says 0
                // disables automatic deletion.
                writebackResetTimer = 600;
            }
            if (writebackResetTimer < 0)
            {
                wMessageBox.show(this, "라이트백 초기화 타이머는 0 이상이어야 합니다.",
                    "라이트백 초기화 타이머 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                writebackResetTimerTextBox.Focus();
                writebackResetTimerTextBox.SelectAll();
                return;
            }
            writebackResetTimerTextBox.Text = writebackResetTimer.ToString();

            // Normalised the same way as the writeback path above.
            string personalPath = personalPathTextBox.Text?.Trim();
            if ((personalPath?.Length > 0) && (personalPath.EndsWith("\\") == false))
            {
                personalPath += "\\";
            }

            // The gigabyte value is converted back to bytes. For example, 1.5 gives 1.5 × 1024³ =
            // 1610612736. The ulong cast drops any fractional byte.
            string param = wJson.serializeJsonToString(new
            {
                _id = store._id,
                personalPath = personalPath,
                writebackPath = writebackPath,
                writebackResetSize = (ulong)(writebackResetSize * 1024.0 * 1024.0 * 1024.0),
                writebackResetTimer = writebackResetTimer
            });
            groupBox2.IsEnabled = false;
            modifyButton2.IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestContent = param,
                requestContentType = "application/json",
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            await wHttpClient.request("http", App.domainSet, "/Manager/StoreModify2", null, context);
            groupBox2.IsEnabled = true;
            modifyButton2.IsEnabled = true;
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, string.Format("수정을 실패하였습니다. ({0})", context.responseStatusCode), "수정 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
        }

        /// <summary>
        /// Saves the DHCP, PXE, video, permanent writeback, SSD transfer, MTU, link-speed reboot
        /// and auto-restart settings. Each numeric box is parsed with 0 as the default for empty
        /// text.
        /// </summary>
        private async void modifyButton3_Click(object sender, RoutedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            // Index 0 means disabled, matching how UserControl_DataContextChanged fills this combo
            // box.
            bool isDhcpDisabled = dhcpComboBox.SelectedIndex == 0;

            int dhcpDiscoverResponseCount;
            if (int.TryParse(dhcpDiscoverResponseCountTextBox.Text?.Trim(), out dhcpDiscoverResponseCount) == false)
            {
                dhcpDiscoverResponseCount = 0;
            }
            // The accepted range is 0 to 50, where 0 is empty or default. For example, 51 is
            // rejected.
            if ((dhcpDiscoverResponseCount < 0) || (dhcpDiscoverResponseCount > 50))
            {
                wMessageBox.show(this, "DHCP Discover 응답 횟수는 0 이상 50 이하이어야 합니다.",
                    "DHCP Discover 응답 횟수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                dhcpDiscoverResponseCountTextBox.Focus();
                dhcpDiscoverResponseCountTextBox.SelectAll();
                return;
            }
            dhcpDiscoverResponseCountTextBox.Text = dhcpDiscoverResponseCount.ToString();

            bool isPxeInputDisabled = pxeInputComboBox.SelectedIndex == 0;
            bool useVideoReg = videoRegComboBox.SelectedIndex != 0;
            // The raw item index is sent, so the item order in XAML fixes the meaning of each
            // value.
            int permanentWritebackPath = permanentWritebackPathComboBox.SelectedIndex;

            int maxSsdVhdTransfer;
            if (int.TryParse(maxSsdVhdTransferTextBox.Text?.Trim(), out maxSsdVhdTransfer) == false)
            {
                maxSsdVhdTransfer = 0;
            }
            // Only negative values are rejected. Zero is allowed, and the help text calls it
            // unlimited.
            if (maxSsdVhdTransfer < 0)
            {
                wMessageBox.show(this, "SSD에 VHD 전송시 동시 부팅 수는 0 이상이어야 합니다.",
                    "SSD에 VHD 전송시 동시 부팅 수 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                maxSsdVhdTransferTextBox.Focus();
                maxSsdVhdTransferTextBox.SelectAll();
                return;
            }
            maxSsdVhdTransferTextBox.Text = maxSsdVhdTransfer.ToString();

            int mtu;
            if (int.TryParse(mtuTextBox.Text?.Trim(), out mtu) == false)
            {
                mtu = 0;
            }
            // 0 means use the default and skips the range check. Any other value must be between
            // 576 and 1500. For example, 1400 is accepted and 500 is rejected.
            if (mtu != 0)
            {
                if ((mtu < 576) || (mtu > 1500))
                {
                    wMessageBox.show(this, "MTU는 576 이상 1500 이하이어야 합니다.",
                        "MTU 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    mtuTextBox.Focus();
                    mtuTextBox.SelectAll();
                    return;
                }
            }
            mtuTextBox.Text = mtu.ToString();

            int autoRestartTimeHour = 0;
            int autoRestartTime = 0;
            string autoRestartTimeStr = serverAutoRestartTimeTextBox.Text?.Trim();
            // A non-empty time must be exactly five characters with ':' at index 2. It needs hours
            // 0–23 and minutes 0–59. For example, "07:30" passes while "7:30" (length 4) and
            // "24:00" fail.
            if (autoRestartTimeStr.Length > 0)
            {
                if ((autoRestartTimeStr.Length != 5) || (autoRestartTimeStr[2] != ':') ||
                    (int.TryParse(autoRestartTimeStr.Substring(0, 2), out autoRestartTimeHour) == false) || ((autoRestartTimeHour < 0) || (autoRestartTimeHour > 23)) ||
                    (int.TryParse(autoRestartTimeStr.Substring(3, 2), out autoRestartTime) == false) || ((autoRestartTime < 0) || (autoRestartTime > 59)))
                {
                    wMessageBox.show(this, "서버 자동 재실행 시각은 00:00 형태여야 합니다.",
                        "서버 자동 재실행 시각 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                    serverAutoRestartTimeTextBox.Focus();
                    serverAutoRestartTimeTextBox.SelectAll();
                    return;
                }
            }

            // Blank text sends null, meaning no restart. Otherwise the time becomes minutes since
            // midnight. For example, "23:59" gives 23 × 60 + 59 = 1439. Here autoRestartTime holds
            // only the minutes part until it is combined.
            int? autoRestartTimeInt = (autoRestartTimeStr.Length > 0) ? autoRestartTimeHour * 60 + autoRestartTime : null;
            int linkSpeedAutoReboot = linkSpeedAutoRebootComboBox.SelectedIndex;

            string param = wJson.serializeJsonToString(new
            {
                autoRestartTime = autoRestartTimeInt,
                dhcpDiscoverResponseCount = dhcpDiscoverResponseCount,
                _id = store._id,
                isDhcpDisabled = isDhcpDisabled,
                isPxeInputDisabled = isPxeInputDisabled,
                linkSpeedAutoReboot = linkSpeedAutoReboot,
                maxSsdVhdTransfer = maxSsdVhdTransfer,
                mtu = mtu,
                permanentWritebackPath = permanentWritebackPath,
                useVideoReg = useVideoReg
            });
            groupBox3.IsEnabled = false;
            modifyButton3.IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestContent = param,
                requestContentType = "application/json",
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            await wHttpClient.request("http", App.domainSet, "/Manager/StoreModify3", null, context);
            groupBox3.IsEnabled = true;
            modifyButton3.IsEnabled = true;
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, string.Format("수정을 실패하였습니다. ({0})", context.responseStatusCode), "수정 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
        }

        /// <summary>
        /// The counter counts trimmed text against MaxLength. For example, "  abc " shows 3 /
        /// MaxLength, matching the trimmed memo that memoButton_Click sends.
        /// </summary>
        private void memoTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            memoGroupBox.Header = string.Format("매장 메모 ({0} / {1})", memoTextBox.Text.Trim().Length, memoTextBox.MaxLength);
        }

        private async void memoButton_Click(object sender, RoutedEventArgs e)
        {
            Store store = this.DataContext as Store;
            if (store == null)
            {
                return;
            }

            // The memo is trimmed and then cut to MaxLength characters, so the server never
            // receives more than the counter allows.
            string memo = memoTextBox.Text.Trim();
            if (memo.Length > memoTextBox.MaxLength)
            {
                memo = memo.Substring(0, memoTextBox.MaxLength);
            }

            string param = wJson.serializeJsonToString(new
            {
                memo = memo,
                _id = store._id
            });   
            // The memo group is locked during the request and released after it, as in the other
            // save handlers.
            memoGroupBox.IsEnabled = false;
            memoButton.IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestContent = param,
                requestContentType = "application/json",
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            await wHttpClient.request("http", App.domainSet, "/Manager/StoreModifyMemo", null, context);
            memoGroupBox.IsEnabled = true;
            memoButton.IsEnabled = true;
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, string.Format("수정을 실패하였습니다. ({0})", context.responseStatusCode), "수정 실패",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // On success it uses the same reload and refresh steps as the writeback and network
            // groups, without refreshing the main window lists.
            App.wmscManager.sendReloadSettingsRequest(store.groupId);
            ((StoreWindow)Window.GetWindow(this)).refreshStore();
        }
    }
}
