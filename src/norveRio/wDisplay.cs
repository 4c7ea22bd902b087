/*
 * Lists the active display adapters and the monitors attached to them through the Win32
 * display-device calls. For each monitor it records the modes it supports, its current mode, its
 * desktop bounds, a scaling ratio and a derived DPI figure. It also links each monitor to registry
 * records gathered from the Enum\DISPLAY and DeviceClasses keys. createDevMode builds or edits a
 * DEVMODE for a requested size, refresh rate, position or orientation, and set hands that DEVMODE
 * to ChangeDisplaySettingsExW for one adapter.
 */
namespace norveRio {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;

	public class wDisplay {
		public class Adapter {
			public string deviceId;
			public string deviceKey;
			public string deviceName;
			public string deviceString;
			public int index;
			/// <summary>
			/// Filled by getAdapters in the order EnumDisplayDevicesW reports monitors.
			/// </summary>
			public List<Monitor> monitors;
			public wImport.DISPLAY_DEVICE_STATE_FLAG stateFlags;
			/// <summary>
			/// True when the adapter's state flags include PRIMARY_DEVICE.
			/// </summary>
			public bool isPrimary => this.stateFlags.HasFlag(wImport.DISPLAY_DEVICE_STATE_FLAG.PRIMARY_DEVICE);

			public override string ToString() {
				return $"{this.deviceString} ({this.deviceName}) @{this.monitors.Count}";
			}
		}

		public class Monitor {
			public Adapter adapter;
			public Rectangle bounds;
			public string deviceId;
			public string deviceKey;
			public string deviceName;
			public string deviceString;
			public wImport.DEVMODE devModeCurrent;
			public List<wImport.DEVMODE> devModes;
			public int index;
			/// <summary>
			/// Stays 0 unless the bounds are non-empty, a monitor handle is found and the scaling
			/// ratio is positive. ToString multiplies it by 100 to show a percentage.
			/// </summary>
			public float realDpi;
			/// <summary>
			/// Null when no registry record has a classKey that matches this monitor's deviceKey.
			/// </summary>
			public RegKey regKey;
			/// <summary>
			/// The width of the monitor rectangle divided by the current mode's pixel width, or 0
			/// if that lookup failed.
			/// </summary>
			public float scalingRatio;
			public wImport.DISPLAY_DEVICE_STATE_FLAG stateFlags;

			public override string ToString() {
				return $"{this.deviceString} ({this.devModeCurrent.dmPelsWidth}x{this.devModeCurrent.dmPelsHeight} {this.devModeCurrent.dmDisplayFrequency}hz {this.realDpi * 100:N0}%) @{this.devModes?.Count ?? 0}";
			}
		}

		public class RegKey {
			public string classKey;
			public string deviceClassKey;
			public string enumKey;
		}

		public class Resolution : IComparable<Resolution> {
			public int width;
			public int height;
			public int bits;
			public int frequency;

			/// <summary>
			/// Sorts larger values first, comparing width, then height, then bits, then frequency.
			/// For example, 2560x1440 comes before 1920x1080, and 0 is returned only when all four
			/// fields are equal.
			/// </summary>
			public int CompareTo(Resolution that) {
				return (this.width > that.width) ? -1 : (this.width < that.width) ? 1
					: (this.height > that.height) ? -1 : (this.height < that.height) ? 1
					: (this.bits > that.bits) ? -1 : (this.bits < that.bits) ? 1
					: (this.frequency > that.frequency) ? -1 : (this.frequency < that.frequency) ? 1
					: 0;
			}

			public override string ToString() {
				return $"{width}x{height}x{bits} {frequency}hz";
			}
		}

