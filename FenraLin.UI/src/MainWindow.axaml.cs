using System;
using System.IO;
using Avalonia.Controls;
using FenraLin;
using FenraLin.Hosting;
using FenraLin.Media;

namespace FenraLin.UI;

/// <summary>The main window.</summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    private sealed record LoginRequest(string Username, string Password, string Start, bool Remember, bool TypedNewPassword);

    private sealed class PlayerOutput(StreamPlayer player) : IMusicOutput
    {
        public void Play(string url, string parcel) => player.Play(url);
        public void Stop() => player.Stop();
        /// <summary>
        /// Failure comes only from the stream player's own state.
        /// </summary>
        public bool Failed => player.State == StreamState.Failed;
    }

    /// <summary>Hands the stream to the desktop instead of playing it.</summary>
    /// <remarks>
    /// The stream is written as a one-entry M3U playlist in the user's temp folder, named after the parcel,
    /// and that file is opened with whatever the system uses for playlists.
    /// </remarks>
    private sealed class MediaPlayerOutput(MainWindow w) : IMusicOutput
    {
        /// <summary>
        /// This output never reports failure, since once the desktop has the stream there is no
        /// state here to check.
        /// </summary>
        public bool Failed => false;
        public void Stop() { } // the stream lives in the desktop's media player; there is nothing here to stop
        public void Play(string url, string parcel)
        {
            try
            {
                // The file name is fixed, so each Play overwrites the playlist written by the
                // previous one.
                var playlist = Path.Combine(AppInfo.UserTemp, "FenraLin parcel music.m3u");
                // M3U with an EXTINF line, so the media player shows the parcel's name for the stream.
                var title = StreamTags.Clean(parcel.Length > 0 ? parcel : "Parcel music").Replace(",", " ");
                // The -1 duration is the M3U convention for a stream with no known length.
                File.WriteAllText(playlist, $"#EXTM3U\n#EXTINF:-1,{title}\n{url}\n");
                // The launch task is discarded, so only exceptions thrown before it starts reach
                // the catch below; a launch that fails later goes unreported.
                _ = w.Launcher.LaunchUriAsync(new Uri(playlist));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                w.SetStatus($"Parcel music: couldn't hand the stream to your media player: {ex.Message}");
            }
        }
    }
}
