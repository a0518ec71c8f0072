/*
 * Adapts the host's thread interface to Avalonia's UI dispatcher, so hosting code can queue work
 * or await a result on the UI thread through the shared Instance.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using FenraLin.Hosting;

namespace FenraLin.UI
{
    /// <summary>IHostThread over Dispatcher.UIThread.</summary>
    public sealed class UiThread : IHostThread
    {
        public static readonly UiThread Instance = new();

        public void Post(Action action) => Dispatcher.UIThread.Post(action);
        public Task<T> InvokeAsync<T>(Func<Task<T>> action) => Dispatcher.UIThread.InvokeAsync(action);
    }
}
