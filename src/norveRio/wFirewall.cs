namespace norveRio {
	using System.Diagnostics;
	using System.IO;

	public static class wFirewall {
		// Adds an inbound allow rule for this program; errors (no rights, no netsh) are ignored.
		public static void addApplication() {
			try {
				var exePath = Process.GetCurrentProcess().MainModule.FileName;
				var name = Path.GetFileNameWithoutExtension(exePath);
				var info = new ProcessStartInfo("netsh", $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exePath}\" enable=yes") {
					CreateNoWindow = true,
					UseShellExecute = false,
				};
				using (var process = Process.Start(info)) {
					process.WaitForExit(5000);
				}
			} catch {
			}
		}
	}
}
