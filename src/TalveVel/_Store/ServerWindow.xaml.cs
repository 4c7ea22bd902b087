/*
 * Dialog for adding or editing one store server entry, which a caller prepares by setting server
 * (left null to create a new one), _storeId and type before showing it. Window_Loaded either fills
 * the fields from the given server or makes a new server with a random id. The OK handler checks
 * the name, type and IPv4 bind address, sends them as JSON to /Manager/ServerAddModify and closes
 * the dialog with a true result only when the reply is OK. While that request runs, the disabled
 * group box also tells Window_Closing to block closing.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using norveRio;

namespace TalveVel._Store
{
    /// <summary>
    /// ServerWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServerWindow : Window
    {
        /// <summary>
        /// Chooses the dialog's wording and is sent as the __type request header by its enum name
        /// ("Add" or "Modify").
        /// </summary>
        public enum Type
        {
            Add,
            Modify
        }



        /// <summary>
        /// Null means a new entry; Window_Loaded then creates one, so after loading it is never
        /// null.
        /// </summary>
        public ObvaZa.Server server;
        public string _storeId;
        public Type type;



        public ServerWindow()
        {
            InitializeComponent();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Title + " " + this.typeToString;

            this.nameTextBox.Focus();

            if (this.server == null)
            {
                // A new server gets its id from 12 random bytes turned into a hex string, so the
                // user never has to type one.
                var id = new byte[12];
                App.random.NextBytes(id);

                this.server = new ObvaZa.Server { _id = wCommon.bytesToHexString(id) };
                this.idTextBox.Text = this.server._id;

                this.typeComboBox.SelectedIndex = 0;
            }
            else
            {
                this.idTextBox.Text = this.server._id;
                this.nameTextBox.Text = this.server.name;

                // Matches by each item's Tag text against the stored type string; if no item
                // matches, nothing is selected and OK will refuse to continue.
                foreach (ComboBoxItem item in this.typeComboBox.Items)
                {
                    if (item.Tag.ToString() == this.server.type)
                    {
                        this.typeComboBox.SelectedItem = item;
                    }
                }

                this.bindIpTextBox.Text = this.server.bindIpStr;
                // Anything other than exactly false picks the second entry (disabled), so a true
                // value, or a null one if the field allows it, shows as disabled.
                this.disableComboBox.SelectedIndex = this.server.isDisabled != false ? 1 : 0;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A disabled group box means okButton_Click is still awaiting the server reply, so
            // closing is cancelled until it finishes.
            if (this.groupBox.IsEnabled == false)
            {
                wMessageBox.show(this, "현재 " + this.typeToString + " 요청중입니다.", this.typeToString + " 요청중", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }
        }


        private void idTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버를 구분짓는 고유한 아이디입니다.\r\n\r\n직접 입력하지 않아도 자동으로 생성됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void typeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "매장 서버의 종류(디스크 서버 등)입니다.\r\n\r\n현재는 디스크 서버만 지원합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void bindIpTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "매장 서버에서 사용할 아이피 주소입니다.\r\n\r\n서버에 아이피 주소가 여러 개일 경우 특정 아이피에서만 서버를 열기 위해서 사용됩니다.\r\n\r\n0.0.0.0으로 두면 서버가 가진 모든 아이피에 대해서 서버를 열게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void disableTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버를 사용할지 여부입니다.\r\n\r\n사용 안 함을 선택해 놓으면 서버가 클라이언트에게 어떠한 응답도 하지 않게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Information);
        }


        private async void okButton_Click(object sender, RoutedEventArgs e)
        {
            var name = this.nameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                wMessageBox.show(this, "서버 이름을 입력하세요.", "서버 이름 입력", MessageBoxButton.OK, MessageBoxImage.Information);
                this.nameTextBox.Focus();
                this.nameTextBox.SelectAll();
                return;
            }

            if (this.typeComboBox.SelectedItem == null)
            {
                wMessageBox.show(this, "서버 종류를 선택하세요", "서버 종류 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                this.typeComboBox.Focus();
                this.typeComboBox.IsDropDownOpen = true;
                return;
            }

            var bindIpStr = this.bindIpTextBox.Text?.Trim();
            // An empty field stands for binding on all addresses.
            if (string.IsNullOrEmpty(bindIpStr))
            {
                bindIpStr = "0.0.0.0";
            }

            IPAddress bindIpAddr;
            // Only IPv4 passes: an IPv6 text such as "::1" parses but fails the family check, and
            // unparsable text fails TryParse.
            if (IPAddress.TryParse(bindIpStr, out bindIpAddr) == false || bindIpAddr.AddressFamily != AddressFamily.InterNetwork)
            {
                wMessageBox.show(this, "바인딩 주소이 잘못되었습니다.", "바인딩 주소 입력 확인", MessageBoxButton.OK, MessageBoxImage.Information);
                this.bindIpTextBox.Focus();
                this.bindIpTextBox.SelectAll();
                return;
            }
            this.bindIpTextBox.Text = bindIpStr = bindIpAddr.ToString();

            bool? isDisabled = null;
            // Index 0 means enabled and 1 disabled; any other index, such as -1 with nothing
            // selected, leaves isDisabled null in the JSON.
            switch (this.disableComboBox.SelectedIndex)
            {
                case 0: isDisabled = false; break;
                case 1: isDisabled = true; break;
            }

            // The address goes out as the number from wCommon.ipAddressToIpUInt, not as text; the
            // id is always the one from Window_Loaded.
            var data = wJson.serializeJsonToString(new { bindIp = wCommon.ipAddressToIpUInt(bindIpAddr), id = this.server._id, isDisabled = isDisabled, name = name, type = (this.typeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() });

            // Disabling these blocks a second submit and makes Window_Closing refuse to close
            // until the request returns.
            this.groupBox.IsEnabled = false;
            this.okButton.IsEnabled = false;
            this.cancelButton.IsEnabled = false;
            // The request gives up after 10000 ms.
            var context = new wHttpClientContext { requestContent = data, requestContentType = "application/json", requestTimeout = 10000 };
            context.addRequestHeader("__auth", App.auth);
            context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
            context.addRequestHeader("__storeId", this._storeId);
            context.addRequestHeader("__type", this.type.ToString());
            await wHttpClient.request("http", App.domainSet, "/Manager/ServerAddModify", context: context);
            this.groupBox.IsEnabled = true;
            this.okButton.IsEnabled = true;
            this.cancelButton.IsEnabled = true;

            // Any status other than 200, a timeout included, keeps the dialog open so the user can
            // retry.
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wMessageBox.show(this, $"{this.typeToString}을 실패하였습니다. ({context.responseStatusCode})", $"{this.typeToString} 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            this.DialogResult = true;
        }


        /// <summary>
        /// Korean label for the add or modify mode, used in the title and in the busy and failure
        /// messages; an undefined enum value gives an empty string.
        /// </summary>
        private string typeToString
        {
            get
            {
                switch (this.type)
                {
                    case Type.Add: return "추가";
                    case Type.Modify: return "수정";
                }
                return "";
            }
        }
    }
}
