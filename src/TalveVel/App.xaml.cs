using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using ObvaZa;
using norveRio;

namespace TalveVel
{
    public partial class App : Application
    {
        const string pipeName = "TalveVel";

        public static Setting setting = new Setting();
        public static WmscManager wmscManager;
        public static wDomainSet domainSet;
        public static string autoOpenStore;
        public static string id;
        public static string auth;
        public static bool isAdmin;
        public static ManagerType? managerType;
        public static Visibility managerTypeVisibility => managerType == ManagerType.Normal ? Visibility.Visible : Visibility.Collapsed;
        public static wEncDec encDecHttp = new wEncDec(50724);
        public static string encDecPasswordHttp = "TalveVel.Manager";
        public static Random random = new Random();

        /// <summary>
        /// Hex of the value encrypted with the shared password; null for null.
        /// </summary>
        public static string encryptHttp(string str) => encDecHttp.encrypt(str, encDecPasswordHttp);

        /// <summary>
        /// TalveVel.exe domains [store name]: domains separated by commas. A second start hands its
        /// store name to the running instance and exits.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // With no arguments, this shows the usage and exits before any pipe or login work.
            if (e.Args.Length == 0)
            {
                wMessageBox.show(null, "사용법: TalveVel.exe <도메인> [매장 이름]", "TalveVel", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            // Split keeps empty entries, so "a,,b" gives three domains, one of them empty.
            domainSet = new wDomainSet(e.Args[0].Split(','));
            autoOpenStore = e.Args.Length > 1 ? e.Args[1] : null;

            // If another instance is listening, this start hands over its store name and exits. If
            // none is listening, Connect gives up after 200 ms and throws, and the catch falls
            // through to a normal start.
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipe.Connect(200);
                    // An empty line is sent when no store name was given, so the running instance
                    // only shows its window.
                    using (var writer = new StreamWriter(pipe)) writer.WriteLine(autoOpenStore ?? "");
                }
                Shutdown();
                return;
            }
            catch
            {
            }

            // Loaded before the login window, which prefills the id and password from it.
            setting.load();
            if (new LoginWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            // Created only after a successful login.
            wmscManager = new WmscManager();
            new _Main.MainWindow().Show();
        }

        /// <summary>
        /// Receives the store names of later starts: opens that store and shows the main window.
        /// </summary>
        public static void pipeServerStart()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // A new server stream for each connection serves one sender at a time.
                        // Later starts wait in their 200 ms Connect until the next one is created.
                        using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In))
                        {
                            pipe.WaitForConnection();
                            // ReadLine gives null when the sender closed without writing. That is
                            // treated like an empty name.
                            var storeName = new StreamReader(pipe).ReadLine();
                            // Window calls must run on the UI thread, so this is queued to the
                            // dispatcher.
                            Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!string.IsNullOrEmpty(storeName)) autoOpenStore = storeName;
                                _Main.MainWindow.mainWindow.Show();
                                _Main.MainWindow.mainWindow.Activate();
                                _Main.MainWindow.mainWindow.storeControl.refreshButton_Click(null, null);
                            }));
                        }
                    }
                    catch
                    {
                        // After any failure, for example the pipe name being in use, this waits a
                        // second so the loop does not spin.
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true, Name = "PipeServer" }.Start();
        }

        /// <summary>
        /// Starts the RDP client on the server, directly or relayed through the wmsc link.
        /// </summary>
        public static void remoteRdp(Window owner, string storeName, string serverName, string host, ushort port, bool relay, string groupId, wWmscId socketId)
        {
            // For a relay this replaces host and port with the local relay end point.
            if (!getRemoteEndPoint(owner, ref host, ref port, relay, groupId, socketId)) return;
            startRemote(owner, "mstsc.exe", $"/v:{host}:{port}");
        }

        /// <summary>
        /// Starts the TightVNC viewer on the server, directly or relayed through the wmsc link.
        /// </summary>
        public static void remoteVnc(Window owner, string storeName, string serverName, string host, ushort port, string vncPassword, bool relay, string groupId, wWmscId socketId)
        {
            if (!getRemoteEndPoint(owner, ref host, ref port, relay, groupId, socketId)) return;
            startRemote(owner, "tvnviewer.exe", $"-host={host} -port={port}" + (vncPassword != null ? $" -password={vncPassword}" : ""));
        }

        private static bool getRemoteEndPoint(Window owner, ref string host, ref ushort port, bool relay, string groupId, wWmscId socketId)
        {
            // Port 0 always fails. A host is needed only for a direct connection, because a relay
            // always uses 127.0.0.1.
            if (port == 0 || (!relay && host == null))
            {
                wMessageBox.show(owner, "원격 접속 정보가 없습니다.", "원격 접속 실패", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (relay)
            {
                // startRelay returns the listener's local port, which always fits in a ushort.
                port = (ushort)wmscManager.startRelay(groupId, socketId, port);
                host = "127.0.0.1";
            }
            return true;
        }

        private static void startRemote(Window owner, string fileName, string arguments)
        {
            try
            {
                // Launch errors, such as a viewer not on the path, are shown to the user rather
                // than thrown.
                Process.Start(fileName, arguments);
            }
            catch (Exception exception)
            {
                wMessageBox.show(owner, $"{fileName}을(를) 실행할 수 없습니다. ({exception.Message})", "원격 접속 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
