/*
 * Manages the player window's picture-in-picture mode and routes playback requests. A non-null
 * `_floatingPlacement` snapshot marks the mode as active. Entering the mode saves the normal
 * bounds, records the window state in that snapshot, and shrinks the window to a topmost floating
 * size placed from saved preferences. Leaving it stores the floating size and relative position
 * first, then replays the snapshot. Window closing runs that restore with `stopping`, and shuts
 * down auto-skip, the player and the timers. It then detaches the window and finishes the local
 * release. Play requests go through `PlayCatalogItemAsync` and `StartPlaybackCoreAsync`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow
{
    bool IsPictureInPicture => _floatingPlacement is not null;

    /// <summary>
    /// Records bounds only for a plain normal window at least the minimum size. This keeps a
    /// floating, maximised, fullscreen or pending Linux/Windows restore size from overwriting the
    /// remembered normal bounds.
    /// </summary>
    void SaveNormalPlacement()
    {
        if (IsPictureInPicture || HasLinuxNormalPlacementRestore || NormalPlacement is { } ||
            WindowState != WindowState.Normal || ClientSize.Width < MinWidth
            || ClientSize.Height < MinHeight)
            return;
        _normalPosition = Position;
        _normalSize = ClientSize;
    }
    void TogglePictureInPicture(object? sender, RoutedEventArgs args)
    {
        if (IsPictureInPicture)
        {
            RestorePictureInPicture();
            return;
        }

        // Nothing happens without a player or a screen, so `_floatingPlacement` stays null and the
        // window is left untouched.
        if (_player is null || (Screens.ScreenFromWindow(this) ?? Screens.Primary) is null)
            return;
        SaveNormalPlacement();
        // This snapshot holds everything the floating mode changes, so `RestorePictureInPicture`
        // can put it back. Assigning it is also what makes `IsPictureInPicture` true for
        // `ApplyFloatingPlacement`.
        _floatingPlacement = new(WindowState, _beforeFullscreen, _normalPosition,
            _normalSize, MinWidth, MinHeight, CanMaximize, Topmost);
        ResetLinuxPlacementState();
        _tracksMenu?.Hide();
        // The state is forced to normal before the size limits are lowered, because a maximised or
        // fullscreen window would ignore the floating width, height and position.
        WindowState = WindowState.Normal;
        CanMaximize = false;
        Topmost = true;
        MinWidth = 360;
        MinHeight = 216;
        ApplyFloatingPlacement();
        UpdateWindowLayout();
        PipRestoreButton.Focus();
    }
    void RestorePictureInPicture(bool stopping = false)
    {
        if (_floatingPlacement is not { } placement)
            return;
        // This must run before `_floatingPlacement` is cleared, because `SaveFloatingPreferences`
        // does nothing once `IsPictureInPicture` is false.
        SaveFloatingPreferences();
        SaveLocalState();
        _tracksMenu?.Hide();
        // On Windows, a non-stopping exit back to fullscreen keeps the normal bounds from before
        // fullscreen, so that `RestoreNormalPlacement` can use them later.
        if (OperatingSystem.IsWindows() && !stopping && placement.State ==
            WindowState.FullScreen && placement.BeforeFullscreen ==
            WindowState.Normal && placement.Size.Width > 0)
            NormalPlacement = placement;
        WindowState = WindowState.Normal;
        MinWidth = placement.MinWidth;
        MinHeight = placement.MinHeight;
        CanMaximize = placement.CanMaximize;
        Topmost = placement.Topmost;
        // A zero width means `SaveNormalPlacement` never stored bounds, so a fixed default size is
        // used and the position is left alone.
        if (placement.Size.Width > 0)
        {
            Width = placement.Size.Width;
            Height = placement.Size.Height;
            Position = placement.Position;
        }
        else
        {
            Width = 1260;
            Height = 810;
        }

        _floatingPlacement = null;
        // When stopping from fullscreen, the window returns to its state before fullscreen instead
        // of going back to fullscreen.
        WindowState = stopping && placement.State == WindowState.FullScreen
            ? placement.BeforeFullscreen : placement.State;
        _beforeFullscreen = placement.BeforeFullscreen;
        CaptureFullscreenPlacement(placement, stopping);
        UpdateWindowLayout();
        RestoreNormalPlacement();
    }
    void ApplyFloatingPlacement()
    {
        if (!IsPictureInPicture)
            return;
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen)
            return;

        // Sizes are in device-independent units and positions are in screen pixels. Example on a
        // 1920×1040 work area at scale 1: margin 18, maximum width min(1884, 918×16/9=1632)=1632.
        // A width preference of 640 gives height 360+52=412. The free room is 1920−36−640=1244
        // across and 1040−36−446=558 down, so FloatingX 1 places the window at x=18+1244=1262.
        PixelRect workArea = screen.WorkingArea;
        double scale = screen.Scaling;
        int margin = (int)Math.Ceiling(18 * scale);
        // The 122 and 36 subtractions keep a 16:9 video plus chrome inside the work area. The 360
        // floor wins even on screens too small for it.
        double maximumWidth = Math.Max(360d,
            Math.Min(workArea.Width / scale - 36,
                (workArea.Height / scale - 122) * 16 / 9));
        Width = Math.Clamp(_local.Preferences.FloatingWidth,
            360d, maximumWidth);
        Height = Math.Max(216d,
            Width * 9 / 16 + 52);
        // The extra 34 units of height and the zero floor keep the stored fractions in 0–1 mapping
        // inside the work area.
        int room = Math.Max(0, workArea.Width - 2 * margin - (int)Math.Ceiling(Width * scale));
        int roomY = Math.Max(0, workArea.Height - 2 * margin - (int)Math.Ceiling(
            (Height + 34) * scale));
        Position = new(workArea.X + margin + (int)Math.Round(room * _local.Preferences.FloatingX),
            workArea.Y + margin + (int)Math.Round(roomY * _local.Preferences.FloatingY));
    }
    void SaveFloatingPreferences()
    {
        if (!IsPictureInPicture ||
            (Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen)
            return;

        PixelRect workArea = screen.WorkingArea;
        double scale = screen.Scaling;
        double margin = Math.Ceiling(18 * scale);
        // This is the inverse of `ApplyFloatingPlacement`: the position is stored as a 0–1
        // fraction of the free room, so it still fits after a resolution or screen change. The
        // 1-pixel floor avoids dividing by zero when the window fills the room.
        double usableWidth = Math.Max(1d, workArea.Width - ClientSize.Width * scale - 2 * margin);
        double usableHeight = Math.Max(1d, workArea.Height -
            (ClientSize.Height + 34) * scale - 2 * margin);
        // The stored width is capped at 960, while `ApplyFloatingPlacement` allows up to the
        // screen-derived maximum.
        _local.Preferences.FloatingWidth =
            Math.Clamp(ClientSize.Width, 360d,
                960d);
        _local.Preferences.FloatingX =
            Math.Clamp((Position.X - workArea.X - margin) / usableWidth, 0, 1);
        _local.Preferences.FloatingY =
            Math.Clamp((Position.Y - workArea.Y - margin) / usableHeight, 0, 1);
    }
    void WireUpEvents()
    {
        PlaybackTickTimer.Tick += OnPlaybackUpdateTick;
        InitializePlayerInput();
        BindPipControls();
        SubscribeGuideTimer();
        SubscribeCountdownTick();
        VideoView.SizeChanged += OnVideoViewSizeChanged;
    }
    Episode? SelectedEpisode() =>
        (EpisodeListBox.SelectedItem as EpisodeCard)?.Episode;
    void OnPlayButtonClick(object? sender, RoutedEventArgs e)
    {
        if (SelectedItem is { } item)
            _ = PlayCatalogItemAsync(item, SelectedEpisode());
    }
    Task StartPlaybackAsync(string title, Uri source,
        string progressKey, bool live) =>
        StartPlaybackCoreAsync(title, source, progressKey, live, false);
    Task StartPlaybackCoreAsync(string title, Uri source,
        string progressKey, bool live, bool forceSoftware,
        long? resumePosition = null, PlaybackBookmark? bookmark = null,
        CatalogItem? liveChannel = null, bool keepPresentation = false) =>
        // The settings' decoding choice (DecodingCombo, SoftwareDecoding) turns hardware decoding off.
        StartPlaybackImplAsync(title, source, progressKey, live, forceSoftware || _local.Preferences.SoftwareDecoding, resumePosition,
            bookmark, liveChannel, keepPresentation, false, false, true);
}
