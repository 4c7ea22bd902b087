namespace norveRio {
	using System;
	using System.Drawing;
	using System.Windows;
	using Forms = System.Windows.Forms;

	// The tray icon of a window: double-click shows the window, the menu items call their handlers.
	public class wNotifyIcon : IDisposable {
		public class Menu {
			public string iconResourceAbsolutePath;
			public string title;
			public bool isSeparator;
			public EventHandler eventHandler;
		}

		private readonly Forms.NotifyIcon notifyIcon;

		private static Icon loadIcon(string uri) {
			var stream = Application.GetResourceStream(new Uri(uri, UriKind.Absolute))?.Stream;
			return stream != null ? new Icon(stream) : null;
		}

		public wNotifyIcon(Window owner, string iconUri, string text, Menu[] menus) {
			// Show alone can leave the window behind others; Activate brings it to the front.
			EventHandler showOwner = delegate {
				owner.Show();
				owner.Activate();
			};
			var contextMenu = new Forms.ContextMenuStrip();
			foreach (var menu in menus) {
				if (menu.isSeparator) {
					contextMenu.Items.Add(new Forms.ToolStripSeparator());
					continue;
				}
				var icon = menu.iconResourceAbsolutePath != null ? loadIcon(menu.iconResourceAbsolutePath) : null;
				// An item without a handler shows the window, as a double-click does.
				contextMenu.Items.Add(menu.title, icon?.ToBitmap(), menu.eventHandler ?? showOwner);
			}
			this.notifyIcon = new Forms.NotifyIcon {
				Icon = loadIcon(iconUri),
				Text = text,
				ContextMenuStrip = contextMenu,
				Visible = true,
			};
			this.notifyIcon.DoubleClick += showOwner;
		}

		public void Dispose() {
			this.notifyIcon.Visible = false;
			this.notifyIcon.Dispose();
		}
	}
}
