namespace norveRio {
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Windows.Controls;
	using Microsoft.Win32;

	public static class wWebBrowser {
		// Sets the IE emulation mode of this program; 0 takes the mode of the installed IE.
		public static void setFeatureBrowserEmulation(int value) {
			try {
				if (value == 0) {
					using (var ie = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer")) {
						var version = (ie?.GetValue("svcVersion") ?? ie?.GetValue("Version")) as string;
						// "11.0.9600" gives 11000. A missing or unparsable value, or a major
						// version below 8, gives 11000 as well.
						value = int.TryParse(version?.Split('.')[0], out var major) && major >= 8 ? major * 1000 : 11000;
					}
				}
				var exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
				// Under the current user, so no admin rights are needed. The value is keyed by
				// this exe's file name.
				using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION")) {
					key.SetValue(exeName, value, RegistryValueKind.DWord);
				}
			} catch {
			}
		}

		public static void hideScriptErrors(WebBrowser browser, bool hide) {
			// The ActiveX object exists only once a document has loaded. Until then the call
			// retries on Navigated, and each such call adds one more handler.
			var field = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
			var activeX = field?.GetValue(browser);
			if (activeX == null) {
				browser.Navigated += (sender, e) => hideScriptErrors(browser, hide);
				return;
			}
			activeX.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] {hide});
		}
	}
}
