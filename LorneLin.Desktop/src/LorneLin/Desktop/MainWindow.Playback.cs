/*
 * Tears down playback, switches the window to a paired playlist, saves viewing progress, and
 * starts live channels directly or from a pending match reminder. StopPlaybackAsync clears
 * handlers, cancellation and the active engine before its first await. Then it either waits for a
 * pending start or stops and disposes the current MediaPlayer. OpenPlaylistAsync opens and
 * authorizes a session on a fresh portal and swaps it into the window's fields only if the bound
 * session is unchanged. PlayRemindedMatch resolves a reminder to a channel and passes it to
 * PlayLiveChannelAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using LibVLCSharp.Shared;
using LorneLin.Core;

namespace LorneLin.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// Clearing state before awaiting means a later start sees no stale fields. keepPresentation skips
	/// restoring picture-in-picture and fullscreen.
	/// </summary>
	private async Task StopPlaybackAsync(Task previousStop, long generation, bool keepPresentation)
	{
		StopNextEpisodeCountdown();
		PlaybackTelemetry.End(false);
		IsUpdateDownloading = false;
		CurrentDownload = null;
		PlaybackCancel?.Cancel();
		PlaybackCancel = null;
		_startWatchdogSince = null;
		StartWatchdogHandler = null;
		OverlayRestartHandler = null;
		HttpMediaInput? input = ActiveMediaInput;
		ActiveMediaInput = null;
		input?.CancelRead();
		_tracksMenu?.Hide();
		LoadingCardBorder.IsVisible = false;
		PlaybackTickTimer.Stop();
		MediaPlayer? player = _player;
		if (player == null)
		{
			// With no player, the pending start is awaited first. If PlayerGeneration changed
			// meanwhile, a newer session owns the window, so only the engine is disposed.
			await previousStop;
			if (generation != PlayerGeneration)
			{
				input?.Dispose();
				return;
			}
			if (!keepPresentation && !IsShuttingDown)
				RestorePictureInPicture(true);
			if (!keepPresentation && !IsShuttingDown)
				ExitVideoFullscreen();
			input?.Dispose();
			return;
		}

		string? mediaPath = CurrentProgressKey;
		// Progress is saved only when _pendingSeek is 0, using the time and length read before the
		// player stops. The save is not awaited.
		if (mediaPath != null && _pendingSeek == 0L)
			SaveProgressAsync(mediaPath, player.Time, player.Length, false, _playbackBookmark);
		// _player is cleared before the await on Stop, so other code cannot reach this player
		// while it stops.
		_player = null;
		CurrentProgressKey = null;
		_playbackBookmark = null;
		PrepareNextEpisodes(null, null);
		_pendingSeek = 0L;
		// Stop runs on a worker thread so the UI thread is not blocked while it completes.
		await Task.Run(player.Stop);
		if (IsShuttingDown)
			_floatingPlacement = null;
		if (!keepPresentation && !IsShuttingDown)
		{
			RestorePictureInPicture(true);
			ExitVideoFullscreen();
		}
		VideoView.MediaPlayer = null;
		VideoView.IsVisible = false;
		VideoOverlayBorder.IsVisible = false;
		StopLivePlayback();
		UpdateWindowLayout();
		player.Dispose();
		// An IOException on one file is ignored so the loop continues, and the list is cleared
		// regardless.
		foreach (string file in AttachedSubtitleFiles)
		{
			try
			{
				File.Delete(file);
			}
			catch (IOException)
			{
			}
		}
		AttachedSubtitleFiles.Clear();
		input?.Dispose();
	}

	/// <summary>
	/// Returns null on success or when this playlist is already bound, otherwise a message to show.
	/// </summary>
	private async Task<string?> OpenPlaylistAsync(PairedPlaylist playlist, CancellationToken cancellationToken)
	{
		if (IsOpeningPlaylist || _signingIn)
			return StringTable.CachedText1363();
		if (_session is not null && OpenPlaylistId == playlist.Id)
			return null;
		DeviceIdentity? device = _device;
		if (device == null)
			return StringTable.CachedText1364();
		// Checked again after the network call, since a download may have started during it.
		if (Downloads.Any(job => !job.IsFailed))
			return StringTable.CachedText1365();

		IsOpeningPlaylist = true;
		SourceSession? boundSession = _session;
		HttpClient? httpClient = null;
		X3Portal? portal = null;
		SourceSession? openedSession = null;
		try
		{
			using CancellationTokenSource linkedCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ShutdownCancel.Token);
			linkedCancel.CancelAfter(TimeSpan.FromSeconds(65));
			(httpClient, portal) = PortalFactory();
			openedSession = await portal.OpenPairedPlaylistAsync(device.Mac, device.Token, playlist.Id, linkedCancel.Token);
			linkedCancel.Token.ThrowIfCancellationRequested();
			openedSession.EnsureAuthorized();
			// openedSession is still set here, so finally revokes the discarded session.
			if (!ReferenceEquals(boundSession, _session))
				return StringTable.CachedText1366();
			if (Downloads.Any(job => !job.IsFailed))
				return StringTable.CachedText1367();

			HttpClient previousHttp = _portalHttp;
			X3Portal previousPortal = _portal;
			_portalHttp = httpClient;
			_portal = portal;
			// Nulling httpClient and openedSession hands ownership to the fields, so finally
			// neither probes nor revokes them.
			httpClient = null;
			PlaylistName = playlist.DisplayName;
			OpenPlaylistId = playlist.Id;
			_local.Preferences.LastPlaylistId = playlist.Id;
			Downloads.Clear();
			StartSession(openedSession);
			openedSession = null;
			SignOutAndDisposeAsync(previousPortal, previousHttp);
			return null;
		}
		catch (UnreviewedSourceException ex)
		{
			return ex.Message;
		}
		catch (StoreFamilyProfileException ex)
		{
			return ex.Message;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || ShutdownCancel.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex) when (ex is PlayerException or HttpRequestException or IOException or JsonException or OperationCanceledException)
		{
			return StringTable.CachedText1368();
		}
		finally
		{
			// Runs on every exit, cleaning up whatever was not handed to the fields.
			openedSession?.Revoke();
			if (httpClient != null && portal is not null)
				SignOutAndDisposeAsync(portal, httpClient);
			IsOpeningPlaylist = false;
		}
	}

	/// <summary>
	/// Callers do not await this, so storage errors are handled here and recorded on the quality
	/// captured at call time.
	/// </summary>
	private async void SaveProgressAsync(string itemKey, long position, long duration, bool finished, PlaybackBookmark? bookmark)
	{
		PlaybackQuality quality = PlaybackTelemetry;
		try
		{
			await _local.RememberAsync(itemKey, position, duration, finished, bookmark, IsBuffering);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			quality.StorageFailure();
			if (!IsShuttingDown)
				Status(StringTable.CachedText1369());
		}
	}

	private async Task PlayLiveChannelAsync(CatalogItem item, bool skipChecks)
	{
		SourceSession? session = _session;
		// Only live items allowed by the local adult filter are played.
		if (session is null || item.Kind != MediaKind.Live || !_local.Allows(item.Adult))
			return;
		// Re-selecting the item already playing does nothing unless skipChecks is set or the
		// overlay is visible.
		if (!skipChecks && LiveChannel?.Key == item.Key && !VideoOverlayBorder.IsVisible)
			return;
		if (!IsLiveWorkspace)
			ShowView(StringTable.GetString252());
		try
		{
			Uri uri = session.Play(item, _local.Preferences.LiveFormat, null);
			await StartPlaybackCoreAsync(item.Title, uri, null, true, false, null, null, item, false);
		}
		catch (Exception ex)
		{
			Status(Friendly(ex, StringTable.CachedText1370()));
		}
	}

	private async void PlayRemindedMatch()
	{
		MatchReminder? reminder = PendingReminder;
		SportsEvent? game = null;
		if (reminder is not null)
		{
			SourceSession? session = _session;
			// A reminder counts only when the match list key of the authorized session equals the
			// current channel name.
			if (session is not null && session.IsAuthorized && MatchListKey(session) == PendingReminderListKey)
				game = MatchReminder.Current(_local.Library(PendingReminderListKey).MatchReminders, reminder, DateTimeOffset.UtcNow)?.Game;
		}
		// The reminder is hidden even when no game or channel is found.
		HideMatchReminder(null, null);
		if (game is null)
			return;
		CatalogItem? channel = SportsChannels.Find(game, GetCatalogItems(MediaKind.Live).ToArray());
		if (channel is null)
			return;
		await PlayLiveChannelAsync(channel, false);
	}

	private partial class ViewBuilder
	{
		/// <summary>
		/// Parses the geometry anew on every call.
		/// </summary>
		public static object CreateIconGeometry(IServiceProvider services)
		{
			return StreamGeometry.Parse(StringTable.CachedText1371());
		}

		public static object CreateSecondaryIconGeometry(IServiceProvider services)
		{
			return StreamGeometry.Parse(StringTable.CachedText1372());
		}

		public static object CreateCatalogCardTemplate(IServiceProvider services)
		{
			return new DataTemplate
			{
				DataType = typeof(CatalogCard),
				Content = new Func<IServiceProvider, object>(provider => BuildContent(provider ?? services))
			};
		}

		/// <summary>
		/// The featured rows show the same catalogue card as the grid.
		/// </summary>
		public static object BuildContent(IServiceProvider services) => BuildCatalogCard(services);
	}
}