		/// <summary>
		/// Walks adapter indexes until EnumDisplayDevicesW fails and skips adapters without the
		/// ACTIVE flag, while index keeps the raw enumeration position. The registry records and
		/// the system DPI are read once, before the loop.
		/// </summary>
		public static List<Adapter> getAdapters() {
			var dpi = wImport.GetDpiForSystem();
			var regKeys = getRegKeys();
			var adapters = new List<Adapter>();
			for (int a = 0; ; a++) {
				// cb has to hold the structure size before each call, so a fresh structure is
				// built on every pass.
				var adapterInfo = new wImport.DISPLAY_DEVICEW {cb = (short)Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW))};
				if (!wImport.EnumDisplayDevicesW(null, a, ref adapterInfo, 0)) {
					break;
				}
				if (adapterInfo.StateFlags.HasFlag(wImport.DISPLAY_DEVICE_STATE_FLAG.ACTIVE)) {
					var adapter = new Adapter() {
						deviceId = adapterInfo.DeviceID,
						deviceKey = adapterInfo.DeviceKey,
						deviceName = adapterInfo.DeviceName,
						deviceString = adapterInfo.DeviceString,
						index = a,
						monitors = new List<Monitor>(),
						stateFlags = adapterInfo.StateFlags,
					};
					adapters.Add(adapter);
					for (int m = 0; ; ++m) {
						var monitorInfo = new wImport.DISPLAY_DEVICEW {cb = (short)Marshal.SizeOf(typeof(wImport.DISPLAY_DEVICEW))};
						// Passing the adapter's device name enumerates that adapter's monitors,
						// with m as the monitor index.
						if (!wImport.EnumDisplayDevicesW(adapter.deviceName, m, ref monitorInfo, 0)) {
							break;
						}
						var monitor = new Monitor() {
							adapter = adapter,
							deviceId = monitorInfo.DeviceID,
							deviceKey = monitorInfo.DeviceKey,
							deviceName = monitorInfo.DeviceName,
							deviceString = monitorInfo.DeviceString,
							devModes = new List<wImport.DEVMODE>(),
							index = m,
							stateFlags = monitorInfo.StateFlags,
						};
						adapter.monitors.Add(monitor);
						// Cuts deviceKey down so that it begins at "Class\", the same shape
						// getRegKeys uses. For example, "...\Control\Class\X\0001" becomes
						// "Class\X\0001". When the marker is absent, classKey is null.
						int classStartIndex = monitor.deviceKey.IndexOf(@"\Class\");
						string classKey = (classStartIndex >= 0) ? monitor.deviceKey.Substring(classStartIndex + 1) : null;
						monitor.regKey = regKeys.Find(k => k.classKey == classKey);
						// DEVMODE list
						for (int d = 0; ; ++d) {
							var devMode = new wImport.DEVMODE() {
								dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE)),
							};
							// Modes are read through the adapter's device name, not the monitor's,
							// and indexes are read until the call fails.
							if (!wImport.EnumDisplaySettingsW(adapter.deviceName, d, ref devMode)) {
								break;
							}
							// Modes below 60 Hz are left out of devModes.
							if (devMode.dmDisplayFrequency >= 60) {
								monitor.devModes.Add(devMode);
							}
						}
						// Uses the default comparer for DEVMODE.
						monitor.devModes.Sort();
						// Current
						monitor.devModeCurrent = new wImport.DEVMODE() {
							dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE)),
						};
						// The return value is ignored. If the call fails, devModeCurrent keeps
						// zero sizes, the bounds come out empty and the DPI step below is skipped.
						wImport.EnumDisplaySettingsW(adapter.deviceName, wImport.ENUM_CURRENT_SETTINGS, ref monitor.devModeCurrent);
						monitor.bounds = new Rectangle() {
							X = monitor.devModeCurrent.dmPositionX,
							Y = monitor.devModeCurrent.dmPositionY,
							Width = monitor.devModeCurrent.dmPelsWidth,
							Height = monitor.devModeCurrent.dmPelsHeight,
						};
						var b = monitor.bounds;
						if (b.Width > 0 && b.Height > 0) {
							// Looks up the monitor that contains the centre of the bounds. For
							// example, X=1920, Y=0, W=2560, H=1440 gives the point (3200, 720). A
							// zero handle means no monitor was found.
							var hMonitor = wImport.MonitorFromPoint(new wImport.POINT() {x = b.X + b.Width / 2, y = b.Y + b.Height / 2}, 0);
							if (hMonitor.ToInt64() != 0) {
								monitor.scalingRatio = getMonitorScalingRatio(hMonitor);
								if (monitor.scalingRatio > 0) {
									// For example, a system DPI of 144 with a ratio of 1.0 gives
									// 1.5, shown as 150%. With a ratio of 1.5 the same DPI gives
									// 1.0.
									monitor.realDpi = (float)dpi / 96 / monitor.scalingRatio;
								}
							}
						}
					}
				}
			}
			return adapters;
		}

		/// <summary>
		/// Divides the width of the monitor rectangle reported by GetMonitorInfoW by the pixel
		/// width of that device's current mode. For example, 1280 / 2560 gives 0.5. Returns 0 if
		/// either call fails.
		/// </summary>
		private static float getMonitorScalingRatio(IntPtr hMonitor) {
			var monitorInfo = new wImport.MONITORINFOEXW() {cbSize = Marshal.SizeOf(typeof(wImport.MONITORINFOEXW))};
			if (!wImport.GetMonitorInfoW(hMonitor, ref monitorInfo)) {
				return 0;
			}
			var devMode = new wImport.DEVMODE {dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE))};
			if (!wImport.EnumDisplaySettingsW(monitorInfo.szDevice, wImport.ENUM_CURRENT_SETTINGS, ref devMode)) {
				return 0;
			}
			return (float)(monitorInfo.rcMonitor.right - monitorInfo.rcMonitor.left) / devMode.dmPelsWidth;
		}

		/// <summary>
		/// Builds the records in two passes, and the order matters because the second pass merges
		/// into the first. An exception ends its own pass quietly and keeps whatever records were
		/// already gathered.
		/// </summary>
		private static List<RegKey> getRegKeys() {
			var regKeys = new List<RegKey>();
			try {
				using (var registryEnum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY")) {
					// If the key is missing, registryEnum is null and this call throws; the catch
					// below absorbs that.
					foreach (string enumSubName in registryEnum.GetSubKeyNames()) {
						using (var registryEnumSub1 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY" + @"\" + enumSubName)) {
							foreach (string enumSubSubName in registryEnumSub1.GetSubKeyNames()) {
								using (var registryEnumSubSub = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY" + @"\" + enumSubName + @"\" + enumSubSubName)) {
									// Only instances whose Driver value is a string produce a
									// record, with classKey set to "Class\" followed by that
									// value.
									if (registryEnumSubSub?.GetValue("Driver") is not string driverValue) {
										continue;
									}
									regKeys.Add(new RegKey() {
										classKey = @"Class\" + driverValue,
										enumKey = @"Enum\DISPLAY" + @"\" + enumSubName + @"\" + enumSubSubName,
									});
								}
							}
						}
					}
				}
			} catch {
			}
			try {
				using (var registryDeviceClasses = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}")) {
					foreach (string deviceClassSubName in registryDeviceClasses.GetSubKeyNames()) {
						using (var registryDeviceClassSub = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}" + @"\" + deviceClassSubName)) {
							if (registryDeviceClassSub?.GetValue("DeviceInstance") is not string deviceClassValue) {
								continue;
							}
							// Prefixing "Enum\" gives the same shape as the first pass's enumKey.
							// The match below is an exact, case-sensitive string comparison.
							string enumKey = @"Enum\" + deviceClassValue;
							var regKey = regKeys.Find(i => i.enumKey == enumKey);
							// A match gains a deviceClassKey; otherwise a record is added with no
							// classKey.
							if (regKey != null) {
								regKey.deviceClassKey = deviceClassSubName;
							} else {
								regKeys.Add(new RegKey() {
									deviceClassKey = deviceClassSubName,
									enumKey = enumKey,
								});
							}
						}
					}
				}
			} catch {
			}
			return regKeys;
		}

		/// <summary>
		/// Starts from a copy of oldDevMode, or else reads the monitor's current mode and returns
		/// null if that read fails. Each argument that is supplied then overwrites its fields and
		/// ORs a bit into dmFields. A null argument leaves its fields unchanged, because
		/// comparisons with a null int? are false.
		/// </summary>
		public static wImport.DEVMODE? createDevMode(wImport.DEVMODE? oldDevMode, string monitorDeviceName, int? width, int? height, int? frequency, int? positionX, int? positionY, int? orientation) {
			var devMode = oldDevMode ?? new wImport.DEVMODE {
				dmSize = (short)Marshal.SizeOf(typeof(wImport.DEVMODE)),
			};
			if (oldDevMode == null) {
				if (!wImport.EnumDisplaySettingsW(monitorDeviceName, wImport.ENUM_CURRENT_SETTINGS, ref devMode)) {
					return null;
				}
			}
			// Size is applied only when both values are positive, and bits per pixel are then
			// forced to 32.
			if (width > 0 && height > 0) {
				devMode.dmPelsWidth = (int)width;
				devMode.dmPelsHeight = (int)height;
				devMode.dmBitsPerPel = 32;
				devMode.dmFields |= 0x001C0000;
			}
			if (frequency > 0) {
				devMode.dmDisplayFrequency = (int)frequency;
				devMode.dmFields |= 0x00400000;
			}
			// Position needs both coordinates, and zero or negative values are accepted.
			if (positionX != null && positionY != null) {
				devMode.dmPositionX = (int)positionX;
				devMode.dmPositionY = (int)positionY;
				devMode.dmFields |= 0x00000020;
			}
			if (orientation != null) {
				// Even and odd orientation values are treated as the two axes, and a change
				// between them swaps the width and height. For example, a 1920x1080 mode at
				// orientation 0, asked for orientation 1, becomes 1080x1920, and that includes a
				// size set just above.
				var newDirection = orientation % 2;
				if (devMode.dmDisplayOrientation % 2 != newDirection) {
					int swapValue = devMode.dmPelsHeight;
					devMode.dmPelsHeight = devMode.dmPelsWidth;
					devMode.dmPelsWidth = swapValue;
				}
				devMode.dmDisplayOrientation = (int)orientation;
				devMode.dmFields |= 0x00000080;
			}
			return devMode;
		}

		/// <summary>
		/// Returns the result code of ChangeDisplaySettingsExW unchanged.
		/// </summary>
		public static int set(string adapterDeviceName, wImport.DEVMODE devMode, bool isPrimary) {
			uint flags = 0x1000_0009; // CDS_UPDATEREGISTRY | CDS_GLOBAL | CDS_NORESET
			if (isPrimary) {
				flags |= 0x00000010; // CDS_SET_PRIMARY
			}
			return wImport.ChangeDisplaySettingsExW(adapterDeviceName, ref devMode, IntPtr.Zero, flags, IntPtr.Zero);
		}
	}
}
