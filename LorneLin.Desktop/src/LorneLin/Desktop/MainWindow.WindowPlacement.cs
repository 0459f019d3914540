/*
 * Gives the window placement record init-only properties over its stored values and a Deconstruct
 * that returns all eight values in one fixed order.
 */
using Avalonia;
using Avalonia.Controls;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
    private sealed partial record WindowPlacement
    {
        // The values the constructor stores (MainWindow.Records.cs).
        public PixelPoint Position { get => position; init => position = value; }
        /// <summary>
        /// Init-only, so values are set only in an object initializer or a with expression, which
        /// yields a new record.
        /// </summary>
        public Size Size { get => size; init => size = value; }
        public double MinWidth { get => minWidth; init => minWidth = value; }
        public double MinHeight { get => minHeight; init => minHeight = value; }
        public bool CanMaximize { get => canMaximize; init => canMaximize = value; }
        public bool Topmost { get => topmost; init => topmost = value; }

        /// <summary>
        /// The out order defines positional deconstruction; swapping same-typed slots such as
        /// minWidth and minHeight would compile yet silently exchange callers' values.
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
