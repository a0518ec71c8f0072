/*
 * Hands LibreMetaverse a logger factory in which every category gets a logger writing to the same
 * caller-supplied string sink. Each message is formatted by the library's own formatter, with any
 * exception's type and text appended.
 */
using LibreMetaverse;
using Microsoft.Extensions.Logging;

namespace FenraLin.Net;

/// <summary>
/// Routes LibreMetaverse's warnings and errors into MC's message log;
/// anything below Warning is dropped.
/// </summary>
public static class LibraryLog
{
    public static void SendTo(Action<string> sink)
    {
        var factory = LoggerFactory.Create(b =>
        {
            // Both this minimum and Sink.IsEnabled filter at Warning, so Information and lower
            // never reach the sink.
            b.SetMinimumLevel(LogLevel.Warning);
            b.AddProvider(new Provider(sink));
        });
        Logger.SetLoggerFactory(factory, "LibreMetaverse");
    }

    private sealed class Provider(Action<string> sink) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Sink(sink);
        public void Dispose() { }
    }

    private sealed class Sink(Action<string> sink) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => sink != null && level >= LogLevel.Warning;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            string message = formatter(state, ex);
            // Only the outermost exception's type and message are added; inner exceptions and
            // stack traces are left out.
            if (ex is { } first)
                message += $" ({first.GetType().Name}: {first.Message})";
            sink!(message);
        }
    }
}
