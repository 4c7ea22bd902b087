/*
 * Dialog that registers a numbered range of new clients in a store, or edits one or several
 * existing ones. Window_Loaded fills every control from the sorted clients list. Where the
 * selected clients disagree, a control shows the "(다중 값)" placeholder. okButton_Click reads each
 * control back and treats that placeholder as "leave unchanged". It then builds new Client objects
 * or updates the existing ones in place, and sends them through the static request method as
 * gzip-compressed JSON. The caller must set store and type, and for Modify also clients, before
 * the window loads. While the request is pending, a disabled groupBox is the signal Window_Closing
 * uses to refuse closing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Text;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using norveRio;
using Environment = System.Environment;
using ObvaZa;

namespace TalveVel._Store
{
	public partial class ClientWindow : Window
	{
		/// <summary>
		/// Client objects being edited: null for Add until the OK handler builds new ones, supplied
		/// by the caller for Modify. Window_Loaded sorts this list in place, and the OK handler
		/// writes the edited values straight into its objects.
		/// </summary>
		public List<ObvaZa.Client> clients = null;
		/// <summary>
		/// Timer reading taken at load. Help-text handlers and the disk and file buttons ignore
		/// clicks that arrive less than 200 after it, which filters out a click that arrives
		/// together with the window opening.
		/// </summary>
		private int showTime;
		/// <summary>
		/// Store supplying the server list, the disk list and the store id; a Modify request sends
		/// this store's whole client list.
		/// </summary>
		public ObvaZa.Store store;
		/// <summary>
		/// Chosen mode: it drives the title suffix, the start/end number syncing, which branch of
		/// the OK handler runs and which list is sent.
		/// </summary>
		public Type type;

		/// <summary>
		/// Only builds the XAML content; store must be assigned before the Loaded event, since the
		/// handler reads store.servers without a null check.
		/// </summary>
		public ClientWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Prepares the controls, then in Modify mode copies each client value into its control: a
		/// shared value is shown directly, and a differing one adds and selects a placeholder item
		/// or text. It ends by loading the two disk lists.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Recorded first so the 200 guard in the click handlers is measured from the moment
			// the window finished loading.
			this.showTime = wCommon.getTimerMs();

			this.Title += " " + this.typeToString;
			this.number1TextBox.Focus();

			// The first entry has no Tag, so choosing it yields a null server id in the OK
			// handler; Modify then writes that null into every client, clearing the primary
			// server.
			this.primaryServerComboBox.Items.Add(new ComboBoxItem() { Content = "(없음)" });
			// Servers are listed by name, and each entry's Tag holds the server _id that is
			// matched against clients below and sent back on save.
			foreach (var server in from i in this.store.servers orderby i.name select i)
			{
				this.primaryServerComboBox.Items.Add(new ComboBoxItem() { Content = server.name, Tag = server._id });
			}
			// Starts on the no-server entry; Modify may move the selection below when all clients
			// share a server id found in the list.
			this.primaryServerComboBox.SelectedIndex = 0;

			// The resizer is created and not stored in a field.
			var diskListViewColumnResizer = new norveRio.wListViewColumnResizer(this.diskListView1, double.NaN, null);


			// Only Modify supplies clients; in Add mode the controls keep their XAML defaults.
			if (this.clients != null)
			{
				// Sorting in place reorders the caller's list, and after it clients[0] is the
				// reference value for every comparison below and the starting point for sequential
				// IP and number assignment.
				this.clients.Sort();

				// With one client its number is shown; with several the placeholder makes the OK
				// handler leave number1 at -1, so numbers are kept unless the user types a start
				// number.
				this.number1TextBox.Text = (this.clients.Count == 1 ? this.clients[0].number.ToString() : "(다중 값)");

				// The end number is read-only in Modify, so the OK handler skips parsing it and
				// number2 stays -1.
				this.number2TextBox.Background = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
				this.number2TextBox.IsReadOnly = true;
				this.number2TextBox.Text = (this.clients.Count == 1 ? this.clients[0].number.ToString() : "(다중 값)");

				// Each field follows the same pattern: All compares every client with the first
				// one. For example, groups "A", "A", "B" show the placeholder, while "A", "A" show
				// "A".
				this.groupNameTextBox.Text = (this.clients.All(i => i.groupName == this.clients[0].groupName) ? this.clients[0].groupName : "(다중 값)");

				// Index 0 means the host name is used and index 1 means it is disabled; the OK
				// handler maps them back the same way.
				if (this.clients.All(i => i.isHostNameDisabled == this.clients[0].isHostNameDisabled))
				{
					this.isHostNameDisabledComboBox.SelectedIndex = (this.clients[0].isHostNameDisabled ? 1 : 0);
				}
				else
				{
					// The placeholder is appended after the XAML items, so its index lies beyond 0
					// and 1 and the OK handler turns it into null, meaning no change.
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.isHostNameDisabledComboBox.Items.Add(comboBoxItem);
					this.isHostNameDisabledComboBox.SelectedItem = comboBoxItem;
				}

				this.nameTextBox.Text = (this.clients.All(i => i.name == this.clients[0].name) ? this.clients[0].name : "(다중 값)");
				// A single client shows its formatted MAC string; several clients compare raw mac
				// values, and any MAC typed for several clients is dropped in the OK handler.
				if (this.clients.Count == 1)
				{
					this.macTextBox.Text = this.clients[0].macStr;
				}
				else
				{
					this.macTextBox.Text = (this.clients.All(i => i.mac == this.clients[0].mac) ? this.clients[0].mac : "(다중 값)");
				}
				// The address always comes from the first sorted client; the Modify branch
				// compares the entered address with that client to decide whether to renumber IPs.
				this.addressIpTextBox.Text = this.clients[0].addressIpStr;
				this.netmaskIpTextBox.Text = (this.clients.All(i => i.netmaskIp == this.clients[0].netmaskIp) ? this.clients[0].netmaskIpStr : "(다중 값)");
				this.gatewayIpTextBox.Text = (this.clients.All(i => i.gatewayIp == this.clients[0].gatewayIp) ? this.clients[0].gatewayIpStr : "(다중 값)");
				this.dnsIp1TextBox.Text = (this.clients.All(i => i.dnsIp1 == this.clients[0].dnsIp1) ? this.clients[0].dnsIp1Str : "(다중 값)");
				this.dnsIp2TextBox.Text = (this.clients.All(i => i.dnsIp2 == this.clients[0].dnsIp2) ? this.clients[0].dnsIp2Str : "(다중 값)");

				// A shared server id selects the item whose Tag matches; if no server has that id,
				// the no-server entry stays selected.
				if (this.clients.All(i => i._primaryServerId == this.clients[0]._primaryServerId))
				{
					foreach (ComboBoxItem comboBoxItem in this.primaryServerComboBox.Items)
					{
						if ((string)comboBoxItem.Tag == this.clients[0]._primaryServerId)
						{
							this.primaryServerComboBox.SelectedItem = comboBoxItem;
							break;
						}
					}
				}
				else
				{
					// The empty-string Tag is distinct from the null Tag of the no-server entry:
					// in Modify, "" keeps each client's own primary server.
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)", Tag = "" };
					this.primaryServerComboBox.Items.Add(comboBoxItem);
					this.primaryServerComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.pxeType == this.clients[0].pxeType))
				{
					// The combo index doubles as the enum value, and the OK handler casts it back;
					// Modify writes pxeType only for indexes below 4.
					this.pxeTypeComboBox.SelectedIndex = (int)this.clients[0].pxeType;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.pxeTypeComboBox.Items.Add(comboBoxItem);
					this.pxeTypeComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.dontChangeBootOrder == this.clients[0].dontChangeBootOrder))
				{
					// The mapping is inverted: dontChangeBootOrder true selects index 0 and false
					// selects index 1, matching bootOrder == 0 in the OK handler.
					this.bootOrderComboBox.SelectedIndex = (this.clients[0].dontChangeBootOrder ? 0 : 1);
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.bootOrderComboBox.Items.Add(comboBoxItem);
					this.bootOrderComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.bootOption == this.clients[0].bootOption))
				{
					// bootOption is used directly as an index; Modify writes it only when the
					// selected index is 0 or 1.
					this.bootOptionComboBox.SelectedIndex = this.clients[0].bootOption;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.bootOptionComboBox.Items.Add(comboBoxItem);
					this.bootOptionComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.connectionType == this.clients[0].connectionType))
				{
					// connectionType index equals the enum value; Modify applies only values below
					// 2.
					this.connectionTypeComboBox.SelectedIndex = (int)this.clients[0].connectionType;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.connectionTypeComboBox.Items.Add(comboBoxItem);
					this.connectionTypeComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.ssdVhdTransferType == this.clients[0].ssdVhdTransferType))
				{
					// Transfer type index equals the enum value; Modify applies only values below
					// 3.
					this.ssdVhdTransferTypeComboBox.SelectedIndex = (int)this.clients[0].ssdVhdTransferType;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.ssdVhdTransferTypeComboBox.Items.Add(comboBoxItem);
					this.ssdVhdTransferTypeComboBox.SelectedItem = comboBoxItem;
				}

				// Shown as a number in gigabytes; the placeholder text becomes null in the OK
				// handler, which keeps each client's size.
				this.personalDiskSizeTextBox.Text = (this.clients.All(i => i.personalDiskSizeGB == this.clients[0].personalDiskSizeGB) ? this.clients[0].personalDiskSizeGB.ToString() : "(다중 값)");

				// Index 1 means disabled; the same 0/1 bool mapping applies to the auto-wake,
				// power-saving and driver options that follow.
				if (this.clients.All(i => i.isDisabled == this.clients[0].isDisabled))
				{
					this.disableComboBox.SelectedIndex = (this.clients[0].isDisabled ? 1 : 0);
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.disableComboBox.Items.Add(comboBoxItem);
					this.disableComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.autoWol == this.clients[0].autoWol))
				{
					this.autoWolComboBox.SelectedIndex = (this.clients[0].autoWol ? 1 : 0);
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.autoWolComboBox.Items.Add(comboBoxItem);
					this.autoWolComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.powerSavingMode == this.clients[0].powerSavingMode))
				{
					this.powerSavingComboBox.SelectedIndex = (this.clients[0].powerSavingMode ? 1 : 0);
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.powerSavingComboBox.Items.Add(comboBoxItem);
					this.powerSavingComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.driverIntelPep == this.clients[0].driverIntelPep))
				{
					this.driverIntelPepComboBox.SelectedIndex = (this.clients[0].driverIntelPep ? 1 : 0);
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.driverIntelPepComboBox.Items.Add(comboBoxItem);
					this.driverIntelPepComboBox.SelectedItem = comboBoxItem;
				}

				// Two clients match when they have the same number of disk settings and each of
				// this client's keys exists in the first client's settings with an equal
				// ramWritebackSizeGB. Order does not matter. Example: {k1:1, k2:0} matches {k2:0,
				// k1:1}, but {k1:1} does not match {k1:2}.
				if (!this.clients.All(i =>
				{
					List<DiskSetting> disks1 = i.diskSettings;
					List<DiskSetting> disks2 = this.clients[0].diskSettings;
					if (disks1.Count != disks2.Count)
					{
						return false;
					}

					foreach (DiskSetting diskSetting1 in disks1)
					{
						DiskSetting diskSetting2 = disks2.Find(j => j.diskKey == diskSetting1.diskKey);
						if (diskSetting2 == null)
						{
							return false;
						}
						if (diskSetting1.ramWritebackSizeGB != diskSetting2.ramWritebackSizeGB)
						{
							return false;
						}
					}

					return true;
				}))
				{
					// When settings differ, the editable grid is hidden. Modify writes disk
					// settings only while the grid is visible, so each client keeps its own
					// settings unless the user clicks the modify text to reveal the grid.
					this.diskGrid.Visibility = Visibility.Collapsed;
					this.diskStackPanel.Visibility = Visibility.Visible;
				}

				// The auto-run command text, with the placeholder when any client differs.
				this.commandTextBox.Text = (this.clients.All(i => i.autoRunCommand == this.clients[0].autoRunCommand) ? this.clients[0].autoRunCommand : "(다중 값)");

				// Width or height 0 selects index 0 and a negative value selects index 1.
				// Otherwise the text "WxH" is matched, for example 1920 and 1080 give "1920x1080".
				// If no item has that text, the selection is left unchanged.
				if (this.clients.All(i => i.monitor1Width == this.clients[0].monitor1Width && i.monitor1Height == this.clients[0].monitor1Height))
				{
					if (this.clients[0].monitor1Width == 0 || this.clients[0].monitor1Height == 0)
					{
						this.monitor1ResolutionComboBox.SelectedIndex = 0;
					}
					else if (this.clients[0].monitor1Width < 0 || this.clients[0].monitor1Height < 0)
					{
						this.monitor1ResolutionComboBox.SelectedIndex = 1;
					}
					else
					{
						string text = string.Format("{0}x{1}", this.clients[0].monitor1Width, this.clients[0].monitor1Height);
						foreach (ComboBoxItem comboBoxItem in this.monitor1ResolutionComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor1ResolutionComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor1ResolutionComboBox.Items.Add(comboBoxItem);
					this.monitor1ResolutionComboBox.SelectedItem = comboBoxItem;
				}

				// Frequency uses the same 0 and negative rules, and otherwise matches a "{n}Hz"
				// item such as "60Hz".
				if (this.clients.All(i => i.monitor1Frequency == this.clients[0].monitor1Frequency))
				{
					if (this.clients[0].monitor1Frequency == 0)
					{
						this.monitor1FrequencyComboBox.SelectedIndex = 0;
					}
					else if (this.clients[0].monitor1Frequency < 0)
					{
						this.monitor1FrequencyComboBox.SelectedIndex = 1;
					}
					else
					{
						string text = string.Format("{0}Hz", this.clients[0].monitor1Frequency);
						foreach (ComboBoxItem comboBoxItem in this.monitor1FrequencyComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor1FrequencyComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor1FrequencyComboBox.Items.Add(comboBoxItem);
					this.monitor1FrequencyComboBox.SelectedItem = comboBoxItem;
				}

				// Scale 0 selects index 0, and a positive value matches a "{n}%" item such as
				// "125%". A negative value leaves the selection untouched.
				if (this.clients.All(i => i.monitor1Scale == this.clients[0].monitor1Scale))
				{
					if (this.clients[0].monitor1Scale == 0)
					{
						this.monitor1ScaleComboBox.SelectedIndex = 0;
					}
					else if (this.clients[0].monitor1Scale > 0)
					{
						string text = string.Format("{0}%", this.clients[0].monitor1Scale);
						foreach (ComboBoxItem comboBoxItem in this.monitor1ScaleComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor1ScaleComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor1ScaleComboBox.Items.Add(comboBoxItem);
					this.monitor1ScaleComboBox.SelectedItem = comboBoxItem;
				}

				// false selects index 0 and true selects index 1; the selection change runs the
				// primary handler, which may clear position text.
				if (this.clients.All(i => i.monitor1IsPrimary == this.clients[0].monitor1IsPrimary))
				{
					if (this.clients[0].monitor1IsPrimary == false)
					{
						this.monitor1IsPrimaryComboBox.SelectedIndex = 0;
					}
					else
					{
						this.monitor1IsPrimaryComboBox.SelectedIndex = 1;
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor1IsPrimaryComboBox.Items.Add(comboBoxItem);
					this.monitor1IsPrimaryComboBox.SelectedItem = comboBoxItem;
				}

				// A null position shows as an empty box through the null-conditional ToString.
				this.monitor1PositionXTextBox.Text = (this.clients.All(i => i.monitor1PositionX == this.clients[0].monitor1PositionX) ? this.clients[0].monitor1PositionX?.ToString() : "(다중 값)");
				this.monitor1PositionYTextBox.Text = (this.clients.All(i => i.monitor1PositionY == this.clients[0].monitor1PositionY) ? this.clients[0].monitor1PositionY?.ToString() : "(다중 값)");
				// Called again after the position text is filled, because the earlier selection
				// change ran before the text was set; this re-disables and empties the positions
				// of a primary monitor.
				this.monitor1IsPrimaryComboBox_SelectionChanged(null, null);

				// Rotation is used directly as the index; the OK handler accepts only indexes 0 to
				// 4.
				if (this.clients.All(i => i.monitor1Rotation == this.clients[0].monitor1Rotation))
				{
					this.monitor1RotationComboBox.SelectedIndex = this.clients[0].monitor1Rotation;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor1RotationComboBox.Items.Add(comboBoxItem);
					this.monitor1RotationComboBox.SelectedItem = comboBoxItem;
				}

				// The second monitor repeats the first monitor's rules for resolution, frequency,
				// scale, primary flag, positions and rotation.
				if (this.clients.All(i => i.monitor2Width == this.clients[0].monitor2Width && i.monitor2Height == this.clients[0].monitor2Height))
				{
					if (this.clients[0].monitor2Width == 0 || this.clients[0].monitor2Height == 0)
					{
						this.monitor2ResolutionComboBox.SelectedIndex = 0;
					}
					else if (this.clients[0].monitor2Width < 0 || this.clients[0].monitor2Height < 0)
					{
						this.monitor2ResolutionComboBox.SelectedIndex = 1;
					}
					else
					{
						string text = string.Format("{0}x{1}", this.clients[0].monitor2Width, this.clients[0].monitor2Height);
						foreach (ComboBoxItem comboBoxItem in this.monitor2ResolutionComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor2ResolutionComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor2ResolutionComboBox.Items.Add(comboBoxItem);
					this.monitor2ResolutionComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.monitor2Frequency == this.clients[0].monitor2Frequency))
				{
					if (this.clients[0].monitor2Frequency == 0)
					{
						this.monitor2FrequencyComboBox.SelectedIndex = 0;
					}
					else if (this.clients[0].monitor2Frequency < 0)
					{
						this.monitor2FrequencyComboBox.SelectedIndex = 1;
					}
					else
					{
						string text = string.Format("{0}Hz", this.clients[0].monitor2Frequency);
						foreach (ComboBoxItem comboBoxItem in this.monitor2FrequencyComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor2FrequencyComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor2FrequencyComboBox.Items.Add(comboBoxItem);
					this.monitor2FrequencyComboBox.SelectedItem = comboBoxItem;
				}

				// Any nonzero scale for the second monitor is matched as a "{n}%" item.
				if (this.clients.All(i => i.monitor2Scale == this.clients[0].monitor2Scale))
				{
					if (this.clients[0].monitor2Scale == 0)
					{
						this.monitor2ScaleComboBox.SelectedIndex = 0;
					}
					else
					{
						string text = string.Format("{0}%", this.clients[0].monitor2Scale);
						foreach (ComboBoxItem comboBoxItem in this.monitor2ScaleComboBox.Items)
						{
							if ((comboBoxItem.Content as string) == text)
							{
								this.monitor2ScaleComboBox.SelectedItem = comboBoxItem;
								break;
							}
						}
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor2ScaleComboBox.Items.Add(comboBoxItem);
					this.monitor2ScaleComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.monitor2IsPrimary == this.clients[0].monitor2IsPrimary))
				{
					if (this.clients[0].monitor2IsPrimary == false)
					{
						this.monitor2IsPrimaryComboBox.SelectedIndex = 0;
					}
					else
					{
						this.monitor2IsPrimaryComboBox.SelectedIndex = 1;
					}
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor2IsPrimaryComboBox.Items.Add(comboBoxItem);
					this.monitor2IsPrimaryComboBox.SelectedItem = comboBoxItem;
				}

				this.monitor2PositionXTextBox.Text = (this.clients.All(i => i.monitor2PositionX == this.clients[0].monitor2PositionX) ? this.clients[0].monitor2PositionX?.ToString() : "(다중 값)");
				this.monitor2PositionYTextBox.Text = (this.clients.All(i => i.monitor2PositionY == this.clients[0].monitor2PositionY) ? this.clients[0].monitor2PositionY?.ToString() : "(다중 값)");
				// Re-runs the second monitor's primary handler after its position text is set, as
				// was done for the first monitor.
				this.monitor2IsPrimaryComboBox_SelectionChanged(null, null);

				if (this.clients.All(i => i.monitor2Rotation == this.clients[0].monitor2Rotation))
				{
					this.monitor2RotationComboBox.SelectedIndex = this.clients[0].monitor2Rotation;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.monitor2RotationComboBox.Items.Add(comboBoxItem);
					this.monitor2RotationComboBox.SelectedItem = comboBoxItem;
				}

				// Each GPU option is stored as a plain index; the OK handler recognises the
				// placeholder by its content text, not by its index.
				if (this.clients.All(i => i.gpuScalingMode == this.clients[0].gpuScalingMode))
				{
					this.gpuScalingModeComboBox.SelectedIndex = this.clients[0].gpuScalingMode;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuScalingModeComboBox.Items.Add(comboBoxItem);
					this.gpuScalingModeComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuScalingTarget == this.clients[0].gpuScalingTarget))
				{
					this.gpuScalingTargetComboBox.SelectedIndex = this.clients[0].gpuScalingTarget;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuScalingTargetComboBox.Items.Add(comboBoxItem);
					this.gpuScalingTargetComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuVerticalSync == this.clients[0].gpuVerticalSync))
				{
					this.gpuVerticalSyncComboBox.SelectedIndex = this.clients[0].gpuVerticalSync;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuVerticalSyncComboBox.Items.Add(comboBoxItem);
					this.gpuVerticalSyncComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuGSync == this.clients[0].gpuGSync))
				{
					this.gpuGSyncComboBox.SelectedIndex = this.clients[0].gpuGSync;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuGSyncComboBox.Items.Add(comboBoxItem);
					this.gpuGSyncComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuPhysxProcessor == this.clients[0].gpuPhysxProcessor))
				{
					this.gpuPhysxProcessorComboBox.SelectedIndex = this.clients[0].gpuPhysxProcessor;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuPhysxProcessorComboBox.Items.Add(comboBoxItem);
					this.gpuPhysxProcessorComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuPreferredPState == this.clients[0].gpuPreferredPState))
				{
					this.gpuPreferredPStateComboBox.SelectedIndex = this.clients[0].gpuPreferredPState;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuPreferredPStateComboBox.Items.Add(comboBoxItem);
					this.gpuPreferredPStateComboBox.SelectedItem = comboBoxItem;
				}

				if (this.clients.All(i => i.gpuQualityEnhancements == this.clients[0].gpuQualityEnhancements))
				{
					this.gpuQualityEnhancementsComboBox.SelectedIndex = this.clients[0].gpuQualityEnhancements;
				}
				else
				{
					ComboBoxItem comboBoxItem = new ComboBoxItem() { Content = "(다중 값)" };
					this.gpuQualityEnhancementsComboBox.Items.Add(comboBoxItem);
					this.gpuQualityEnhancementsComboBox.SelectedItem = comboBoxItem;
				}

				// Shows the shared hardware configuration text or the placeholder.
				this.hardwareConfigTextBox.Text = (this.clients.All(i => i.hardwareConfig == this.clients[0].hardwareConfig) ? this.clients[0].hardwareConfig : "(다중 값)");
			}


			// The left list shows every disk in the store; the right list holds this dialog's own
			// disk settings.
			this.diskListView1.ItemsSource = this.store.disks;
			// Copies the first client's settings, so editing the right list does not change any
			// client until the OK handler copies them again; Add starts with an empty list.
			List<DiskSetting> diskSettings = this.clients?.FirstOrDefault()?.diskSettings.Select(i => i.copy()).ToList();
			if (diskSettings == null)
			{
				diskSettings = new List<DiskSetting>();
			}
			diskSettings.Sort();
			this.diskListView2.ItemsSource = diskSettings;
			// Marks which store disks already have a setting in the right list.
			this.diskListView1_EnableItems();
		}

		/// <summary>
		/// Blocks closing while a request is in flight; okButton_Click disables groupBox only for
		/// the duration of the request.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (this.groupBox.IsEnabled == false)
			{
				norveRio.wMessageBox.show(this, "현재 " + this.typeToString + " 요청중입니다.", this.typeToString + " 요청중", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Add registers a new numbered range; Modify edits the clients passed in.
		/// </summary>
		public enum Type { Add, Modify };
		/// <summary>
		/// Suffix used in the title and in the in-progress and failure messages; any other value
		/// yields an empty string.
		/// </summary>
		private string typeToString => (this.type == Type.Add ? "등록" : (this.type == Type.Modify ? "수정" : ""));


		/// <summary>
		/// Keeps the end number equal to the start number while typing, so Add defaults to a single
		/// client. Modify mirrors it only for one client, because for several clients the end box
		/// holds the placeholder.
		/// </summary>
		private void number1TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			switch (this.type)
			{
				case Type.Add:
					this.number2TextBox.Text = this.number1TextBox.Text;
					break;
				case Type.Modify:
					if (this.clients.Count == 1)
					{
						this.number2TextBox.Text = this.number1TextBox.Text;
					}
					break;
			}
		}

		/// <summary>
		/// The null check covers the selection event firing before nameTextBox is assigned during
		/// XAML loading. Only index 0, host name in use, enables the name box.
		/// </summary>
		private void isHostNameDisabledComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.nameTextBox != null)
			{
				this.nameTextBox.IsEnabled = (this.isHostNameDisabledComboBox.SelectedIndex == 0);
			}
		}

		/// <summary>
		/// Toggles the MAC display on focus changes. While focused, only upper-case hex digits
		/// remain, for example "00:1a:2b" becomes "001A2B". On leaving, pairs are joined with
		/// hyphens, giving "00-1A-2B", and an odd count leaves a lone last digit, as in "AB-C".
		/// </summary>
		private void macTextBox_Focus(object sender, RoutedEventArgs e)
		{
			if (this.macTextBox.IsReadOnly == true)
			{
				return;
			}
			// The placeholder is left alone, since filtering it would erase the marker that means
			// no change.
			if (this.macTextBox.Text == "(다중 값)")
			{
				return;
			}

			if (this.macTextBox.IsFocused == true)
			{
				string text = new string(this.macTextBox.Text.ToUpperInvariant().Where(i => (i >= '0' && i <= '9') || (i >= 'A' && i <= 'F')).ToArray());
				this.macTextBox.Text = text;
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				string text = new string(this.macTextBox.Text.ToUpperInvariant().Where(i => (i >= '0' && i <= '9') || (i >= 'A' && i <= 'F')).ToArray());
				for (int i = 0; i < text.Length; i += 2)
				{
					if (sb.Length > 0)
					{
						sb.Append('-');
					}
					// Takes two characters, or one when only a single digit remains at the end.
					sb.Append(text.Substring(i, (i + 2 <= text.Length) ? 2 : 1));
				}
				this.macTextBox.Text = sb.ToString();
			}
		}

		/// <summary>
		/// Each help handler shows explanatory text, titled with the clicked TextBlock's text,
		/// unless the click arrives less than 200 after load.
		/// </summary>
		private void groupNameTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트의 그룹 이름입니다.\r\n\r\n사용자가 매니저에서 클라이언트를 구분하기 위해서 사용되며 입력하지 않아도 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void nameTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트의 호스트 이름입니다.\r\n\r\n클라이언트가 부팅된 후 컴퓨터 이름으로 사용됩니다. 빈 칸으로 둘 경우 자동으로 'PC-XXX'로 설정됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void isHostNameDisabledTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트의 호스트 이름을 사용합니다.\r\n\r\n사용하지 않을 경우 클라이언트가 부팅된 후 컴퓨터 이름이 변경되지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void primaryServerTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 연결될 서버입니다.\r\n\r\n해당 서버가 응답하지 않아도 다른 서버에 붙지 않습니다.\r\n\r\n아무 서버도 선택하지 않을 경우 클라이언트가 적게 연결된 서버에 붙게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void pxeTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 처음 부팅될 때 사용되는 PXE 프로그램을 선택합니다.\r\n\r\n[BIOS, UEFI] 일반 iPXE - 부팅에 아무런 문제가 없는 경우 기본적으로 사용하도록 권장하는 PXE입니다.\r\n\r\n[BIOS, UEFI] 수정된 iPXE - 메인보드 랜 카드의 롬 바이오스 버그 등으로 인해 일반 PXE로는 부팅이 되지 않거나, PXE 전송 속도가 1 ~ 10mbps로 매우 느리게 나오는 경우에 사용하는 PXE입니다.\r\n\r\n[UEFI] 보안 부팅 iPXE - SecureBoot 설정을 지원하는 PXE입니다.\r\n\r\n[UEFI] NsmDiskPxe - 자체적으로 개발된 PXE입니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void bootOrderTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 부팅된 후 컴퓨터의 부팅 순서를 변경하도록 합니다. UEFI 부팅에만 적용되며, BIOS에는 적용되지 않습니다.\r\n\r\n변경 안 함 - 부팅 순서를 변경하지 않습니다.\r\n(부팅 선택 설정을 사용할 수 없지만 PXE를 거치지 않기 때문에 SSD 부팅이 빨리 됩니다.)\r\n\r\nPXE를 1순위로 변경함 - PXE를 1순위로 변경합니다.\r\n(부팅 선택 설정을 사용할 수 있고 SSD에 문제가 있을 경우 PXE로 부팅시킬 수 있습니다.)", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void bootOrderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.bootOptionComboBox != null)
			{
				this.bootOptionComboBox.IsEnabled = (this.bootOrderComboBox.SelectedIndex != 0);
			}
		}

		private void bootOptionTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트의 부팅 방법을 선택합니다.\r\n\r\nPXE 노하드 부팅 - PXE로 노하드 부팅을 합니다.\r\n\r\nSSD 부팅 - PXE로 연결이 되었다가 SSD로 부팅을 합니다.\r\n(UEFI일 경우 iPXE가 아닌 NsmDiskPxe를 사용해야 합니다.)", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void connectionTypeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 서버와 연결될 방식입니다.\r\n\r\nVirtual Storport - 가상 디스크 드라이버를 사용하여 연결합니다.\r\n\r\niSCSI - Microsoft iSCSI 프로토콜을 사용하여 연결합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void ssdVhdTransferTypeBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트에 있는 SSD 디스크에 VHD 파일을 전송합니다.\r\n\r\n최초 전송시에는 SSD에 있는 모든 내용이 삭제되고 파티션이 새로 생성됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void personalDiskSizeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트에게 개별 디스크 공간을 GB 단위로 할당합니다.\r\n\r\n512MB를 지정하고자 할 경우 소숫점을 사용하여 0.5로 입력할 수 있습니다.\r\n\r\n0은 개별 디스크 공간을 사용하지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void disableTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트를 사용할지 여부입니다.\r\n\r\n사용 안 함을 선택해 놓으면 서버들이 클라이언트에게 어떠한 응답도 하지 않게 됩니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void autoWolTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 꺼져 있을 때 자동으로 컴퓨터를 계속 켭니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void powerSavingTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "클라이언트가 부팅이 완료된 직후에 바로 절전 모드로 들어가도록 합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void driverIntelPepTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}
			wMessageBox.show(this, "intelpep.sys (Intel(R) Power Engine Plug-in) 드라이버 로드 타이밍을 변경하여 늦출지 여부입니다.\r\n\r\nHP 컴퓨터를 부팅시킬 때 intelpep.sys 드라이버에서 블루스크린이 뜰 경우에 변경합니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		/// <summary>
		/// Unlike the other help handlers, the two volume help handlers have no load-time guard.
		/// </summary>
		private void soundOutputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			wMessageBox.show(this, "클라이언트의 소리 출력(스피커) 볼륨을 설정합니다.\r\n\r\n0 이상 100 이하로 입력할 수 있으며, 입력하지 않으면 볼륨을 설정하지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private void soundInputVolumeTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			wMessageBox.show(this, "클라이언트의 소리 입력(마이크) 볼륨을 설정합니다.\r\n\r\n0 이상 100 이하로 입력할 수 있으며, 입력하지 않으면 볼륨을 설정하지 않습니다.", (sender as TextBlock)?.Text, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		/// <summary>
		/// Adds the selected store disks exactly as the add button does.
		/// </summary>
		private void diskListView1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// + 버튼을 클릭하는 효과.
			this.diskAddButton_Click(null, null);
		}

		/// <summary>
		/// Deferred through the dispatcher so it runs after the current handler and any list
		/// rebinding. The local flag is true when the right list has no setting for a disk, so its
		/// negation marks the disk as added. The disk then raises its change notification, and the
		/// left selection is cleared.
		/// </summary>
		private void diskListView1_EnableItems()
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				List<DiskSetting> diskSettings2 = this.diskListView2.ItemsSource as List<DiskSetting>;

				foreach (Disk disk in this.diskListView1.Items)
				{
					ListViewItem item = (ListViewItem)this.diskListView1.ItemContainerGenerator.ContainerFromItem(disk);
					bool isAdded = (diskSettings2?.Find(i => i.diskKey == disk.key) == null);
					disk.isAdded = !isAdded;
					disk.changed("isAdded");
				}

				this.diskListView1.SelectedItems.Clear();
			}));
		}

		/// <summary>
		/// Adds a setting for each selected store disk whose key is not yet in the right list, so
		/// duplicates are skipped. The setting list is then sorted and rebound.
		/// </summary>
		private void diskAddButton_Click(object sender, RoutedEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}

			if (this.diskListView1.SelectedItems.Count == 0)
			{
				return;
			}

			List<DiskSetting> diskSettings = this.diskListView2.ItemsSource as List<DiskSetting>;
			foreach (Disk disk in this.diskListView1.SelectedItems)
			{
				if (diskSettings.Find(i => i.diskKey == disk.key) == null)
				{
					DiskSetting newDiskSetting = new DiskSetting() { diskKey = disk.key, store = this.store };
					diskSettings.Add(newDiskSetting);
				}
			}
			diskSettings.Sort();
			// The plain List raises no change events, so the ItemsSource is cleared and reassigned
			// to make the ListView show the new contents.
			this.diskListView2.ItemsSource = null;
			this.diskListView2.ItemsSource = diskSettings;

			this.diskListView1_EnableItems();
		}

		/// <summary>
		/// Removes the selected settings from the right list, rebinds it and refreshes the added
		/// flags in the left list.
		/// </summary>
		private void diskRemoveButton_Click(object sender, RoutedEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}

			if (this.diskListView2.SelectedItems.Count == 0)
			{
				return;
			}

			List<DiskSetting> diskSettings = this.diskListView2.ItemsSource as List<DiskSetting>;
			List<DiskSetting> removedList = new List<DiskSetting>();
			foreach (DiskSetting diskSetting in this.diskListView2.SelectedItems)
			{
				diskSettings.Remove(diskSetting);
				removedList.Add(diskSetting);
			}
			this.diskListView2.ItemsSource = null;
			this.diskListView2.ItemsSource = diskSettings;

			this.diskListView1_EnableItems();
		}

		private void diskListView2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// - 버튼을 클릭하는 효과.
			this.diskRemoveButton_Click(null, null);
		}

		/// <summary>
		/// Reveals the disk grid; from then on the OK handler applies the right-list settings,
		/// copied from the first client, to every edited client.
		/// </summary>
		private void diskModifyTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
		{
			this.diskStackPanel.Visibility = Visibility.Collapsed;
			this.diskGrid.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Lets the user pick files on a server and appends their paths to the command box. With
		/// exactly one server that is online, the server picker is skipped; otherwise cancelling
		/// either dialog leaves the text unchanged.
		/// </summary>
		private void commandFileSelectButton_Click(object sender, RoutedEventArgs e)
		{
			if (wCommon.getTimerMs() - this.showTime < 200)
			{
				return;
			}

			norveRio.wMessageBox.show(this, "서버에서 파일을 선택한다 하더라도 클라이언트의 같은 경로에 파일이 존재해야 합니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Asterisk);

			ServerSelectWindow window1 = new ServerSelectWindow()
			{
				Owner = Window.GetWindow(this),
				store = this.store,
			};
			if (this.store.servers?.Count == 1 && this.store.servers[0].isOnline == true)
			{
				window1.server = this.store.servers[0];
			}
			else
			{
				if (window1.ShowDialog() != true)
				{
					return;
				}
			}

			RemoteFileSelectWindow window2 = new RemoteFileSelectWindow()
			{
				Owner = Window.GetWindow(this),
				store = this.store,
				server = window1.server,
				mode = RemoteFileSelectWindow.Mode.FileSelect,
				pattern = "*.*",
			};
			if (window2.ShowDialog() != true)
			{
				return;
			}

			string text = this.commandTextBox.Text.Trim();
			// Puts a newline before the new paths only when the trimmed text is non-empty and does
			// not already end with one. For example, "a.exe" plus two files gives three lines.
			this.commandTextBox.Text = text + (text.Length == 0 || text.EndsWith(Environment.NewLine) ? "" : Environment.NewLine) + norveRio.wCommon.arrayConcatenate(window2.fileNames, Environment.NewLine);
		}

		private void commandTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The counter uses the trimmed length against the box's MaxLength, the same limit the
			// OK handler cuts to.
			this.commandTextBlock.Text = string.Format("부팅 후 자동실행 커맨드 ({0} / {1})", this.commandTextBox.Text.Trim().Length, this.commandTextBox.MaxLength);
		}

		/// <summary>
		/// Making monitor 1 primary disables and empties its position boxes and sets monitor 2 to
		/// non-primary, so at most one monitor is marked primary. The null checks cover the event
		/// firing during XAML loading.
		/// </summary>
		private void monitor1IsPrimaryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.monitor1IsPrimaryComboBox == null || this.monitor2IsPrimaryComboBox == null)
			{
				return;
			}
			if (this.monitor1PositionXTextBox == null || this.monitor1PositionYTextBox == null)
			{
				return;
			}
			if (this.monitor1IsPrimaryComboBox.SelectedIndex == 1)
			{
				this.monitor1PositionXTextBox.IsEnabled = false;
				this.monitor1PositionYTextBox.IsEnabled = false;
				this.monitor1PositionXTextBox.Text = "";
				this.monitor1PositionYTextBox.Text = "";
				this.monitor2IsPrimaryComboBox.SelectedIndex = 0;
			}
			else
			{
				this.monitor1PositionXTextBox.IsEnabled = true;
				this.monitor1PositionYTextBox.IsEnabled = true;
			}
		}

		/// <summary>
		/// Mirror of the monitor 1 handler; setting monitor 1 to index 0 runs that handler, which
		/// re-enables monitor 1's positions.
		/// </summary>
		private void monitor2IsPrimaryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.monitor1IsPrimaryComboBox == null || this.monitor2IsPrimaryComboBox == null)
			{
				return;
			}
			if (this.monitor2PositionXTextBox == null || this.monitor2PositionYTextBox == null)
			{
				return;
			}
			if (this.monitor2IsPrimaryComboBox.SelectedIndex == 1)
			{
				this.monitor2PositionXTextBox.IsEnabled = false;
				this.monitor2PositionYTextBox.IsEnabled = false;
				this.monitor2PositionXTextBox.Text = "";
				this.monitor2PositionYTextBox.Text = "";
				this.monitor1IsPrimaryComboBox.SelectedIndex = 0;
			}
			else
			{
				this.monitor2PositionXTextBox.IsEnabled = true;
				this.monitor2PositionYTextBox.IsEnabled = true;
			}
		}

		/// <summary>
		/// The scaling target can be chosen only when the scaling mode is not index 0.
		/// </summary>
		private void gpuScalingModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.gpuScalingTargetComboBox != null)
			{
				this.gpuScalingTargetComboBox.IsEnabled = (this.gpuScalingModeComboBox.SelectedIndex != 0);
			}
		}

		/// <summary>
		/// Validates every field in order and returns with focus on the first bad one. It then
		/// builds or updates the clients, sends the request and closes the dialog only on an OK
		/// status.
		/// </summary>
		private async void okButton_Click(object sender, RoutedEventArgs e)
		{
			// Moving focus to the button makes any text box being edited lose focus before its
			// text is read.
			this.okButton.Focus();


			// -1 marks "not given". The placeholder leaves it at -1 and an empty box counts as 0.
			// The text is rewritten in normalised form, so " 007" becomes "7".
			int number1 = -1;
			string number1Str;
			if (this.number1TextBox.Text == "(다중 값)")
			{
				number1Str = null;
			}
			else
			{
				number1Str = this.number1TextBox.Text?.Trim();
				if (string.IsNullOrEmpty(number1Str))
				{
					number1Str = "0";
				}
				if (int.TryParse(number1Str, out number1) == false || number1 < 0)
				{
					norveRio.wMessageBox.show(this, "클라이언트 시작 번호는 0 이상이어야 합니다.", "클라이언트 시작 번호 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.number1TextBox.Focus();
					this.number1TextBox.SelectAll();
					return;
				}
				this.number1TextBox.Text = number1Str = number1.ToString();
			}

			int number2 = -1;
			string number2Str;
			// In Modify the read-only end box is skipped, leaving number2 at -1.
			if (this.number2TextBox.IsReadOnly == true)
			{
				number2Str = null;
			}
			else
			{
				number2Str = this.number2TextBox.Text?.Trim();
				if (string.IsNullOrEmpty(number2Str))
				{
					number2Str = "0";
				}
				if (int.TryParse(number2Str, out number2) == false || number2 < 0)
				{
					norveRio.wMessageBox.show(this, "클라이언트 끝 번호가 잘못되었습니다.", "클라이언트 끝 번호 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.number2TextBox.Focus();
					this.number2TextBox.SelectAll();
					return;
				}
				this.number2TextBox.Text = number2Str = number2.ToString();
			}

			// The range check runs only when both numbers were parsed; for example, start 10 and
			// end 5 are rejected.
			if (number1 >= 0 && number2 >= 0 && number1 > number2)
			{
				norveRio.wMessageBox.show(this, "클라이언트 번호 범위가 잘못되었습니다.", "클라이언트 번호 범위 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				this.number2TextBox.Focus();
				this.number2TextBox.SelectAll();
				return;
			}

			// A null group means no change; an empty group clears it in Modify.
			string groupName = this.groupNameTextBox.Text?.Trim();
			if (groupName == "(다중 값)")
			{
				groupName = null;
			}

			// Indexes 0 and 1 map to false and true, and any other index, such as the appended
			// placeholder, maps to null, meaning no change.
			bool? isHostNameDisabled = (this.isHostNameDisabledComboBox.SelectedIndex == 0 ? false : (this.isHostNameDisabledComboBox.SelectedIndex == 1 ? true : null));
			string name = this.nameTextBox.Text?.Trim();
			// Names are cut to 15 characters. The placeholder is shorter than that, so it is still
			// recognised after the cut.
			if (name?.Length > 15)
			{
				name = name.Substring(0, 15);
			}
			if (string.IsNullOrEmpty(name))
			{
				// An empty name is kept as "" so that Modify clears each client's name, while null
				// leaves it alone.
				name = "";
			}
			else if (name == "(다중 값)")
			{
				name = null;
			}
			if (name?.Length > 0)
			{ // 다시 출력하여 사용자가 컴퓨터 이름이 15글자 이상으로 입력하였을 때를 알려준다.
				this.nameTextBox.Text = name;
			}

			string mac = this.macTextBox.Text.Trim();
			// 클라이언트 범위가 여러 개이고 macTextBox가 편집 가능하다면 중복되므로 막는다.
			if (this.macTextBox.IsReadOnly == true || mac == "(다중 값)")
			{
				// null means no MAC is written to any client.
				mac = null;
			}
			else if (this.clients?.Count > 1)
			{
				// With several clients an empty box keeps mac as "", and Modify then writes ""
				// into every client, clearing their MACs; a non-empty box is dropped.
				if (mac.Length > 0)
				{
					mac = null;
				}
			}
			else
			{
				// Keeps only hex digits, so "00-1A-2B-3C-4D-5E" becomes 12 digits. Any length
				// other than 0 or 12 is rejected.
				mac = new string(this.macTextBox.Text.ToUpperInvariant().Where(i => (i >= '0' && i <= '9') || (i >= 'A' && i <= 'F')).ToArray());
				if (mac.Length != 0 && mac.Length != 12)
				{
					norveRio.wMessageBox.show(this, "MAC 주소가 올바르지 않습니다.", "MAC 주소 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.macTextBox.Focus();
					this.macTextBox.SelectAll();
					return;
				}
			}

			IPAddress addressIp;
			if (this.addressIpTextBox.IsReadOnly == true)
			{ // 여러 아이피를 대상으로 동일한 설정을 추가/변경하는 것을 의미하므로 업데이트 하지 않음.
				addressIp = null;
			}
			else
			{
				string addressIpStr = this.addressIpTextBox.Text?.Trim();
				if (string.IsNullOrEmpty(addressIpStr))
				{
					addressIpStr = "0.0.0.0";
				}
				// Only IPv4 is accepted; IPv6 text parses but fails the address-family check.
				if (IPAddress.TryParse(addressIpStr, out addressIp) == false || addressIp.AddressFamily != AddressFamily.InterNetwork)
				{
					norveRio.wMessageBox.show(this, "아이피 입력이 잘못되었습니다.", "아이피 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.addressIpTextBox.Focus();
					this.addressIpTextBox.SelectAll();
					return;
				}
				else
				{
					// 다시 출력하여 사용자가 0 같은 아이피를 입력하였을 때를 알려준다.
					this.addressIpTextBox.Text = addressIpStr = addressIp.ToString();
				}
			}
			uint addressIpUInt = wCommon.ipAddressToIpUInt(addressIp);

			IPAddress netmaskIp;
			if (this.netmaskIpTextBox.Text == "(다중 값)")
			{ // 여러 아이피를 대상으로 동일한 설정을 추가/변경하는 것을 의미하므로 업데이트 하지 않음.
				netmaskIp = null;
			}
			else
			{
				string netmaskIpStr = this.netmaskIpTextBox.Text?.Trim();
				if (string.IsNullOrEmpty(netmaskIpStr))
				{
					netmaskIpStr = "255.255.255.0";
				}
				if (IPAddress.TryParse(netmaskIpStr, out netmaskIp) == false || netmaskIp.AddressFamily != AddressFamily.InterNetwork)
				{
					norveRio.wMessageBox.show(this, "서브넷 마스크 입력이 잘못되었습니다.", "서브넷 마스크 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.netmaskIpTextBox.Focus();
					this.netmaskIpTextBox.SelectAll();
					return;
				}
				else
				{
					// 다시 출력하여 사용자가 0 같은 아이피를 입력하였을 때를 알려준다.
					this.netmaskIpTextBox.Text = netmaskIpStr = netmaskIp.ToString();
				}
			}

			IPAddress gatewayIp;
			if (this.gatewayIpTextBox.Text == "(다중 값)")
			{ // 여러 아이피를 대상으로 동일한 설정을 추가/변경하는 것을 의미하므로 업데이트 하지 않음.
				gatewayIp = null;
			}
			else
			{
				string gatewayIpStr = this.gatewayIpTextBox.Text?.Trim();
				if (string.IsNullOrEmpty(gatewayIpStr))
				{
					gatewayIpStr = "0.0.0.0";
				}
				if (IPAddress.TryParse(gatewayIpStr, out gatewayIp) == false || gatewayIp.AddressFamily != AddressFamily.InterNetwork)
				{
					norveRio.wMessageBox.show(this, "게이트웨이 입력이 잘못되었습니다.", "게이트웨이 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.gatewayIpTextBox.Focus();
					this.gatewayIpTextBox.SelectAll();
					return;
				}
				else
				{
					// 다시 출력하여 사용자가 0 같은 아이피를 입력하였을 때를 알려준다.
					this.gatewayIpTextBox.Text = gatewayIpStr = gatewayIp.ToString();
				}
			}

			IPAddress dnsIp1;
			if (this.dnsIp1TextBox.Text == "(다중 값)")
			{ // 여러 아이피를 대상으로 동일한 설정을 추가/변경하는 것을 의미하므로 업데이트 하지 않음.
				dnsIp1 = null;
			}
			else
			{
				string dnsIp1Str = this.dnsIp1TextBox.Text?.Trim();
				if (string.IsNullOrEmpty(dnsIp1Str))
				{
					dnsIp1Str = "0.0.0.0";
				}
				if (IPAddress.TryParse(dnsIp1Str, out dnsIp1) == false || dnsIp1.AddressFamily != AddressFamily.InterNetwork)
				{
					norveRio.wMessageBox.show(this, "DNS 1 입력이 잘못되었습니다.", "DNS 1 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.dnsIp1TextBox.Focus();
					this.dnsIp1TextBox.SelectAll();
					return;
				}
				else
				{
					// 다시 출력하여 사용자가 0 같은 아이피를 입력하였을 때를 알려준다.
					this.dnsIp1TextBox.Text = dnsIp1Str = dnsIp1.ToString();
				}
			}
			uint dnsIp1UInt = wCommon.ipAddressToIpUInt(dnsIp1);

			IPAddress dnsIp2;
			if (this.dnsIp2TextBox.Text == "(다중 값)")
			{ // 여러 아이피를 대상으로 동일한 설정을 추가/변경하는 것을 의미하므로 업데이트 하지 않음.
				dnsIp2 = null;
			}
			else
			{
				string dnsIp2Str = this.dnsIp2TextBox.Text?.Trim();
				if (string.IsNullOrEmpty(dnsIp2Str))
				{
					dnsIp2Str = "0.0.0.0";
				}
				if (IPAddress.TryParse(dnsIp2Str, out dnsIp2) == false || dnsIp2.AddressFamily != AddressFamily.InterNetwork)
				{
					norveRio.wMessageBox.show(this, "DNS 2 입력이 잘못되었습니다.", "DNS 2 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.dnsIp2TextBox.Focus();
					this.dnsIp2TextBox.SelectAll();
					return;
				}
				else
				{
					// 다시 출력하여 사용자가 0 같은 아이피를 입력하였을 때를 알려준다.
					this.dnsIp2TextBox.Text = dnsIp2Str = dnsIp2.ToString();
				}
			}
			// These numeric forms are what the Add and Modify branches store into each client's
			// DNS list.
			uint dnsIp2UInt = wCommon.ipAddressToIpUInt(dnsIp2);


			// Yields null for the no-server entry, "" for the placeholder, and a server id
			// otherwise.
			string primaryServerId = ((this.primaryServerComboBox.SelectedItem as ComboBoxItem)?.Tag as string);
			// Indexes are cast straight to the enums; the Modify branch filters out indexes past
			// the known values.
			PxeType pxeType = (PxeType)this.pxeTypeComboBox.SelectedIndex;
			int bootOrder = this.bootOrderComboBox.SelectedIndex;
			int bootOption = this.bootOptionComboBox.SelectedIndex;
			ConnectionType connectionType = (ConnectionType)this.connectionTypeComboBox.SelectedIndex;
			SsdVhdTransferType ssdVhdTransferType = (SsdVhdTransferType)this.ssdVhdTransferTypeComboBox.SelectedIndex;

			double? personalDiskSizeGB;
			if (this.personalDiskSizeTextBox.Text == "(다중 값)")
			{
				personalDiskSizeGB = null;
			}
			else
			{
				string personalDiskSizeGBStr = this.personalDiskSizeTextBox.Text?.Trim();
				if (string.IsNullOrEmpty(personalDiskSizeGBStr))
				{
					personalDiskSizeGBStr = "0";
				}
				// A fractional size such as 0.5 is accepted; negative or non-numeric text is
				// rejected.
				if (double.TryParse(personalDiskSizeGBStr, out double personalDiskSizeGB2) == false || personalDiskSizeGB2 < 0)
				{
					norveRio.wMessageBox.show(this, "개별 공간 크기 입력이 잘못되었습니다.", "개별 공간 크기 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					this.personalDiskSizeTextBox.Focus();
					this.personalDiskSizeTextBox.SelectAll();
					return;
				}
				else
				{
					personalDiskSizeGB = personalDiskSizeGB2;
				}
			}

			bool? isDisabled = (this.disableComboBox.SelectedIndex == 0 ? false : (this.disableComboBox.SelectedIndex == 1 ? true : null));
			bool? autoWol = (this.autoWolComboBox.SelectedIndex == 0 ? false : (this.autoWolComboBox.SelectedIndex == 1 ? true : null));
			bool? powerSavingMode = (this.powerSavingComboBox.SelectedIndex == 0 ? false : (this.powerSavingComboBox.SelectedIndex == 1 ? true : null));
			bool? driverIntelPep = (this.driverIntelPepComboBox.SelectedIndex == 0 ? false : (this.driverIntelPepComboBox.SelectedIndex == 1 ? true : null));

			List<DiskSetting> diskSettings = this.diskListView2.ItemsSource as List<DiskSetting>;
			// Clamps each RAM write-back size to between 0 and 4, so 6 becomes 4 and -1 becomes 0.
			// These are the dialog's own copies.
			foreach (DiskSetting diskSetting in diskSettings)
			{
				if (diskSetting.ramWritebackSizeGB < 0)
				{
					diskSetting.ramWritebackSizeGB = 0;
				}
				else if (diskSetting.ramWritebackSizeGB > 4)
				{
					diskSetting.ramWritebackSizeGB = 4;
				}
			}

			string autoRunCommand;
			if (this.commandTextBox.Text == "(다중 값)")
			{ // 여러 클라이언트 범위일 경우 commandTextBox.Text가 (다중 값)이면 변경하지 않는다는 의미.
				autoRunCommand = null;
			}
			else
			{
				// Trimmed and cut to MaxLength, then written back so the box shows exactly what
				// will be saved.
				autoRunCommand = this.commandTextBox.Text.Trim();
				if (autoRunCommand.Length > this.commandTextBox.MaxLength)
				{
					autoRunCommand = autoRunCommand.Substring(0, this.commandTextBox.MaxLength);
				}
				this.commandTextBox.Text = autoRunCommand;
			}

			int? monitor1Width = null;
			int? monitor1Height = null;
			// The 최대 label maps to -1 and 변경 안 함 maps to 0. Text such as "1920x1080" splits into
			// 1920 and 1080, and the placeholder leaves both null, meaning no change.
			string monitor1ResolutionStr = (this.monitor1ResolutionComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "최대")
			{
				monitor1Width = -1;
				monitor1Height = -1;
			}
			else if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor1Width = 0;
				monitor1Height = 0;
			}
			else if (monitor1ResolutionStr.IndexOf('x') >= 0)
			{
				string[] texts = monitor1ResolutionStr.Split('x');
				if (texts.Length == 2 && int.TryParse(texts[0], out int width) == true && int.TryParse(texts[1], out int height) == true)
				{
					monitor1Width = width;
					monitor1Height = height;
				}
			}

			int? monitor1Frequency = null;
			// The same local variable is reused for frequency, scale and the second monitor;
			// "144Hz" drops its last two characters and parses as 144.
			monitor1ResolutionStr = (this.monitor1FrequencyComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "최대")
			{
				monitor1Frequency = -1;
			}
			else if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor1Frequency = 0;
			}
			else if (monitor1ResolutionStr.IndexOf("Hz") >= 0 && int.TryParse(monitor1ResolutionStr.Substring(0, monitor1ResolutionStr.Length - 2), out int frequency))
			{
				monitor1Frequency = frequency;
			}

			int? monitor1Scale = null;
			// "125%" drops its last character and parses as 125; 변경 안 함 gives 0.
			monitor1ResolutionStr = (this.monitor1ScaleComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor1Scale = 0;
			}
			else if (monitor1ResolutionStr.IndexOf("%") >= 0 && int.TryParse(monitor1ResolutionStr.Substring(0, monitor1ResolutionStr.Length - 1), out int scale))
			{
				monitor1Scale = scale;
			}

			bool? monitor1IsPrimary = null;
			if (this.monitor1IsPrimaryComboBox.SelectedIndex == 0)
			{
				monitor1IsPrimary = false;
			}
			else if (this.monitor1IsPrimaryComboBox.SelectedIndex == 1)
			{
				monitor1IsPrimary = true;
			}

			// int.MinValue means "clear the position to null", while null means "leave it
			// unchanged". A primary monitor or an empty box gives MinValue, "-1920" gives -1920,
			// and the placeholder fails to parse and stays null.
			int? monitor1PositionX = null;
			int? monitor1PositionY = null;
			if (monitor1IsPrimary == true || this.monitor1PositionXTextBox.Text?.Trim().Length == 0)
			{
				monitor1PositionX = int.MinValue;
			}
			else if (int.TryParse(this.monitor1PositionXTextBox.Text?.Trim(), out int positionX))
			{
				monitor1PositionX = positionX;
			}
			if (monitor1IsPrimary == true || this.monitor1PositionYTextBox.Text?.Trim().Length == 0)
			{
				monitor1PositionY = int.MinValue;
			}
			else if (int.TryParse(this.monitor1PositionYTextBox.Text?.Trim(), out int positionY))
			{
				monitor1PositionY = positionY;
			}

			int? monitor1Rotation = null;
			// An index outside 0 to 4, such as -1 for no selection, leaves rotation null.
			if (this.monitor1RotationComboBox.SelectedIndex >= 0 && this.monitor1RotationComboBox.SelectedIndex <= 4)
			{
				monitor1Rotation = this.monitor1RotationComboBox.SelectedIndex;
			}


			int? monitor2Width = null;
			int? monitor2Height = null;
			monitor1ResolutionStr = (this.monitor2ResolutionComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "최대")
			{
				monitor2Width = -1;
				monitor2Height = -1;
			}
			else if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor2Width = 0;
				monitor2Height = 0;
			}
			else if (monitor1ResolutionStr.IndexOf('x') >= 0)
			{
				string[] texts = monitor1ResolutionStr.Split('x');
				if (texts.Length == 2 && int.TryParse(texts[0], out int width) == true && int.TryParse(texts[1], out int height) == true)
				{
					monitor2Width = width;
					monitor2Height = height;
				}
			}

			int? monitor2Frequency = null;
			monitor1ResolutionStr = (this.monitor2FrequencyComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "최대")
			{
				monitor2Frequency = -1;
			}
			else if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor2Frequency = 0;
			}
			else if (monitor1ResolutionStr.IndexOf("Hz") >= 0 && int.TryParse(monitor1ResolutionStr.Substring(0, monitor1ResolutionStr.Length - 2), out int frequency))
			{
				monitor2Frequency = frequency;
			}

			int? monitor2Scale = null;
			monitor1ResolutionStr = (this.monitor2ScaleComboBox.SelectedItem as ComboBoxItem)?.Content as string;
			if (monitor1ResolutionStr == "변경 안 함")
			{
				monitor2Scale = 0;
			}
			else if (monitor1ResolutionStr.IndexOf("%") >= 0 && int.TryParse(monitor1ResolutionStr.Substring(0, monitor1ResolutionStr.Length - 1), out int scale))
			{
				monitor2Scale = scale;
			}

			bool? monitor2IsPrimary = null;
			if (this.monitor2IsPrimaryComboBox.SelectedIndex == 0)
			{
				monitor2IsPrimary = false;
			}
			else if (this.monitor2IsPrimaryComboBox.SelectedIndex == 1)
			{
				monitor2IsPrimary = true;
			}

			int? monitor2PositionX = null;
			int? monitor2PositionY = null;
			if (monitor2IsPrimary == true || this.monitor2PositionXTextBox.Text?.Trim().Length == 0)
			{
				monitor2PositionX = int.MinValue;
			}
			else if (int.TryParse(this.monitor2PositionXTextBox.Text?.Trim(), out int positionX))
			{
				monitor2PositionX = positionX;
			}
			if (monitor2IsPrimary == true || this.monitor2PositionYTextBox.Text?.Trim().Length == 0)
			{
				monitor2PositionY = int.MinValue;
			}
			else if (int.TryParse(this.monitor2PositionYTextBox.Text?.Trim(), out int positionY))
			{
				monitor2PositionY = positionY;
			}

			int? monitor2Rotation = null;
			if (this.monitor2RotationComboBox.SelectedIndex >= 0 && this.monitor2RotationComboBox.SelectedIndex <= 4)
			{
				monitor2Rotation = this.monitor2RotationComboBox.SelectedIndex;
			}


			int? gpuScalingMode = null;
			// Any selection other than the placeholder is taken as its index.
			if ((this.gpuScalingModeComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuScalingMode = this.gpuScalingModeComboBox.SelectedIndex;
			}

			int? gpuScalingTarget = null;
			if ((this.gpuScalingTargetComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuScalingTarget = this.gpuScalingTargetComboBox.SelectedIndex;
			}

			int? gpuVerticalSync = null;
			if ((this.gpuVerticalSyncComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuVerticalSync = this.gpuVerticalSyncComboBox.SelectedIndex;
			}

			int? gpuGSync = null;
			if ((this.gpuGSyncComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuGSync = this.gpuGSyncComboBox.SelectedIndex;
			}

			int? gpuPhysxProcessor = null;
			if ((this.gpuPhysxProcessorComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuPhysxProcessor = this.gpuPhysxProcessorComboBox.SelectedIndex;
			}

			int? gpuPreferredPState = null;
			if ((this.gpuPreferredPStateComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuPreferredPState = this.gpuPreferredPStateComboBox.SelectedIndex;
			}

			int? gpuQualityEnhancements = null;
			if ((this.gpuQualityEnhancementsComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() != "(다중 값)")
			{
				gpuQualityEnhancements = this.gpuQualityEnhancementsComboBox.SelectedIndex;
			}


			// 추가의 경우 clients가 생성되어 있지 않으므로 먼저 생성하여 목록 윈도우에서 사용할 수 있도록 한다.
			switch (this.type)
			{
				case Type.Add:
					// A new list replaces the field so the caller can read the created clients
					// after the dialog closes.
					this.clients = new List<ObvaZa.Client>();
					for (int i = number1; i <= number2; i++)
					{
						ObvaZa.Client client = new ObvaZa.Client();
						if (i == number1)
						{
							// Only the first client of the range gets the typed MAC.
							client.mac = mac;
						}
						client.addressIp = addressIpUInt;
						if (addressIpUInt != 0x00000000)
						{
							addressIpUInt++;
						}
						client.netmaskIp = wCommon.ipAddressToIpUInt(netmaskIp);
						client.gatewayIp = wCommon.ipAddressToIpUInt(gatewayIp);
						client.dnsIp = new List<long>() { dnsIp1UInt, dnsIp2UInt };

						client.autoRunCommand = autoRunCommand;
						client.autoWol = autoWol.Value;
						client.bootOption = bootOption;
						client.connectionType = connectionType;
						// Each client receives its own copies, so the clients never share
						// DiskSetting objects.
						client.diskSettings = diskSettings.Select(j => j.copy())?.ToList();
						client.dontChangeBootOrder = (bootOrder == 0);
						client.driverIntelPep = driverIntelPep.Value;
						// Add mode has no placeholder items, so missing GPU values fall back to 0
						// and missing monitor sizes and frequencies to -1.
						client.gpuGSync = gpuGSync.GetValueOrDefault();
						client.gpuPhysxProcessor = gpuPhysxProcessor.GetValueOrDefault();
						client.gpuPreferredPState = gpuPreferredPState.GetValueOrDefault();
						client.gpuQualityEnhancements = gpuQualityEnhancements.GetValueOrDefault();
						client.gpuScalingMode = gpuScalingMode.GetValueOrDefault();
						client.gpuScalingTarget = gpuScalingTarget.GetValueOrDefault();
						client.gpuVerticalSync = gpuVerticalSync.GetValueOrDefault();
						if (groupName?.Length > 0)
						{
							client.groupName = groupName;
						}
						client.isDisabled = isDisabled.Value;
						client.isHostNameDisabled = isHostNameDisabled.Value;
						if (name?.Length > 0)
						{
							client.name = name;
						}
						client.monitor1Width = monitor1Width.GetValueOrDefault(-1);
						client.monitor1Height = monitor1Height.GetValueOrDefault(-1);
						client.monitor1Frequency = monitor1Frequency.GetValueOrDefault(-1);
						client.monitor1Scale = monitor1Scale.GetValueOrDefault();
						client.monitor1IsPrimary = monitor1IsPrimary.GetValueOrDefault();
						// The MinValue marker becomes a null position.
						client.monitor1PositionX = (monitor1PositionX == int.MinValue ? null : monitor1PositionX);
						client.monitor1PositionY = (monitor1PositionY == int.MinValue ? null : monitor1PositionY);
						client.monitor1Rotation = monitor1Rotation.GetValueOrDefault();
						client.monitor2Width = monitor2Width.GetValueOrDefault(-1);
						client.monitor2Height = monitor2Height.GetValueOrDefault(-1);
						client.monitor2Frequency = monitor2Frequency.GetValueOrDefault(-1);
						client.monitor2Scale = monitor2Scale.GetValueOrDefault();
						client.monitor2IsPrimary = monitor2IsPrimary.GetValueOrDefault();
						client.monitor2PositionX = (monitor2PositionX == int.MinValue ? null : monitor2PositionX);
						client.monitor2PositionY = (monitor2PositionY == int.MinValue ? null : monitor2PositionY);
						client.monitor2Rotation = monitor2Rotation.GetValueOrDefault();
						client.number = i;
						client.personalDiskSizeGB = personalDiskSizeGB.Value;
						client._primaryServerIdStr = primaryServerId;
						client.powerSavingMode = powerSavingMode.Value;
						client.pxeType = pxeType;
						client.ssdVhdTransferType = ssdVhdTransferType;
						
						this.clients.Add(client);
					}
					break;

				case Type.Modify:
					bool isChangedAddressIp = (this.clients[0].addressIp != addressIpUInt);
					foreach (ObvaZa.Client client in this.clients)
					{
						if (mac != null)
						{
							client.mac = mac;
						}

						if ((addressIp != null) && isChangedAddressIp)
						{
							client.addressIp = addressIpUInt;
							if (addressIpUInt != 0x00000000)
							{
								addressIpUInt++;
							}
						}

						if (netmaskIp != null)
						{
							client.netmaskIp = wCommon.ipAddressToIpUInt(netmaskIp);
						}
						if (gatewayIp != null)
						{
							client.gatewayIp = wCommon.ipAddressToIpUInt(gatewayIp);
						}
						// Ensures two slots exist so the index writes below stay in range.
						if (client.dnsIp == null)
						{
							client.dnsIp = new List<long>(2);
						}
						while (client.dnsIp.Count < 2)
						{
							client.dnsIp.Add(0);
						}
						if (dnsIp1 != null)
						{
							client.dnsIp[0] = dnsIp1UInt;
						}
						if (dnsIp2 != null)
						{
							client.dnsIp[1] = dnsIp2UInt;
						}

						if (autoWol.HasValue == true)
						{
							client.autoWol = autoWol.Value;
						}
						if (autoRunCommand != null)
						{
							client.autoRunCommand = autoRunCommand;
						}
						// These range checks drop out-of-range indexes, such as an appended
						// placeholder item, so those fields stay unchanged.
						if (bootOption >= 0 && bootOption <= 1)
						{
							client.bootOption = bootOption;
						}
						if (bootOrder >= 0 && bootOrder <= 1)
						{
							client.dontChangeBootOrder = (bootOrder == 0);
						}
						if ((int)connectionType < 2)
						{
							client.connectionType = connectionType;
						}
						// Disk settings are overwritten only when the grid is visible, either
						// because all clients matched or because the user revealed it.
						if (this.diskGrid.Visibility == Visibility.Visible)
						{
							client.diskSettings = diskSettings.Select(j => j.copy())?.ToList();
						}
						if (driverIntelPep.HasValue == true)
						{
							client.driverIntelPep = driverIntelPep.Value;
						}
						if (gpuGSync.HasValue == true)
						{
							client.gpuGSync = gpuGSync.Value;
						}
						if (gpuPhysxProcessor.HasValue == true)
						{
							client.gpuPhysxProcessor = gpuPhysxProcessor.Value;
						}
						if (gpuPreferredPState.HasValue == true)
						{
							client.gpuPreferredPState = gpuPreferredPState.Value;
						}
						if (gpuQualityEnhancements.HasValue == true)
						{
							client.gpuQualityEnhancements = gpuQualityEnhancements.Value;
						}
						if (gpuScalingMode.HasValue == true)
						{
							client.gpuScalingMode = gpuScalingMode.Value;
						}
						if (gpuScalingTarget.HasValue == true)
						{
							client.gpuScalingTarget = gpuScalingTarget.Value;
						}
						if (gpuVerticalSync.HasValue == true)
						{
							client.gpuVerticalSync = gpuVerticalSync.Value;
						}
						if (groupName != null)
						{
							client.groupName = (groupName.Length > 0 ? groupName : null);
						}
						if (isDisabled.HasValue == true)
						{
							client.isDisabled = isDisabled.Value;
						}
						if (isHostNameDisabled.HasValue == true)
						{
							client.isHostNameDisabled = isHostNameDisabled.Value;
						}
						if (monitor1Width.HasValue == true)
						{
							client.monitor1Width = monitor1Width.Value;
						}
						if (monitor1Height.HasValue == true)
						{
							client.monitor1Height = monitor1Height.Value;
						}
						if (monitor1Frequency.HasValue == true)
						{
							client.monitor1Frequency = monitor1Frequency.Value;
						}
						if (monitor1Scale.HasValue == true)
						{
							client.monitor1Scale = monitor1Scale.Value;
						}
						if (monitor1IsPrimary.HasValue == true)
						{
							client.monitor1IsPrimary = monitor1IsPrimary.Value;
						}
						if (monitor1PositionX.HasValue == true)
						{
							client.monitor1PositionX = (monitor1PositionX == int.MinValue ? null : monitor1PositionX);
						}
						if (monitor1PositionY.HasValue == true)
						{
							client.monitor1PositionY = (monitor1PositionY == int.MinValue ? null : monitor1PositionY);
						}
						if (monitor1Rotation.HasValue == true)
						{
							client.monitor1Rotation = monitor1Rotation.Value;
						}
						if (monitor2Width.HasValue == true)
						{
							client.monitor2Width = monitor2Width.Value;
						}
						if (monitor2Height.HasValue == true)
						{
							client.monitor2Height = monitor2Height.Value;
						}
						if (monitor2Frequency.HasValue == true)
						{
							client.monitor2Frequency = monitor2Frequency.Value;
						}
						if (monitor2Scale.HasValue == true)
						{
							client.monitor2Scale = monitor2Scale.Value;
						}
						if (monitor2IsPrimary.HasValue == true)
						{
							client.monitor2IsPrimary = monitor2IsPrimary.Value;
						}
						if (monitor2PositionX.HasValue == true)
						{
							client.monitor2PositionX = (monitor2PositionX == int.MinValue ? null : monitor2PositionX);
						}
						if (monitor2PositionY.HasValue == true)
						{
							client.monitor2PositionY = (monitor2PositionY == int.MinValue ? null : monitor2PositionY);
						}
						if (monitor2Rotation.HasValue == true)
						{
							client.monitor2Rotation = monitor2Rotation.Value;
						}
						if (name != null)
						{
							client.name = (name.Length > 0 ? name : null);
						}
						// number1 of -1, from the placeholder, leaves each number unchanged.
						if (number1 == 0)
						{
							client.number = number1; // 여러 고객이어도 시작 번호가 0으로 설정되면 일괄적으로 0을 사용한다.
						}
						else if (number1 > 0)
						{ // number1부터 순차적으로 할당한다.
							client.number = number1++;
						}
						if (personalDiskSizeGB.HasValue == true)
						{
							client.personalDiskSizeGB = personalDiskSizeGB.Value;
						}
						// An empty id, from the placeholder, keeps each client's current server;
						// null from the no-server entry clears it.
						client._primaryServerIdStr = (primaryServerId != "" ? primaryServerId : client._primaryServerId);
						if (powerSavingMode.HasValue == true)
						{
							client.powerSavingMode = powerSavingMode.Value;
						}
						if ((int)pxeType < 4)
						{
							client.pxeType = pxeType;
						}
						if ((int)ssdVhdTransferType < 3)
						{
							client.ssdVhdTransferType = ssdVhdTransferType;
						}
					}
					break;
			}
			

			// Disabling groupBox also makes Window_Closing refuse to close the window until the
			// request returns.
			this.groupBox.IsEnabled = false;
			this.diskListView1.IsEnabled = false;
			this.diskAddButton.IsEnabled = false;
			this.diskRemoveButton.IsEnabled = false;
			this.diskListView2.IsEnabled = false;
			this.okButton.IsEnabled = false;
			this.cancelButton.IsEnabled = false;
			// Add sends only the new clients; Modify sends the store's entire client list rather
			// than only the edited ones.
			wHttpClientContext context = await ClientWindow.request(this.store._id, this.type == Type.Add ? this.clients : this.store.clients, this.type);
			this.groupBox.IsEnabled = true;
			this.diskListView1.IsEnabled = true;
			this.diskAddButton.IsEnabled = true;
			this.diskRemoveButton.IsEnabled = true;
			this.diskListView2.IsEnabled = true;
			this.okButton.IsEnabled = true;
			this.cancelButton.IsEnabled = true;
			// On failure the dialog stays open with its controls re-enabled. Values already
			// written into the client objects remain in place.
			if (context.responseStatusCode != HttpStatusCode.OK)
			{
				norveRio.wMessageBox.show(this, string.Format("{0}을 실패하였습니다. ({1})", this.typeToString, context.responseStatusCode), this.typeToString + " 실패", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Setting DialogResult closes the dialog and reports success to ShowDialog.
			this.DialogResult = true;
		}

		/// <summary>
		/// Static so the request can be sent without an open dialog. Each client is projected onto
		/// the field names sent to the server, and fields not shown in the dialog pass through
		/// unchanged. DNS entries equal to 0 are removed, so [0, x] is sent as [x]. Only the key
		/// and write-back size of each disk setting are sent.
		/// </summary>
		public static async Task<norveRio.wHttpClientContext> request(string _storeId, List<ObvaZa.Client> clients, ClientWindow.Type type)
		{
			var clientList = clients?.Select(i => new
			{
				mac = i.mac,

				addressIp = i.addressIp,
				netmaskIp = i.netmaskIp,
				gatewayIp = i.gatewayIp,
				dnsIp = i.dnsIp?.Where(j => j != 0x00000000),

				autoRunCommand = i.autoRunCommand,
				autoWol = i.autoWol,
				bootOption = i.bootOption, // 0 ~ 1
				connectionType = i.connectionType,

				debuggerType = i.debuggerType,
				debugNetBusParams = i.debugNetBusParams,
				debugNetHostIp = i.debugNetHostIp,
				debugNetPort = i.debugNetPort,
				debugNetKey = i.debugNetKey,
				debugSerialComPort = i.debugSerialComPort,
				debugUsbTargetName = i.debugUsbTargetName,
				debugUsbBusParams = i.debugUsbBusParams,

				diskSettings = i.diskSettings?.Select(j => new
				{
					diskKey = j.diskKey,
					ramWritebackSizeGB = j.ramWritebackSizeGB,
				}),
				dontChangeBootOrder = i.dontChangeBootOrder,
				driverIntelPep = i.driverIntelPep,

				gpuGSync = i.gpuGSync,
				gpuPhysxProcessor = i.gpuPhysxProcessor,
				gpuPreferredPState = i.gpuPreferredPState,
				gpuQualityEnhancements = i.gpuQualityEnhancements,
				gpuScalingMode = i.gpuScalingMode,
				gpuScalingTarget = i.gpuScalingTarget,
				gpuVerticalSync = i.gpuVerticalSync,

				groupName = i.groupName,
				isDisabled = i.isDisabled,
				isHostNameDisabled = i.isHostNameDisabled,
				isPermanent = i.isPermanent,

				monitor1Width = i.monitor1Width,
				monitor1Height = i.monitor1Height,
				monitor1Frequency = i.monitor1Frequency,
				monitor1IsPrimary = i.monitor1IsPrimary,
				monitor1PositionX = i.monitor1PositionX,
				monitor1PositionY = i.monitor1PositionY,
				monitor1Rotation = i.monitor1Rotation, // 0 ~ 4
				monitor1Scale = i.monitor1Scale,

				monitor2Width = i.monitor2Width,
				monitor2Height = i.monitor2Height,
				monitor2Frequency = i.monitor2Frequency,
				monitor2Scale = i.monitor2Scale,
				monitor2IsPrimary = i.monitor2IsPrimary,
				monitor2PositionX = i.monitor2PositionX,
				monitor2PositionY = i.monitor2PositionY,
				monitor2Rotation = i.monitor2Rotation, // 0 ~ 4

				name = i.name,
				number = i.number,
				personalDiskSizeGB = i.personalDiskSizeGB,
				powerSavingMode = i.powerSavingMode,

				_primaryServerId = i._primaryServerIdStr,
				pxeType = i.pxeType, // 0 ~ 3
				ssdVhdTransferType = i.ssdVhdTransferType, // 0 ~ 2
			});

			// The client list is wrapped under a single "clients" property.
			string requestContent = norveRio.wJson.serializeJsonToString(new { clients = clientList });

			// The JSON is UTF-8 encoded and gzip-compressed before sending, with a timeout value
			// of 10000.
			var context = new norveRio.wHttpClientContext()
			{
				requestContent = wCommon.compressGZip(Encoding.UTF8.GetBytes(requestContent), 0, -1),
				requestContentType = "application/json",
				requestTimeout = 10000,
			};
			// Sends the app's auth value, the manager socket id (null when there is no manager),
			// the store id and the enum name "Add" or "Modify".
			context.addRequestHeader("__auth", App.auth);
			context.addRequestHeader("__socketId", App.wmscManager?.getSocketIdAsHexString());
			context.addRequestHeader("__storeId", _storeId);
			context.addRequestHeader("__type", type.ToString());
			// Awaits the call and returns the context, whose responseStatusCode the caller checks.
			await wHttpClient.request("http", App.domainSet, "/Manager/ClientAddModify", null, context);
			return context;
		}
	}
}
