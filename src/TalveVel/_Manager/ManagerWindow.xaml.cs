/*
 * Dialog that registers a new manager or edits an existing one, then sends the form to the server.
 * The caller sets type, manager and _bossId before showing it. Window_Loaded reads them to fill in
 * and lock fields. registerButton_Click checks the form in a fixed order, stops at the first bad
 * field with focus on it, and then posts to ManagerRegister or ManagerModify. Both buttons stay
 * disabled while the request is awaited, and Window_Closing relies on that to refuse closing; on
 * success DialogResult becomes true.
 */
using ObvaZa;
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows;
using norveRio;

namespace TalveVel._Manager
{
    public partial class ManagerWindow : Window
    {
        /// <summary>
        /// Selects the mode. The Register values post to ManagerRegister and the Modify values to
        /// ManagerModify. Only RegisterMe shows the terms button and requires it to have been
        /// pressed, and only ModifyMe stores a new password in App.setting.
        /// </summary>
        public enum Type
        {
            RegisterMe = 0,
            RegisterAnother = 1,
            ModifyMe = 2,
            ModifyAnother = 3,
        }

        /// <summary>
        /// Id of the boss manager. It is shown in bossManagerTextBox when Manager.getOne finds it,
        /// and it is sent as _bossId only on registration.
        /// </summary>
        public string _bossId;

        /// <summary>
        /// The manager being edited, or null for a new one. When set, its fields prefill the form
        /// and its id box becomes read-only.
        /// </summary>
        public Manager manager;

