using System.Windows;
using System.Windows.Media;

namespace ObvaZa
{
    /// <summary>
    /// A snapshot of one usage bar (CPU, memory, write-back disk) for UsageControl: hidden while
    /// offline, filled to ratio (0..1) in color, with text aligned as given.
    /// </summary>
    public class Usage
    {
        public Usage(bool isOnline, Color color, double ratio, string text, HorizontalAlignment align)
        {
            this.visibility = isOnline ? Visibility.Visible : Visibility.Hidden;
            this.brush = new SolidColorBrush(color);
            this.brush.Freeze();
            this.ratio = ratio;
            this.text = text;
            this.align = align;
        }

        public HorizontalAlignment align { get; }
        public SolidColorBrush brush { get; }
        public double ratio { get; }
        public string text { get; }
        public Visibility visibility { get; }
    }
}
