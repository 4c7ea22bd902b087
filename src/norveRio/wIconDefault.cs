namespace norveRio {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Interop;
	using System.Windows.Media.Imaging;

	// The shell's default icon for a file name and its attributes; the file itself need not exist.
	public static class wIconDefault {
		public enum Size {
			Small,
			Large,
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHFILEINFOW {
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfoW(string pszPath, uint dwFileAttributes, ref SHFILEINFOW psfi, uint cbFileInfo, uint uFlags);

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		private static readonly Dictionary<string, BitmapSource> cache = new Dictionary<string, BitmapSource>();

		public static BitmapSource get(string fileName, FileAttributes attributes, Size size) {
			var isDirectory = attributes.HasFlag(FileAttributes.Directory);
			var cacheKey = $"{(isDirectory ? "\\" : Path.GetExtension(fileName)?.ToLowerInvariant())}|{size}";
			lock (cache) {
				if (cache.TryGetValue(cacheKey, out var cached)) {
					return cached;
				}
			}
			BitmapSource bitmap = null;
			try {
				var info = new SHFILEINFOW();
				// SHGFI_ICON | SHGFI_USEFILEATTRIBUTES, plus SHGFI_SMALLICON for the small size.
				uint flags = 0x100 | 0x10 | (size == Size.Small ? 0x1u : 0x0u);
				SHGetFileInfoW(fileName, (uint)attributes, ref info, (uint)Marshal.SizeOf(info), flags);
				if (info.hIcon != IntPtr.Zero) {
					bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
					bitmap.Freeze();
					DestroyIcon(info.hIcon);
				}
			} catch {
			}
			lock (cache) {
				cache[cacheKey] = bitmap;
			}
			return bitmap;
		}
	}
}