        /// <summary>
        /// Label for the current mode, used in the title, the register button and every message.
        /// Both register modes share one label and both modify modes another; any other value gives
        /// an empty string.
        /// </summary>
        private string typeToString
        {
            get
            {
                switch (type)
                {
                    case Type.RegisterMe:
                    case Type.RegisterAnother:
                        return "등록";
                    case Type.ModifyMe:
                    case Type.ModifyAnother:
                        return "수정";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Set when the terms button is pressed. A RegisterMe submission returns early until this
        /// is true.
        /// </summary>
        public bool term;

        public Type type;

        public ManagerWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no manager, manager?.name is null and concatenates as empty text, so Trim
            // removes the leading space that remains.
            Title = (manager?.name + " " + Title + " " + typeToString).Trim();

            var boss = Manager.getOne(_bossId);
            if (boss != null) bossManagerTextBox.Text = boss.nameIdStr;

            idTextBox.Focus();

            termButton.Visibility = (type == Type.RegisterMe) ? Visibility.Visible : Visibility.Collapsed;

            registerButton.Content = typeToString;

            if (manager != null)
            {
                idTextBox.Text = manager._id;
                idTextBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
                idTextBox.IsReadOnly = true;
                idTextBox.IsReadOnlyCaretVisible = true;

                nameTextBox.Text = manager.name;

                telTextBox.Text = manager.tel;

                // The combo box is disabled when the edited id equals App.id, so managers cannot
                // change their own type.
                managerTypeComboBox.IsEnabled = (manager._id != App.id);
                // The combo box items must follow the order of the ManagerType values, because the
                // index is cast to the enum here and back again on submit.
                managerTypeComboBox.SelectedIndex = (int)manager.type;

                nsmIdsTextBox.Text = manager.syravanIdsStr;
            }
            else
            {
                // A new manager's type can be chosen only when a boss was found for _bossId.
                managerTypeComboBox.IsEnabled = (boss != null);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // registerButton is disabled only while the request in registerButton_Click is
            // awaited, so the window stays open until the answer arrives.
            if (registerButton.IsEnabled == false)
            {
                wMessageBox.show(this, "현재 " + typeToString + " 요청중입니다.", typeToString + " 요청중", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                e.Cancel = true;
            }
        }

        // 약관 보기.
        private void termButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the browser is launched, so it stays true even if
            // Process.Start throws and the empty catch swallows the error.
            term = true;
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = "http://" + App.domainSet.lastDomain + "/Home/Term";
                startInfo.UseShellExecute = true;
                startInfo.Verb = "open";
                System.Diagnostics.Process.Start(startInfo)?.Dispose();
            }
            catch
            {
            }
        }

        // 등록.
        private async void registerButton_Click(object sender, RoutedEventArgs e)
        {
            registerButton.Focus();

            // 아이디.
            var idStr = idTextBox.Text.Trim().ToLowerInvariant();
            // Each check below stops at the first empty or bad field and focuses it. Only a
            // password mismatch also shows a message.
            if (idStr.Length == 0)
            {
                idTextBox.Focus();
                idTextBox.SelectAll();
                return;
            }

            // 비밀번호.
            string pw1Str = "";
            string pw2Str = "";
            // A new manager always needs a password; an existing one needs it only when either box
            // has text. Otherwise pw1Str stays empty, is still passed through App.encryptHttp into
            // the modify request, and the saved setting is not touched.
            if ((manager == null) || (pwPasswordBox1.Password.Length > 0) || (pwPasswordBox2.Password.Length > 0))
            {
                pw1Str = pwPasswordBox1.Password;
                if (pw1Str.Length == 0)
                {
                    pwPasswordBox1.Focus();
                    return;
                }

                pw2Str = pwPasswordBox2.Password;
                if (pw2Str.Length == 0)
                {
                    pwPasswordBox2.Focus();
                    return;
                }

                if (pw1Str != pw2Str)
                {
                    wMessageBox.show(this, "두 비밀번호가 일치하지 않습니다.", "비밀번호 확인", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Both boxes are cleared on a mismatch so that the pair is typed again.
                    pwPasswordBox1.Password = "";
                    pwPasswordBox2.Password = "";

                    pwPasswordBox1.Focus();

                    return;
                }
            }

            // 이름.
            var nameStr = nameTextBox.Text.Trim();
            if (nameStr.Length == 0)
            {
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }

            // 전화번호.
            var telStr = new string(telTextBox.Text.Trim().Where(i => ((i >= '0') && (i <= '9')) || (i == '-') || (i == '+')).ToArray());
            // Only digits, '-' and '+' are kept from the text, and fewer than eight such
            // characters is rejected.
            if ((telStr.Length == 0) || (telStr.Length < 8))
            {
                telTextBox.Focus();
                telTextBox.SelectAll();
                return;
            }

            // Only an all-digit number is reformatted; one that already holds '-' or '+' is sent
            // as filtered. For example, 12345678 becomes 1234-5678, 021234567 becomes 02-123-4567,
            // 0212345678 becomes 021-234-5678 and 01012345678 becomes 010-1234-5678. Longer
            // numbers stay unchanged.
            if (telStr.All(i => char.IsNumber(i)))
            {
                if (telStr.Length == 8)
                {
                    telStr = telStr.Substring(0, 4) + "-" + telStr.Substring(4);
                    telTextBox.Text = telStr;
                }
                else if (telStr.Length == 9)
                {
                    telStr = telStr.Substring(0, 2) + "-" + telStr.Substring(2, 3) + "-" + telStr.Substring(5);
                    telTextBox.Text = telStr;
                }
                else if (telStr.Length == 10)
                {
                    telStr = telStr.Substring(0, 3) + "-" + telStr.Substring(3, 3) + "-" + telStr.Substring(6);
                    telTextBox.Text = telStr;
                }
                else if (telStr.Length == 11)
                {
                    telStr = telStr.Substring(0, 3) + "-" + telStr.Substring(3, 4) + "-" + telStr.Substring(7);
                    telTextBox.Text = telStr;
                }
            }

            // 관리자 타입.
            var managerType = (ManagerType)managerTypeComboBox.SelectedIndex;

            // 관리할 프로그램.
            var nsmIdsStr = nsmIdsTextBox.Text.Trim().ToLowerInvariant();

            if (type == Type.RegisterMe)
            {
                // 약관을 확인하지 않으면, 등록할 수 없다.
                if (term == false)
                {
                    // Answering Yes opens the terms and sets term, but the method returns either
                    // way, so the button must be pressed again to submit.
                    if (wMessageBox.show(this, "약관을 확인해야 등록이 가능하며, 약관을 확인한 것을 약관에 동의한 것으로 간주합니다.\r\n\r\n약관을 확인하시겠습니까?", "약관 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        termButton_Click(null, null);
                    }

                    return;
                }
            }

            // 확인.
            if ((type == Type.ModifyMe) || (type == Type.ModifyAnother))
            {
                // Edits must pass ManagerPasswordWindow.check. A false result ends here, before
                // any button is disabled or anything is sent.
                if (ManagerPasswordWindow.check(this) == false) return;
            }

            // Disabling both buttons blocks a second submit and makes Window_Closing refuse to
            // close until the request returns.
            registerButton.IsEnabled = false;
            cancelButton.IsEnabled = false;

            var idEscape = App.encryptHttp(idStr);

            var pw1Escape = App.encryptHttp(pw1Str);

            var bossIdEscape = App.encryptHttp(_bossId);

            // An empty list becomes null, which string interpolation writes as nothing, so the
            // request carries an empty nsmIds= field.
            var nsmIdsEscape = nsmIdsStr.Length > 0 ? App.encryptHttp(nsmIdsStr) : null;

            wHttpClientContext r;
            switch (type)
            {
                case Type.RegisterMe:
                case Type.RegisterAnother:
                    // The lambda accepts OK and Conflict. A Conflict answer is reported below as
                    // an id that is already registered.
                    r = await wHttpClient.request("http", App.domainSet, "/Manager/ManagerRegister", (HttpStatusCode statusCode) => { return (statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.Conflict); }, new wHttpClientContext { requestContent = $"auth={App.auth}&ver=2&_id={idEscape}&pw={pw1Escape}&name={HttpUtility.UrlEncode(nameStr)}&tel={HttpUtility.UrlEncode(telStr)}&type={(int)managerType}&nsmIds={nsmIdsEscape}&_bossId={bossIdEscape}", requestTimeout = 10000 });
                    break;
                case Type.ModifyMe:
                case Type.ModifyAnother:
                    // The modify form carries no boss id and sends the id and password as _newId
                    // and newPw. Here the lambda accepts Unauthorized, which is reported below as
                    // missing permission.
                    r = await wHttpClient.request("http", App.domainSet, "/Manager/ManagerModify", (HttpStatusCode statusCode) => { return (statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.Unauthorized); }, new wHttpClientContext { requestContent = $"auth={App.auth}&_newId={idEscape}&newPw={pw1Escape}&name={HttpUtility.UrlEncode(nameStr)}&tel={HttpUtility.UrlEncode(telStr)}&type={(int)managerType}&nsmIds={nsmIdsEscape}", requestTimeout = 10000 });
                    break;
                default:
                    return;
            }

            registerButton.IsEnabled = true;
            cancelButton.IsEnabled = true;

            // Any status other than OK shows an error and returns, leaving the dialog open with
            // the form intact.
            if (r.responseStatusCode != HttpStatusCode.OK)
            {
                switch (r.responseStatusCode)
                {
                    case HttpStatusCode.Conflict: wMessageBox.show(this, typeToString + "을 실패하였습니다. 이미 등록되어 있는 아이디입니다.", typeToString + " 실패", MessageBoxButton.OK, MessageBoxImage.Error); break;
                    case HttpStatusCode.Unauthorized: wMessageBox.show(this, typeToString + "을 실패하였습니다. 권한이 없습니다.", typeToString + " 실패", MessageBoxButton.OK, MessageBoxImage.Error); break;
                    default: wMessageBox.show(this, $"{typeToString}을 실패하였습니다. ({r.responseStatusCode})", typeToString + " 실패", MessageBoxButton.OK, MessageBoxImage.Error); break;
                }

                return;
            }

            wMessageBox.show(this, typeToString + "을 성공하였습니다.", typeToString + " 성공", MessageBoxButton.OK, MessageBoxImage.Information);

            // One's own new password is what the confirmations and the next sign-in compare with.
            if ((type == Type.ModifyMe) && (pw1Str.Length > 0))
            {
                App.setting.pw = pw1Str;
                App.setting.save();
            }

            // Setting DialogResult closes the dialog and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
    }
}
