/*
 * Mirrors the queue button's content and enabled state onto the channel-down button, and keeps the
 * scrub slider two-way bound to the buffer slider. It also hooks the window's position,
 * property-change and opened events to the layout handlers.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow
{
    void BindPipControls()
    {
        PipPlayPauseButton.Bind(ContentControl.ContentProperty, new Binding(nameof(ContentControl.Content)) { Source = PlayPauseButton });
        PipPlayPauseButton.Bind(InputElement.IsEnabledProperty, new Binding(nameof(InputElement.IsEnabled)) { Source = PlayPauseButton });
        PipVolumeSlider.Bind(Slider.ValueProperty, new Binding(nameof(Slider.Value)) { Source = MainVolumeSlider, Mode = BindingMode.TwoWay });
        PositionChanged += OnPositionChangedSavePlacement;
        PropertyChanged += OnClientSizeChanged;
        Opened += OnOpenedSavePlacement;
    }
}
