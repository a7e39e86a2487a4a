/*
 * Adapts ILoggerFactory to the generic ILogger<T> that services request. It creates one inner
 * logger named after T and forwards every call to it unchanged.
 */
using System;
using Microsoft.Extensions.Logging;

using MELogger = Microsoft.Extensions.Logging.ILogger;

namespace SerenityLauncher.Loggers;

public sealed class VContainerLogger<T> : ILogger<T>
{
    private readonly MELogger _innerLogger;

    public VContainerLogger(ILoggerFactory loggerFactory)
    {
        if (loggerFactory is null)
        {
            throw new ArgumentNullException(nameof(loggerFactory));
        }

        // The category is the full type name, such as
        // "SerenityLauncher.Managers.ApplicationManager", falling back to the short name when
        // FullName is null.
        _innerLogger = loggerFactory.CreateLogger(typeof(T).FullName ?? typeof(T).Name);
    }

    public IDisposable BeginScope<TState>(TState state)
        where TState : notnull
    {
        return _innerLogger.BeginScope(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return _innerLogger.IsEnabled(logLevel);
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        _innerLogger.Log(logLevel, eventId, state, exception, formatter);
    }
}
