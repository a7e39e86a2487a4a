/*
 * Hands out UnityLogger instances that all share one sink and one minimum level. Each logger reads
 * the level through a closure over the field, so SetMinimumLevel changes filtering for loggers
 * already handed out.
 */
using System;
using Microsoft.Extensions.Logging;

using MELogger = Microsoft.Extensions.Logging.ILogger;

namespace SerenityLauncher.Loggers;

public sealed class UnityLoggerProvider : ILoggerProvider
{
    private readonly UnityLogSink _sink;
    private Microsoft.Extensions.Logging.LogLevel _minimumLevel;
    private bool _disposed;

    public UnityLoggerProvider(
        UnityLogSink sink,
        Microsoft.Extensions.Logging.LogLevel minimumLevel = Microsoft.Extensions.Logging.LogLevel.Information)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _minimumLevel = minimumLevel;
    }

    public MELogger CreateLogger(string categoryName)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(UnityLoggerProvider));
        }

        return new UnityLogger(
            categoryName,
            _sink,
            () => _minimumLevel);
    }

    public void SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel minimumLevel)
    {
        _minimumLevel = minimumLevel;
    }

    public void Dispose()
    {
        // Only blocks new loggers; loggers created earlier keep writing to the sink.
        _disposed = true;
    }
}
