/*
 * Dialog for picking a folder or files on a remote server through App.wmscManager. The caller sets
 * mode, server and store (and optionally defaultDirectory, pattern and filter) before showing it.
 * On load it registers itself in store.live under "RemoteFileSelectWindow" and requests the drive
 * list. The replies arrive through setDrives and setDirFiles, which hop onto the UI thread.
 * listView.Tag holds the folder whose listing is shown; it is cleared while a request is pending,
 * and only a listing that has arrived can be confirmed. OK leaves the chosen paths in fileNames
 * with DialogResult true.
 */
using ObvaZa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using norveRio;

namespace TalveVel
{
    public partial class RemoteFileSelectWindow : Window
    {
        /// <summary>
        /// None is not a usable mode: Window_Loaded closes the dialog straight away.
        /// </summary>
        public enum Mode
        {
            None
            , DirectorySelect
            , FileSelect
        }

        /// <summary>
        /// Used only for the first drive selection and then cleared; it is also dropped if its
        /// drive letter matches no drive.
        /// </summary>
        public string defaultDirectory = null;
        public List<string> fileNames = null;
        /// <summary>
        /// Runs on each received listing after isEnabled is set, and its result is what the list
        /// shows.
        /// </summary>
        public Func<List<DirFile>, List<DirFile>> filter = null;
        public Mode mode = Mode.None;
        /// <summary>
        /// Sent unchanged with every directory list request.
        /// </summary>
        public string pattern = null;
        public Server server = null;
        public Store store = null;

        public RemoteFileSelectWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            switch (mode)
            {
                case Mode.DirectorySelect:
                    Title = "폴더 " + Title;
                    // A folder result is a single path, so multi-select is turned off.
                    listView.SelectionMode = SelectionMode.Single;
                    break;
                case Mode.FileSelect:
                    Title = "파일 " + Title;
                    break;
                default:
                    Close();
                    return;
            }
            new wListViewColumnResizer(listView, double.NaN, i => ReferenceEquals(i, nameGridViewColumn));
            // Registered before the first request so that replies can find this window;
            // Window_Closed removes the entry.
            store.live.setWindow("RemoteFileSelectWindow", this);

