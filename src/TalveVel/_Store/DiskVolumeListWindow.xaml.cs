/*
 * Shows a remote machine's physical disks and volumes and lets the user wipe selected disks or
 * format selected volumes. Once loaded, a one-second timer keeps sending list requests for this
 * socket, and setListView rebuilds both list boxes on the UI thread from the drive data it is
 * given. Each list item keeps its payload in Tag: a physical drive for disks, a drive letter for
 * volumes. The context-menu handlers read those tags to build the wipe and format requests.
 * Closing the window stops the timer and removes the window's registration from its live store
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	public partial class DiskVolumeListWindow : Window
	{
		public Client client;

		/// <summary>
		/// Created in Window_Loaded and cleared in Window_Closed, so it is null before load and
		/// after close.
		/// </summary>
		System.Windows.Threading.DispatcherTimer dispatcherTimer;

		public wWmscId socketId;
		public Store store;

		public DiskVolumeListWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The timer only triggers requests, and the direct call below fetches a list at once
			// instead of waiting for the first one-second tick.
			dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
			dispatcherTimer.Interval = TimeSpan.FromSeconds(1.0);
			dispatcherTimer.Tick += requestList;
			dispatcherTimer.Start();

			requestList(null, null);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Stopping the timer first means no more list requests go out for a window that is
			// gone.
			dispatcherTimer?.Stop();
			dispatcherTimer = null;

			// The removal key joins the window type with socketId, so it only matches a
			// registration made under that same text.
			Store.Live.get(store._id).removeWindow(string.Format("DiskVolumeListWindow_{0}", socketId));
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				Close();
			}
		}

		private void requestList(object sender, EventArgs e)
		{
			App.wmscManager.sendDiskVolumeListRequest(store.groupId, socketId);
		}

		private void diskListBoxContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			var contextMenu = sender as ContextMenu;

			// Items[0] is taken to be the wipe entry, and the cast leaves it null if the first
			// item is not a MenuItem.
			var contextMenuInit = contextMenu.Items[0] as MenuItem;

			// Wiping is offered only when a disk is selected and the app runs as
			// ManagerType.Normal.
			contextMenuInit.IsEnabled = diskListBox.SelectedItem != null && App.managerType == ManagerType.Normal;
		}

		private void diskListBoxContextMenuInit_Click(object sender, RoutedEventArgs e)
		{
			var diskIndexes = new List<uint>();
			foreach (ListBoxItem listBoxItem in diskListBox.SelectedItems)
			{
				// Tags hold wDiskInfo.PhysicalDrive objects set in setListView, and only their
				// index goes into the request.
				diskIndexes.Add((listBoxItem.Tag as wDiskInfo.PhysicalDrive).index);
			}

			if (diskIndexes.Count == 0)
				return;

			// The last argument makes No the default answer, so pressing Enter cancels the
			// destructive wipe.
			if (norveRio.wMessageBox.show(this, "선택한 디스크들의 내용이 모두 삭제됩니다! 정말로 초기화시겠습니까?", "경고", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
				return;

			App.wmscManager.sendDiskCleanRequest(store.groupId, socketId, diskIndexes);
		}

		private void volumeListBoxContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			var contextMenu = sender as ContextMenu;

			var contextMenuInit = contextMenu.Items[0] as MenuItem;

			contextMenuInit.IsEnabled = volumeListBox.SelectedItem != null && App.managerType == ManagerType.Normal;
		}

		private void volumeListBoxContextMenuInit_Click(object sender, RoutedEventArgs e)
		{
			var volumes = new List<char>();
			foreach (ListBoxItem listBoxItem in volumeListBox.SelectedItems)
			{
				// Volume tags are boxed drive letters from driveSizeMap keys, so unboxing to char
				// works.
				volumes.Add((char)listBoxItem.Tag);
			}

			if (volumes.Count == 0)
				return;

			if (norveRio.wMessageBox.show(this, "선택한 볼륨들의 내용이 모두 삭제됩니다! 정말로 포맷하시겠습니까?", "경고", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
				return;

			App.wmscManager.sendVolumeFormatRequest(store.groupId, socketId, volumes);
		}

		public void setListView(List<wDiskInfo.PhysicalDrive> physicalDrives, SortedDictionary<char, Tuple<long, long>> driveSizeMap)
		{
			// BeginInvoke queues the rebuild on the window's dispatcher, so the method can be
			// called from a non-UI thread and returns before the lists change.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// Maps an upper-cased drive letter to its partition while the disks are listed, so
				// the volume pass can add a volume name and file system.
				var volumeInfoMap = new SortedDictionary<char, wDiskInfo.Partition>();

				#region PhysicalDisk ListBox
				{
					var itemsCount = diskListBox.Items.Count;
					var selectedIndex = diskListBox.SelectedIndex;

					// Clearing drops the selection, which is why the old index and count were
					// saved just above.
					diskListBox.Items.Clear();

					foreach (var physicalDrive in physicalDrives)
					{
						var isNextOS = physicalDrive.model?.Contains("SYRAVAN") ?? false;
						var isVirtualDisk = physicalDrive.model?.Contains("Microsoft") ?? false;

						var stringBuilder = new StringBuilder();
						stringBuilder.Append(physicalDrive.ToString());
						foreach (var partition in physicalDrive.partitions)
						{
							stringBuilder.Append("\r\n\t");
							stringBuilder.Append(partition.ToString());

							if (partition.logicalDrive?.deviceId?.Length > 0)
							{
								// Uses the first character of deviceId, upper-cased, as the key: a
								// deviceId of "c:" is stored under 'C', and a later partition with
								// the same letter overwrites the earlier one.
								volumeInfoMap[char.ToUpperInvariant(partition.logicalDrive.deviceId[0])] = partition;
							}
						}

						var listBoxItem = new ListBoxItem
						{
							Content = stringBuilder.ToString(),
							Tag = physicalDrive
						};

						// A drive whose model contains either of the two checked substrings is
						// drawn in red as a visual warning.
						if (isNextOS || isVirtualDisk)
						{
							listBoxItem.Foreground = Brushes.Red;
						}

						diskListBox.Items.Add(listBoxItem);
					}

					// The old selection comes back only if the item count is unchanged: with 3
					// disks before and after, index 1 stays selected, but after a change from 3 to
					// 4 nothing is selected.
					if (diskListBox.Items.Count == itemsCount)
					{
						diskListBox.SelectedIndex = selectedIndex;
					}
				}
				#endregion

				#region Volume ListBox
				{
					var itemsCount = volumeListBox.Items.Count;
					var selectedIndex = volumeListBox.SelectedIndex;

					volumeListBox.Items.Clear();

					foreach (var driveSize in driveSizeMap)
					{
						var volumeNameBuilder = new StringBuilder();

						volumeNameBuilder.Append(string.Format("Volume {0}:", driveSize.Key));

						wDiskInfo.Partition volumeInfo;
						if (volumeInfoMap.TryGetValue(driveSize.Key, out volumeInfo))
						{
							volumeNameBuilder.Append(" (" + volumeInfo.logicalDrive.volumeName + ")" + " (" + volumeInfo.logicalDrive.fileSystem + ")");
						}

						// The percentage is Item1 * 100 / Item2, so 25 GB of 100 GB shows 25.0%,
						// and a zero Item2 shows 0 rather than dividing by zero.
						volumeNameBuilder.Append(string.Format(" ({0} / {1}, {2:N1}% 남음)", wCommon.byteSizeToString(driveSize.Value.Item1), wCommon.byteSizeToString(driveSize.Value.Item2), driveSize.Value.Item2 == 0 ? 0 : ((double)driveSize.Value.Item1 * 100 / driveSize.Value.Item2)));

						var listBoxItem = new ListBoxItem
						{
							Content = volumeNameBuilder.ToString(),
							Tag = driveSize.Key
						};

						volumeListBox.Items.Add(listBoxItem);
					}

					if (volumeListBox.Items.Count == itemsCount)
					{
						volumeListBox.SelectedIndex = selectedIndex;
					}
				}
				#endregion
			}));
		}
	}
}
