/*
 * Shared WPF images loaded once by the static constructor from the resource folder. A field stays
 * null if its file fails to load, so anything using an icon must allow for null. Each image is
 * frozen, so it can be read from any thread and shared by many bindings.
 */
using System;
using norveRio;

namespace ObvaZa
{
    public class IconSet
    {
        public static System.Windows.Media.Imaging.BitmapImage baseboard16;
        public static System.Windows.Media.Imaging.BitmapImage blueComputer20;
        public static System.Windows.Media.Imaging.BitmapImage blueComputer32;
        public static System.Windows.Media.Imaging.BitmapImage cpu16;
        public static System.Windows.Media.Imaging.BitmapImage disk24;
        public static System.Windows.Media.Imaging.BitmapImage gpu16;
        public static System.Windows.Media.Imaging.BitmapImage grayComputer20;
        public static System.Windows.Media.Imaging.BitmapImage grayComputer32;
        public static System.Windows.Media.Imaging.BitmapImage greenComputer32;
        public static System.Windows.Media.Imaging.BitmapImage memory16;
        public static System.Windows.Media.Imaging.BitmapImage nic16;
        public static System.Windows.Media.Imaging.BitmapImage redComputer32;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc16;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc20;
        public static System.Windows.Media.Imaging.BitmapImage remoteMstsc32;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc16;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc20;
        public static System.Windows.Media.Imaging.BitmapImage remoteTightVnc32;
        public static System.Windows.Media.Imaging.BitmapImage vhd24;
        public static System.Windows.Media.Imaging.BitmapImage yellowShield20;
        public static System.Windows.Media.Imaging.BitmapImage yellowComputer32;

        /// <summary>
        /// Runs once before the first use of any member. Some fields reuse a 32-pixel file decoded
        /// at 20 by 20 to give a smaller size.
        /// </summary>
        static IconSet()
        {
            baseboard16 = load("setupapi_159_16.png");
            blueComputer20 = load("blueComputer_32.png", 20, 20);
            blueComputer32 = load("blueComputer_32.png");
            cpu16 = load("cpu_16.png");
            disk24 = load("dmdskres_362.png", 24, 24);
            gpu16 = load("gpu_16.png");
            grayComputer20 = load("grayComputer_32.png", 20, 20);
            grayComputer32 = load("grayComputer_32.png");
            greenComputer32 = load("greenComputer_32.png");
            memory16 = load("ram_16.png");
            nic16 = load("nic_16.png");
            redComputer32 = load("redComputer_32.png");
            remoteMstsc16 = load("remote_mstsc_16.png");
            remoteMstsc20 = load("remote_mstsc_32.png", 20, 20);
            remoteMstsc32 = load("remote_mstsc_32.png");
            remoteTightVnc16 = load("remote_tightvnc_16.png");
            remoteTightVnc20 = load("remote_tightvnc_32.png", 20, 20);
            remoteTightVnc32 = load("remote_tightvnc_32.png");
            vhd24 = load("dmdskres_455.png", 24, 24);
            yellowShield20 = load("mstscax_13546_32.png", 20, 20);
            yellowComputer32 = load("yellowComputer_32.png");
        }

        /// <summary>
        /// Decodes at width by height only when both are above zero; if either is zero the image
        /// keeps its own size. Any exception gives null instead of spreading, so one bad file does
        /// not stop the others from loading.
        /// </summary>
        static System.Windows.Media.Imaging.BitmapImage load(string fileName, int width = 0, int height = 0)
        {
            try
            {
                var x = new System.Windows.Media.Imaging.BitmapImage();
                x.BeginInit();
                // The file name is joined to resourceAbsolutePath to form an absolute URI. The
                // source and decode size take effect only when set between BeginInit and EndInit.
                x.UriSource = new Uri(wCommon.resourceAbsolutePath + fileName, UriKind.Absolute);
                if (width > 0 && height > 0) { x.DecodePixelWidth = width; x.DecodePixelHeight = height; }
                x.EndInit();
                // A frozen image is read-only, which lets it be used across threads.
                x.Freeze();

                return x;
            }
            catch
            {
            }

            return null;
        }
    }
}
