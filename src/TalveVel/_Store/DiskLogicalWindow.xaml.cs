/*
 * Shows a dialog for choosing a logical drive on a server, in either Add or Modify mode. The
 * caller must set store and server before showing it, because Window_Loaded uses both. On load the
 * window registers itself with store.live and sends a drive list request. setDrives fills the
 * combo box, and OK copies the chosen letter into logicalDrive and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObvaZa;
using System.Windows.Input;
using norveRio;

namespace TalveVel._Store
{
    public partial class DiskLogicalWindow : Window
    {
        /// <summary>
        /// Gives the mode label used as both the title suffix and the OK button text; any value
        /// other than Add or Modify gives an empty string.
        /// </summary>
        private string typeToString
        {
            get
            {
                switch (type)
                {
                    case Type.Add:
                        return "추가";
                    case Type.Modify:
                        return "수정";
                    default:
                        return "";
                }
            }
        }

        public enum Type
        {
            Add,
            Modify
        }
        public char logicalDrive;
        public Server server;
        public Store store;
        public Type type;

        public DiskLogicalWindow()
        {
            InitializeComponent();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Title + " " + typeToString;
            okButton.Content = typeToString;
            // The same key is removed in Window_Closed and passed with the drive request, so all
            // three strings must match.
            store.live.setWindow("DiskLogicalWindow", this);
            App.wmscManager.sendDriveListRequest(store.groupId, server.socketId, "DiskLogicalWindow");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            store.live.removeWindow("DiskLogicalWindow");
        }

        private void driveTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            wMessageBox.show(this, "서버에 있는 드라이브를 선택합니다.", (sender as TextBlock)?.Text);
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            if (driveComboBox.SelectedItem == null)
            {
                wMessageBox.show(this, "드라이브를 선택하세요", "드라이브 선택");
                driveComboBox.Focus();
                driveComboBox.IsDropDownOpen = true;
                return;
            }

            // Tag holds the boxed char set in setDrives, so this unboxing cast matches it.
            logicalDrive = (Char)((ComboBoxItem) driveComboBox.SelectedItem).Tag;
            this.DialogResult = true;
        }

        public void setDrives(List<Tuple<Char,String>> drives)
        {
            // BeginInvoke runs the update later on the UI thread, so setDrives may be called from
            // any thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Clearing first makes each new list replace the old one instead of adding to
                    // it.
                    driveComboBox.Items.Clear();

                    foreach (var drive in drives)
                    {
                        Char ch = drive.Item1;
                        String volumeLabel = drive.Item2;
                        // A null or empty label shows placeholder text, so ('C', "") appears as
                        // the placeholder followed by "(C:)".
                        ComboBoxItem item =  new ComboBoxItem()
                        {
                            Content = $"{(volumeLabel?.Length>0?volumeLabel:"이름 없음")} ({ch}:)",
                            Tag = ch
                        };
                        driveComboBox.Items.Add(item);

                        // Preselects the drive already in logicalDrive, which lets Modify mode
                        // open on the current choice; if no drive matches, nothing is selected.
                        if (ch == logicalDrive)
                        {
                            driveComboBox.SelectedItem = item;
                        }
                    }
                }
            ));
        }
    }
}