            // Without a live connection no reply could arrive, so the dialog closes instead of
            // waiting.
            if (server.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 드라이브 목록을 가져올 수 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            App.wmscManager.sendDriveListRequest(store.groupId, server.socketId, "RemoteFileSelectWindow");
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            store.live.removeWindow("RemoteFileSelectWindow");
        }
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Backspace goes to the parent of the folder actually listed (listView.Tag), not of
            // whatever is typed in the text box; in a text box it deletes a character.
            if (e.Key == Key.Back && !(e.OriginalSource is TextBox))
            {
                // Null means no listing is shown yet, so there is no parent to go to.
                string directory = listView.Tag as string;
                if (directory == null) return;

                // The trailing backslash makes ".." a path segment, e.g. "C:\Data\Logs" becomes
                // "C:\Data\Logs\..", resolved to "C:\Data\". At a root, "C:\.." resolves back to
                // "C:\", which equals Tag, so nothing happens.
                if (directory.EndsWith(@"\") == false) directory += @"\";
                try
                {
                    directory = System.IO.Path.GetFullPath(directory + @"..");
                }
                catch
                {
                    return;
                }
                if (directory.EndsWith(@"\") == false) directory += @"\";
                if (directory != listView.Tag as string)
                {
                    directoryTextBox.Text = directory;
                    refreshButton_Click(null, null);
                }
            }
        }
        private void driveComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tag carries the drive letter set in setDrives; an item without one is ignored.
            var tag = (driveComboBox.SelectedItem as ComboBoxItem)?.Tag;
            if (tag == null) return;
            char drive = (char)tag;

            // A pending defaultDirectory wins over the drive root, and it is consumed here so
            // later drive changes start at the root.
            directoryTextBox.Text = defaultDirectory != null ? defaultDirectory : string.Format(@"{0}:\", drive);
            defaultDirectory = null;
            refreshButton_Click(null, null);
        }
        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the listing first stops OK from confirming the old folder while the new one
            // is on its way.
            listView.ItemsSource = null;
            listView.Tag = null;

            string directory = directoryTextBox.Text.Trim();
            if (directory == null) return;
            try
            {
                // Combine with ".." and resolve, e.g. "D:\Games\Steam" gives "D:\Games", stored as
                // "D:\Games\".
                directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, @".."));
            }
            catch
            {
                return;
            }

            if (directory.EndsWith(@"\") == false) directory += @"\";
            directoryTextBox.Text = directory;

            if (server.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 폴더 내용을 가져올 수 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            App.wmscManager.sendDirectoryListRequest(store.groupId, server.socketId, "RemoteFileSelectWindow", directory, pattern);
        }
        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            listView.ItemsSource = null;
            listView.Tag = null;

            // The typed text is normalised, e.g. "C:\Temp\.\Logs" becomes "C:\Temp\Logs\". An
            // unresolvable path returns with the listing left empty.
            string directory = directoryTextBox.Text.Trim();
            if (directory == null) return;
            try
            {
                directory = System.IO.Path.GetFullPath(directory);
            }
            catch
            {
                return;
            }

            if (directory.EndsWith(@"\") == false) directory += @"\";
            // The normalised text must stay in the box, because setDirFiles accepts only a reply
            // whose directory equals it exactly.
            directoryTextBox.Text = directory;

            if (server.isOnline == false)
            {
                wMessageBox.show(this, "현재 서버에 연결되어 있지 않아 폴더 내용을 가져올 수 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            App.wmscManager.sendDirectoryListRequest(store.groupId, server.socketId, "RemoteFileSelectWindow", directory, pattern);
        }
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a listing that has arrived can be confirmed; while a request is pending, OK
            // does nothing.
            var directory = listView.Tag as string;
            if (directory == null) return;

            List<DirFile> dirFiles = new List<DirFile>();
            // Any selected entry of the wrong kind aborts OK silently.
            foreach (DirFile i in listView.SelectedItems)
            {
                switch (mode)
                {
                    case Mode.DirectorySelect:
                        if (i.isFile) return;
                        break;
                    case Mode.FileSelect:
                        if (i.isDirectory) return;
                        break;
                }
                dirFiles.Add(i);
            }

            switch (mode)
            {
                case Mode.DirectorySelect:
                    // With a folder selected, OK opens it through the double-click handler instead
                    // of returning it; with nothing selected, the listed folder itself is the
                    // result.
                    if (dirFiles.Count > 0)
                    {
                        list_MouseDoubleClick(null, null);
                        return;
                    }
                    fileNames = new List<string>() { directory };
                    break;
                case Mode.FileSelect:
                    if (dirFiles.Count == 0)
                    {
                        wMessageBox.show(this, "선택된 파일이 없습니다.", "파일 선택", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // Names are joined to the listed folder and sorted, e.g. "C:\Logs\" with b.txt
                    // and a.txt gives C:\Logs\a.txt, C:\Logs\b.txt.
                    fileNames = dirFiles.Select(i => System.IO.Path.Combine(directory, i.name)).ToList();
                    fileNames.Sort();
                    break;
            }

            DialogResult = true;
        }
        public void setDrives(List<Tuple<char, string>> drives)
        {
            // This is called with the reply, so the combo box is updated through the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                driveComboBox.Items.Clear();
                foreach (var i in drives)
                {
                    char drive = i.Item1;
                    string name = i.Item2;
                    // Shows the volume name and letter, e.g. "System (C:)", with a placeholder
                    // text when the name is empty.
                    ComboBoxItem combobBoxItem = new ComboBoxItem()
                    {
                        Content = string.Format("{0} ({1}:)", name?.Length > 0 ? name : "이름 없음", drive)
                        , Tag = drive
                    };
                    driveComboBox.Items.Add(combobBoxItem);
                    // Matches defaultDirectory's drive letter regardless of case, e.g. "d:\games"
                    // matches D. Selecting raises SelectionChanged, which lists that folder and
                    // clears defaultDirectory.
                    if (defaultDirectory?.Length > 0 && defaultDirectory.ToUpperInvariant().StartsWith(string.Format(@"{0}:", i.Item1))) driveComboBox.SelectedItem = combobBoxItem;
                }
                // No drive matched, so the default is forgotten and the first drive's root is
                // used.
                if (defaultDirectory != null && driveComboBox.SelectedItem == null) defaultDirectory = null;
                // Selecting the first drive triggers the listing of its root through the
                // SelectionChanged handler.
                if (driveComboBox.Items.Count > 0 && driveComboBox.SelectedItem == null) driveComboBox.SelectedIndex = 0;
            }));
        }
        private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DirFile dirFile = listView.SelectedItem as DirFile;
            if (dirFile == null) return;

            if (dirFile.isDirectory == true)
            {
                try
                {
                    // If no listing is shown, Tag is null and Combine throws; the empty catch
                    // ignores that.
                    string directory = System.IO.Path.Combine(listView.Tag as string, dirFile.name);
                    directory = System.IO.Path.GetFullPath(directory);
                    directoryTextBox.Text = directory;
                    refreshButton_Click(null, null);
                }
                catch
                {
                }
            }
            else if (dirFile.isFile == true && mode == Mode.FileSelect)
            {
                // In FileSelect, double-clicking a file confirms the current selection like OK.
                okButton_Click(null, null);
            }
        }
        public void setDirFiles(string directory, string pattern, List<DirFile> dirFiles)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Replies for a folder that is no longer in the text box are stale and are
                // dropped.
                if (directoryTextBox.Text.Trim() != directory) return;

                // Null means the server could not list the folder; Tag stays null, so OK keeps
                // doing nothing.
                if (dirFiles == null)
                {
                    wMessageBox.show(this, "해당 폴더 내용을 가져올 수 없습니다.", "실패", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                foreach (var i in dirFiles)
                {
                    switch (mode)
                    {
                        case Mode.DirectorySelect:
                            // In DirectorySelect, files stay visible but disabled.
                            i.isEnabled = i.isDirectory;
                            break;
                        case Mode.FileSelect:
                            i.isEnabled = true;
                            break;
                    }
                }
                if (filter != null) dirFiles = filter(dirFiles);
                listView.ItemsSource = dirFiles;
                // Tag is set last; it marks the listing as complete and confirmable.
                listView.Tag = directory;
            }));
        }
    }
}
