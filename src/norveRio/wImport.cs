namespace norveRio {
	using System;
	using System.Runtime.InteropServices;

	public static class wImport {
		/// <summary>
		/// Passed as iModeNum to EnumDisplaySettingsW to get the mode now in use instead of one
		/// entry of the mode list.
		/// </summary>
		public const int ENUM_CURRENT_SETTINGS = -1;

		/// <summary>
		/// The values of the Win32 DISPLAY_DEVICE state flags. One device can carry several at
		/// once, so test bits and don't compare for equality.
		/// </summary>
		[Flags]
		public enum DISPLAY_DEVICE_STATE_FLAG : int {
			ACTIVE = 0x00000001,
			MULTI_DRIVER = 0x00000002,
			PRIMARY_DEVICE = 0x00000004,
			MIRRORING_DRIVER = 0x00000008,
			VGA_COMPATIBLE = 0x00000010,
			REMOVABLE = 0x00000020,
			DISCONNECT = 0x02000000,
			REMOTE = 0x04000000,
			MODESPRUNED = 0x08000000,
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DISPLAY_DEVICEW {
			/// <summary>
			/// Must hold the struct's marshalled size before EnumDisplayDevicesW is called, or the
			/// call fails.
			/// </summary>
			public int cb;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string DeviceName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceString;
			public DISPLAY_DEVICE_STATE_FLAG StateFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string DeviceKey;
		}

		// The display form of DEVMODEW (220 bytes); sorted like wDisplay.Resolution, largest first.
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEVMODE : IComparable<DEVMODE> {
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			/// <summary>
			/// Must hold the struct's size before EnumDisplaySettingsW or ChangeDisplaySettingsExW
			/// is called. The field layout above keeps the display members in place of the printer
			/// ones, so the size stays 220.
			/// </summary>
			public short dmSize;
			public short dmDriverExtra;
			public int dmFields;
			public int dmPositionX;
			public int dmPositionY;
			public int dmDisplayOrientation;
			public int dmDisplayFixedOutput;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmFormName;
			public short dmLogPixels;
			public int dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;

			/// <summary>
			/// Only width, height, bits and frequency take part, so two modes that differ only in
			/// other fields compare as equal. Going through wDisplay.Resolution keeps both types in
			/// the same order.
			/// </summary>
			public int CompareTo(DEVMODE that) {
				return new wDisplay.Resolution {width = this.dmPelsWidth, height = this.dmPelsHeight, bits = this.dmBitsPerPel, frequency = this.dmDisplayFrequency}
					.CompareTo(new wDisplay.Resolution {width = that.dmPelsWidth, height = that.dmPelsHeight, bits = that.dmBitsPerPel, frequency = that.dmDisplayFrequency});
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT {
			public int x;
			public int y;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT {
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct MONITORINFOEXW {
			/// <summary>
			/// Must hold the size of MONITORINFOEXW, not of MONITORINFO, or GetMonitorInfoW leaves
			/// szDevice unfilled.
			/// </summary>
			public int cbSize;
			public RECT rcMonitor;
			public RECT rcWork;
			public uint dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string szDevice;
		}

		/// <summary>
		/// Returns false once iDevNum is past the last device, so callers count up from 0 until it
		/// fails.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern bool EnumDisplayDevicesW(string lpDevice, int iDevNum, ref DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern bool EnumDisplaySettingsW(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

		[DllImport("user32.dll")]
		public static extern uint GetDpiForSystem();

		/// <summary>
		/// dwFlags chooses what comes back when the point lies on no monitor: null or the nearest
		/// or primary monitor.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEXW lpmi);

		/// <summary>
		/// Returns 0 (DISP_CHANGE_SUCCESSFUL) on success and negative codes on failure. 1 means the
		/// change needs a restart.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern int ChangeDisplaySettingsExW(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);
	}
}
