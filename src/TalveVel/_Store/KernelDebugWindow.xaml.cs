/*
 * Edits a client's kernel debugger settings and saves them through a modify request. On load the
 * fields are filled from the client, with zero numbers shown as blanks, and the type box enables
 * only the fields of the chosen transport. OK validates the fields for that transport, writes them
 * to the client and clears every other transport's fields. It then disables the form and awaits
 * ClientWindow.request; a status other than OK shows an error and keeps the window open, while OK
 * closes it with DialogResult true. Closing is refused while the request runs.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// KernelDebugWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class KernelDebugWindow : Window
	{
		public Client client;

		/// <summary>
		/// Set in Window_Loaded. Until then typeComboBox_SelectionChanged returns at once, so
		/// selection events raised during loading leave the fields alone.
		/// </summary>
		public bool isLoaded;
		public Store store;

		public KernelDebugWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			isLoaded = true;
			// Applies the enabling for the box's initial index. Setting SelectedIndex below raises
			// SelectionChanged again if the index actually changes.
			typeComboBox_SelectionChanged(null, null);
			typeComboBox.Focus();

			// The combo index and DebuggerType are used interchangeably here and in
			// okButton_Click, so the box's items must stay in the enum's order.
			typeComboBox.SelectedIndex = (int)client.debuggerType;
			// Zero means unset and is left blank. This matches okButton_Click, which stores 0 for
			// an empty port.
			if (client.debugNetHostIp != 0) netHostIpTextBox.Text = wCommon.ipUIntToString((uint)client.debugNetHostIp);
			if (client.debugNetPort != 0) netPortTextBox.Text = client.debugNetPort.ToString();
			netKeyTextBox.Text = client.debugNetKey;
			netBusParamTextBox.Text = client.debugNetBusParams;
			if (client.debugSerialComPort != 0) serialComPortTextBox.Text = client.debugSerialComPort.ToString();
			usbTargetNameTextBox.Text = client.debugUsbTargetName;
			usbBusParamTextBox.Text = client.debugUsbBusParams;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The group box is disabled only while okButton_Click awaits its request, so this
			// blocks closing in the middle of a request.
			if (!groupBox.IsEnabled)
			{
				wMessageBox.show(this, "현재 수정 요청중입니다.", "수정 요청중", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				e.Cancel = true;
			}
		}

		private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!isLoaded) return;

			switch (typeComboBox.SelectedIndex)
			{
				case 0://None
					netHostIpTextBox.IsEnabled = false;
					netPortTextBox.IsEnabled = false;
					netKeyTextBox.IsEnabled = false;
					netBusParamTextBox.IsEnabled = false;
					serialComPortTextBox.IsEnabled = false;
					usbTargetNameTextBox.IsEnabled = false;
					usbBusParamTextBox.IsEnabled = false;
					break;
				case 1://Net
					netHostIpTextBox.IsEnabled = true;
					netPortTextBox.IsEnabled = true;
					netKeyTextBox.IsEnabled = true;
					netBusParamTextBox.IsEnabled = true;
					serialComPortTextBox.IsEnabled = false;
					usbTargetNameTextBox.IsEnabled = false;
					usbBusParamTextBox.IsEnabled = false;
					break;
				case 2://Serial
					netHostIpTextBox.IsEnabled = false;
					netPortTextBox.IsEnabled = false;
					netKeyTextBox.IsEnabled = false;
					netBusParamTextBox.IsEnabled = false;
					serialComPortTextBox.IsEnabled = true;
					usbTargetNameTextBox.IsEnabled = false;
					usbBusParamTextBox.IsEnabled = false;
					break;
				case 3://Usb
					netHostIpTextBox.IsEnabled = false;
					netPortTextBox.IsEnabled = false;
					netKeyTextBox.IsEnabled = false;
					netBusParamTextBox.IsEnabled = false;
					serialComPortTextBox.IsEnabled = false;
					usbTargetNameTextBox.IsEnabled = true;
					usbBusParamTextBox.IsEnabled = true;
					break;
			}
		}

		private async void okButton_Click(object sender, RoutedEventArgs e)
		{
			okButton.Focus();

			switch ((DebuggerType)typeComboBox.SelectedIndex)
			{
				case DebuggerType.Net:
					//호스트 아이피
					string hostIpString = netHostIpTextBox.Text?.Trim();
					// An empty host IP is accepted as 0.0.0.0. Only IPv4 addresses pass the check
					// below.
					if (string.IsNullOrEmpty(hostIpString)) hostIpString = "0.0.0.0";

					if (!System.Net.IPAddress.TryParse(hostIpString, out var hostIpAddress) || hostIpAddress.AddressFamily != AddressFamily.InterNetwork)
					{
						wMessageBox.show(this, "아이피 입력이 잘못되었습니다.", "아이피 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						netHostIpTextBox.Focus();
						netHostIpTextBox.SelectAll();
						return;
					}

					// The parsed address is written back, so the box shows the normalized form
					// that the client will store.
					netHostIpTextBox.Text = hostIpString = hostIpAddress.ToString();

					uint hostIpUInt = wCommon.ipAddressToIpUInt(hostIpAddress);

					//포트
					string portString = netPortTextBox.Text?.Trim();
					if (string.IsNullOrEmpty(portString)) portString = "0";

					// Parsing as ushort limits the port to 0–65535. An empty box becomes 0, and
					// input such as "08080" is shown back as "8080".
					if (!ushort.TryParse(portString, out var portUh))
					{
						wMessageBox.show(this, "포트 입력이 잘못되었습니다.", "포트 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						netPortTextBox.Focus();
						netPortTextBox.SelectAll();
						return;
					}

					netPortTextBox.Text = portString = portUh.ToString();

					//키
					string keyString = netKeyTextBox.Text?.Trim();
					// An empty key is allowed; otherwise it must split into exactly four
					// dot-separated parts, so "a.b.c.d" passes and "a.b.c" fails.
					if (keyString.Length != 0 && keyString.Split('.').Length != 4)
					{
						wMessageBox.show(this, "키 입력이 잘못되었습니다.", "키 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						netKeyTextBox.Focus();
						netKeyTextBox.SelectAll();
						return;
					}

					netKeyTextBox.Text = keyString;

					//버스
					string busParamString = netBusParamTextBox.Text?.Trim();
					// Bus parameters, when given, need exactly three dot-separated parts. An empty
					// value is stored as null below.
					if (busParamString.Length != 0 && busParamString.Split('.').Length != 3)
					{
						wMessageBox.show(this, "버스 파라미터 입력이 잘못되었습니다.", "버스 파라미터 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						netBusParamTextBox.Focus();
						netBusParamTextBox.SelectAll();
						return;
					}

					netBusParamTextBox.Text = busParamString;


					// Every other transport's fields are reset, so the client keeps settings for
					// only one debugger type.
					client.debuggerType = (DebuggerType)typeComboBox.SelectedIndex;
					client.debugNetHostIp = hostIpUInt;
					client.debugNetPort = portUh;
					client.debugNetKey = keyString;
					client.debugNetBusParams = busParamString.Length == 0 ? null : busParamString;
					client.debugSerialComPort = 0;
					client.debugUsbTargetName = null;
					client.debugUsbBusParams = null;
					break;

				case DebuggerType.Serial:
					//콤 포트
					string comString = serialComPortTextBox.Text?.Trim();
					if (string.IsNullOrEmpty(comString)) comString = "0";

					// Only COM ports 1 to 9 pass. An empty box becomes 0 and is rejected, so a
					// serial setup always has a port.
					if (!int.TryParse(comString, out var com) || com <= 0 || com >= 10)
					{
						wMessageBox.show(this, "콤 포트 입력이 잘못되었습니다.", "콤 포트 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						serialComPortTextBox.Focus();
						serialComPortTextBox.SelectAll();
						return;
					}

					serialComPortTextBox.Text = comString = com.ToString();


					client.debuggerType = (DebuggerType)typeComboBox.SelectedIndex;
					client.debugNetHostIp = 0;
					client.debugNetPort = 0;
					client.debugNetKey = null;
					client.debugNetBusParams = null;
					client.debugSerialComPort = com;
					client.debugUsbTargetName = null;
					client.debugUsbBusParams = null;
					break;

				case DebuggerType.Usb:
					//타겟 이름
					string targetNameString = usbTargetNameTextBox.Text?.Trim();
					// A target name is refused if it contains "debug" in any letter case. An empty
					// name passes.
					if (targetNameString.Length != 0 && targetNameString.ToLowerInvariant().Contains("debug"))
					{
						wMessageBox.show(this, "타겟 이름 입력이 잘못되었습니다.", "타겟 이름 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						usbTargetNameTextBox.Focus();
						usbTargetNameTextBox.SelectAll();
						return;
					}

					usbTargetNameTextBox.Text = targetNameString;

					//버스
					string usbBusParamString = usbBusParamTextBox.Text?.Trim();
					if (usbBusParamString.Length != 0 && usbBusParamString.Split('.').Length != 3)
					{
						wMessageBox.show(this, "버스 파라미터 입력이 잘못되었습니다.", "버스 파라미터 입력 확인", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						usbBusParamTextBox.Focus();
						usbBusParamTextBox.SelectAll();
						return;
					}

					usbBusParamTextBox.Text = usbBusParamString;


					client.debuggerType = (DebuggerType)typeComboBox.SelectedIndex;
					client.debugNetHostIp = 0;
					client.debugNetPort = 0;
					client.debugNetKey = null;
					client.debugNetBusParams = null;
					client.debugSerialComPort = 0;
					client.debugUsbTargetName = targetNameString;
					// Unlike the Net case, an empty USB bus parameter is stored as an empty string
					// rather than null.
					client.debugUsbBusParams = usbBusParamString;
					break;

				default:
					// Covers None and any other index, clearing every debugger field.
					client.debuggerType = (DebuggerType)typeComboBox.SelectedIndex;
					client.debugNetHostIp = 0;
					client.debugNetPort = 0;
					client.debugNetKey = null;
					client.debugNetBusParams = null;
					client.debugSerialComPort = 0;
					client.debugUsbTargetName = null;
					client.debugUsbBusParams = null;
					break;
			}

			// Disabling every input prevents a second submit while the request is pending.
			groupBox.IsEnabled = false;
			okButton.IsEnabled = false;
			cancelButton.IsEnabled = false;

			var context = await ClientWindow.request(store._id, store.clients, ClientWindow.Type.Modify);

			groupBox.IsEnabled = true;
			okButton.IsEnabled = true;
			cancelButton.IsEnabled = true;

			// On failure the window stays open with the edited values, so the user can retry or
			// cancel.
			if (context.responseStatusCode != System.Net.HttpStatusCode.OK)
			{
				wMessageBox.show(this, $"수정을 실패하였습니다. ({context.responseStatusCode})", "수정 실패", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			DialogResult = true;
		}
	}
}
