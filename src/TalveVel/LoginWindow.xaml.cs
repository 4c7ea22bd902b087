using System.Net;
using System.Runtime.Serialization;
using System.Windows;
using norveRio;

namespace TalveVel
{
    public partial class LoginWindow : Window
    {
        [DataContract]
        public class LoginResult
        {
            [DataMember] public string auth;
            [DataMember] public bool isAdmin;
        }

        public LoginWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            idTextBox.Text = App.setting.id;
            pwPasswordBox.Password = App.setting.pw;
        }

        private void registerButton_Click(object sender, RoutedEventArgs e)
        {
            new _Manager.ManagerWindow() { Owner = this, type = _Manager.ManagerWindow.Type.RegisterMe }.ShowDialog();
        }

        /// <summary>
        /// Posts the encrypted id and password to /Manager/Login; a 200 answer holds the auth token
        /// and the admin flag, encrypted like the list answers.
        /// </summary>
        private async void loginButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed and lower-cased before sending and saving, so "Admin " and "admin" log in as
            // the same id.
            var id = idTextBox.Text.Trim().ToLowerInvariant();
            var pw = pwPasswordBox.Password;
            // Disabled while the request runs so a second click cannot start a parallel login. It
            // is enabled again whatever the answer.
            loginButton.IsEnabled = false;
            var context = await wHttpClient.request("http", App.domainSet, "/Manager/Login", null, new wHttpClientContext()
            {
                requestContent = $"id={App.encryptHttp(id)}&pw={App.encryptHttp(pw)}",
                requestTimeout = 10000,
            });
            loginButton.IsEnabled = true;

            // A 200 whose body does not decrypt or parse falls through to the generic failure
            // message showing OK.
            if (context.responseStatusCode == HttpStatusCode.OK &&
                wJson.deserializeJsonFromBytes(out LoginResult result, App.encDecHttp.decompressAndDecrypt(context.responseContentBytes, App.encDecPasswordHttp)))
            {
                App.id = id;
                App.auth = result.auth;
                App.isAdmin = result.isAdmin;
                // The id and password are saved only after success, so a wrong entry never
                // replaces the stored pair.
                App.setting.id = id;
                App.setting.pw = pw;
                App.setting.save();
                // Closes the dialog, and OnStartup's ShowDialog then sees true.
                DialogResult = true;
                return;
            }
            if (context.responseStatusCode == HttpStatusCode.Unauthorized)
            {
                wMessageBox.show(this, "아이디 또는 비밀번호가 올바르지 않습니다.", "로그인 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                wMessageBox.show(this, $"로그인을 실패하였습니다. ({context.responseStatusCode})", "로그인 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
