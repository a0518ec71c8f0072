using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Imaging;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace FenraLin.UI
{
    //	This file:
    //		Thumbnails for the Thumbnails view: small previews of an asset's picture, given
    //		out from a queue of textures to fetch, not more than a few at once, so turning
    //		on Thumbnails for a folder of fifty pictures doesn't mean fifty fetches at once.
    //		A fetch goes through the cache the texture viewer uses, so it's: the small file
    //		kept last time, then the big cached file, then the grid's texture service, and
    //		the small file is written for next time. A texture that doesn't come, or doesn't
    //		decode, gets a blank in the list until the failed ones are retried.

    /// <summary>Queued, ordered thumbnail loading for the thumbnails view.</summary>
    public sealed class Thumbnails
    {
        public const int Size = 128; //	the largest the small picture is drawn, on a screen the height of an icon

        readonly Func<UUID, CancellationToken, Task<byte[]?>> _fetch; //	a just-downloaded texture file, or null
        readonly Dictionary<UUID, Bitmap> _memory = new(); //	keeps the pictures on screen this showing (LRU)
        readonly LinkedList<UUID> _order = new();
        /// <summary>
        /// A stack, so the rows asked for last, usually the ones just scrolled to, are fetched
        /// first.
        /// </summary>
        readonly Stack<UUID> _wanted = new(); //	newest first: scrolling to new items jumps ahead of the queue
        /// <summary>
        /// Holds everything waiting or in flight, so a row repainted many times asks only once.
        /// </summary>
        readonly HashSet<UUID> _queued = new();
        readonly HashSet<UUID> _failed = new(); //	failed fetches, so they're not asked for again and again
        /// <summary>
        /// Caps concurrent loads at three even if more tasks are started.
        /// </summary>
        readonly SemaphoreSlim _slots = new(3); //	frame fetches in flight at a time
        int _running;

        //	thumbs pictures on disk: "textures/thumbs" under the data folder, one png per texture
        static string Dir { get { var d = Path.Combine(AppInfo.DataDir, "textures", "thumbs"); Directory.CreateDirectory(d); return d; } }

        public event Action? Ready; //	a thumbnail has arrived: repaint the visible part of the list

        public Thumbnails(Func<UUID, CancellationToken, Task<byte[]?>> fetch) => _fetch = fetch;

        /// <summary>The picture for an asset (or null): every list row's request; queues the fetch when not known.</summary>
        public Bitmap? Get(UUID asset)
        {
            if (asset == UUID.Zero) return null;
            // Moving the asset to the end of _order marks it as just used, so the trimming in Pump
            // drops the least recently shown first.
            if (_memory.TryGetValue(asset, out var bmp)) { _order.Remove(asset); _order.AddLast(asset); return bmp; }
            // A failed asset is not queued again until RetryFailed clears the set.
            if (!_failed.Contains(asset) && _queued.Add(asset)) { _wanted.Push(asset); Pump(); }
            return null;
        }

        /// <summary>Ask for the pictures again (the grid has come on: loads that couldn't ask this session).</summary>
        public void RetryFailed() => _failed.Clear();

        /// <summary>Hand in a bitmap read from disk elsewhere (the thumbnail browser), so the view doesn't fetch it again.</summary>
        internal void Seed(UUID asset, Bitmap bmp) { _memory[asset] = bmp; _order.AddLast(asset); }

        /// <summary>Forget what's waiting to be fetched; one still in flight finishes and stays.</summary>
        public void CancelWaiting() { while (_wanted.Count > 0) _queued.Remove(_wanted.Pop()); }

        void Pump()
        {
            // _running is only changed here and in the posted callback, both on the UI thread, so
            // it needs no lock.
            while (_running < 3 && _wanted.Count > 0)
            {
                var asset = _wanted.Pop();
                _running++;
                _ = Task.Run(async () =>
                {
                    Bitmap? bmp = null;
                    await _slots.WaitAsync().ConfigureAwait(false);
                    // Any failure, whether a fetch, decode or file error, counts as no picture and
                    // ends up in _failed.
                    try { bmp = await LoadAsync(asset).ConfigureAwait(false); } catch { }
                    finally { _slots.Release(); }
                    // The collections aren't locked, so every change to them is posted back to the
                    // UI thread.
                    Dispatcher.UIThread.Post(() =>
                    {
                        _running--;
                        _queued.Remove(asset);
                        if (bmp != null)
                        {
                            _memory[asset] = bmp;
                            _order.AddLast(asset);
                            // Keeps at most 600 pictures, dropping the least recently used: the
                            // 601st arrival evicts the one at the front of _order.
                            while (_order.Count > 600) { _memory.Remove(_order.First!.Value); _order.RemoveFirst(); }
                            Ready?.Invoke();
                        }
                        else _failed.Add(asset);
                        // Each finished load starts the next waiting one, keeping up to three
                        // running.
                        Pump();
                    });
                });
            }
        }

        async Task<Bitmap?> LoadAsync(UUID asset)
        {
            string png = Path.Combine(Dir, asset.ToString() + ".png");
            // The small png from an earlier run is used directly, so nothing is fetched or
            // decoded.
            if (File.Exists(png)) return new Bitmap(png);

            byte[]? bytes = await _fetch(asset, CancellationToken.None).ConfigureAwait(false); //	locally cached frames first
            DecodedTexture? frame = bytes != null ? TextureDecoder.Decode(bytes) : null;
            if (frame == null) return null; //	not found yet, not a picture: the blank stays, retried later

            var small = TextureDecoder.Shrink(frame, Size);
            var bmp = TextureViewWindow.ToBitmap(small);
            if (TextureCache.Enabled)
            {
                // A failed write only costs the cached copy, and the picture is still returned.
                try { await using var fs = File.Create(png); bmp.Save(fs, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default); } catch (IOException) { }
            }
            return bmp;
        }
    }
}
