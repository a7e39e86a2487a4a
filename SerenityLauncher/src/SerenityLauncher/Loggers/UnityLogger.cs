/*
 * Turns Microsoft.Extensions.Logging calls into one text entry each, prints the entry to the Unity
 * console at a matching severity, and copies it into the shared UnityLogSink. The minimum level is
 * fetched through a delegate on every check, so a change made on the provider reaches loggers that
 * already exist.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using UnityEngine;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace SerenityLauncher.Loggers;

public sealed class UnityLogger : ILogger
{
    private readonly string _categoryName;
    private readonly UnityLogSink _sink;
    private readonly Func<Microsoft.Extensions.Logging.LogLevel> _minimumLevelProvider;

    public UnityLogger(
        string categoryName,
        UnityLogSink sink,
        Func<Microsoft.Extensions.Logging.LogLevel> minimumLevelProvider)
    {
        _categoryName = categoryName ?? throw new ArgumentNullException(nameof(categoryName));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _minimumLevelProvider = minimumLevelProvider ?? throw new ArgumentNullException(nameof(minimumLevelProvider));
    }

    /// <summary>
    /// Scopes are not tracked; every call gets the same no-op instance.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state)
        where TState : notnull
    {
        return NullScope.Instance;
    }

    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
    {
        // Setting the minimum to None turns off every standard level, since each one ranks below
        // None.
        return logLevel != Microsoft.Extensions.Logging.LogLevel.None
            && logLevel >= _minimumLevelProvider();
    }

    public void Log<TState>(
        Microsoft.Extensions.Logging.LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // The level check comes first, so a disabled call returns quietly even with a null
        // formatter.
        if (!IsEnabled(logLevel))
        {
            return;
        }

        if (formatter is null)
        {
            throw new ArgumentNullException(nameof(formatter));
        }

        string message = formatter(state, exception);

        // An entry needs text or an exception; a blank message with no exception is dropped.
        if (string.IsNullOrWhiteSpace(message) && exception is null)
        {
            return;
        }

        var builder = new StringBuilder();

        // The header uses local time; for example, level Warning in category Foo gives "[<local
        // time>] [Warning] [Foo]".
        builder
            .Append('[')
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
            .Append("] [")
            .Append(logLevel)
            .Append("] [")
            .Append(_categoryName)
            .Append(']');

        // The event part appears when the Id is nonzero or a name is set: Id 0 named Saved gives "
        // [EventId: 0 - Saved]", and Id 7 with no name gives " [EventId: 7]".
        if (eventId.Id != 0 || !string.IsNullOrWhiteSpace(eventId.Name))
        {
            builder
                .Append(" [EventId: ")
                .Append(eventId.Id);

            if (!string.IsNullOrWhiteSpace(eventId.Name))
            {
                builder
                    .Append(" - ")
                    .Append(eventId.Name);
            }

            builder.Append(']');
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            builder
                .Append(' ')
                .Append(message);
        }

        if (exception is not null)
        {
            // The exception goes on its own line through its ToString, which includes the stack
            // trace.
            builder
                .AppendLine()
                .Append(exception);
        }

        var output = builder.ToString();

        switch (logLevel)
        {
            case Microsoft.Extensions.Logging.LogLevel.Trace:
            case Microsoft.Extensions.Logging.LogLevel.Debug:
            case Microsoft.Extensions.Logging.LogLevel.Information:
                Debug.Log(output);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Warning:
                Debug.LogWarning(output);
                break;

            case Microsoft.Extensions.Logging.LogLevel.Error:
            case Microsoft.Extensions.Logging.LogLevel.Critical:
                Debug.LogError(output);
                break;

            // Levels outside the named ones end up here and return before the sink, so the sink
            // holds only entries that were printed.
            default:
                return;
        }

        _sink.Append(output);
    }

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();

        private NullScope()
        {
        }

        public void Dispose()
        {
        }
    }
}
