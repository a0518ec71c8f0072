using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.UI;

namespace FenraLin.Tests;

/// <summary>
/// Parcel music through the stand-in BASS (libbass.so beside the tests): the core's StreamPlayer on a small ICY
/// station served here on loopback, and Ctrl+P in the window on a parcel whose music URL is that station.
/// </summary>
public class MusicTests
{
    [Fact]
    public async Task PlayerShowsStationAndTitlesStopsAndSaysWhyNot()
    {
        using var station = new IcyStation("First song");
        using var p = new StreamPlayer();
        p.Play(station.Url);
        await TestSetup.Until(() => p.State == StreamState.Playing && p.Title == "First song", "the first title", 15);
        Assert.Equal("Test FM", p.Station);
        station.Title = "Second song";
        await TestSetup.Until(() => p.Title == "Second song", "the title change");
        p.Stop();
        Assert.Equal((StreamState.Stopped, "", ""), (p.State, p.Station, p.Title));
        await TestSetup.Until(() => station.Listeners == 0, "the connection closed");

        // The station going off the air mid-stream, then nobody answering at all.
        p.Play(station.Url);
        await TestSetup.Until(() => p.State == StreamState.Playing, "playing again");
        station.Dispose();
        await TestSetup.Until(() => p.State == StreamState.Failed, "the end of the stream");
        Assert.Equal("the station stopped sending", p.Problem);
        p.Play(station.Url);
        await TestSetup.Until(() => p.State == StreamState.Failed, "the refusal");
        Assert.StartsWith("the stream couldn't be opened", p.Problem);
    }

    [Fact]
    public Task CtrlPPlaysTheParcelsStreamAndStopsIt() => Desktop.Run(async w =>
    {
        using var station = new IcyStation("Garden song");
        IAvatarHosts hosts = w;
        // A new window reopens the last caches first; the login waits for that, as its message asks.
        string? error = null;
        for (var i = 0; i < 100 && (error = await hosts.LoginAsync("Ada Lovelace", "last", true)) is { } e && e.Contains("busy"); i++) await Task.Delay(100);
        Assert.True(error is null, error);
        var s = hosts.Find(EventLog.Key("Ada Lovelace"))!.Session;
        await Desktop.Until(() => s.CurrentParcel is not null && hosts.Music is not null, "the parcel");
        var was = s.CurrentParcel!.MusicURL;
        // The parcel's music set as About Land's Sound tab sets it, and told back by the region.
        Assert.Null((await s.UpdateLandAsync(l => l.MusicUrl = station.Url)).Item2);
        try
        {
            await Desktop.Until(() => hosts.Music!.Music.Here(s.Client.Self.AgentID) == station.Url, "the parcel's new music");
            Press(w, Key.P, RawInputModifiers.Control);
            await Desktop.Until(() => Status(w).Contains("Garden song"), "the title on the status line");
            Press(w, Key.P, RawInputModifiers.Control | RawInputModifiers.Shift);
            var music = w.OwnedWindows.Single(o => o.Title == "Parcel music");
            station.Title = "Another song";
            await Desktop.Until(() => Text(music).Contains("Now playing: Another song") && Text(music).Contains("Station: Test FM"), "the music window");
            Press(w, Key.P, RawInputModifiers.Control);
            await Desktop.Until(() => station.Listeners == 0 && Text(music).Contains("Stopped."), "the music stopped");
            music.Close();
        }
        finally { await s.UpdateLandAsync(l => l.MusicUrl = was); }
    });

    static void Press(MainWindow w, Key key, RawInputModifiers mods)
    {
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    static string Status(MainWindow w) =>
        ((TextBlock)typeof(MainWindow).GetField("_status", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Text ?? "";

    static string Text(Window d) => string.Join("\n", d.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>An internet radio station on a free loopback port: ICY headers with its name, then silence with a
    /// StreamTitle block every 1024 bytes, to each listener until it hangs up or the station is disposed.</summary>
    sealed class IcyStation : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource _off = new();
        int _listeners;
        public volatile string Title;
        public int Listeners => Volatile.Read(ref _listeners);
        public string Url { get; }

        public IcyStation(string title)
        {
            Title = title;
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/stream";
            _ = Task.Run(async () =>
            {
                while (!_off.IsCancellationRequested)
                    try { _ = Serve(await _listener.AcceptTcpClientAsync(_off.Token)); }
                    catch (Exception) { return; }
            });
        }

        async Task Serve(TcpClient c)
        {
            Interlocked.Increment(ref _listeners);
            try
            {
                var net = c.GetStream();
                await net.ReadAsync(new byte[4096], _off.Token);
                await net.WriteAsync("ICY 200 OK\r\nicy-name: Test FM\r\nicy-metaint: 1024\r\ncontent-type: audio/mpeg\r\n\r\n"u8.ToArray(), _off.Token);
                while (true)
                {
                    var meta = Encoding.UTF8.GetBytes($"StreamTitle='{Title}';");
                    var block = new byte[1024 + 1 + (meta.Length + 15) / 16 * 16];
                    block[1024] = (byte)((meta.Length + 15) / 16);
                    meta.CopyTo(block, 1025);
                    await net.WriteAsync(block, _off.Token);
                    await Task.Delay(100, _off.Token);
                }
            }
            catch (Exception) { }   // the listener hung up, or the station went off
            finally { c.Dispose(); Interlocked.Decrement(ref _listeners); }
        }

        public void Dispose() { _off.Cancel(); _listener.Stop(); }
    }
}
