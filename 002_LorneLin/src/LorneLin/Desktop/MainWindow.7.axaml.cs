using Avalonia;
using Avalonia.Controls;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial record WindowPlacement
    {
        public PixelPoint Position { get; init; }
        public Size Size { get; init; }
        public double MinWidth { get; init; }
        public double MinHeight { get; init; }
        public bool CanMaximize { get; init; }
        public bool Topmost { get; init; }

        /// <summary>
        /// Callers deconstruct by position, so keep this order; swapping the two WindowState or two
        /// double outputs still compiles but silently restores the wrong values.
        /// </summary>
        public void Deconstruct(out WindowState state, out WindowState beforeFullscreen, out PixelPoint position, out Size size, out double minWidth, out double minHeight, out bool canMaximize, out bool topmost)
        {
            state = State;
            beforeFullscreen = BeforeFullscreen;
            position = Position;
            size = Size;
            minWidth = MinWidth;
            minHeight = MinHeight;
            canMaximize = CanMaximize;
            topmost = Topmost;
        }
    }
}
