/*
 * Exposes a standard LoggerFactory seeded with the Unity provider as the app's ILoggerFactory.
 * Loggers it creates forward to that provider and to any provider added later, and disposing it
 * disposes the inner factory.
 */
using System;
using Microsoft.Extensions.Logging;

using MELogger = Microsoft.Extensions.Logging.ILogger;

namespace SerenityLauncher.Loggers;

public sealed class UnityLoggerFactory : ILoggerFactory
{
    private readonly LoggerFactory _innerFactory;

    public UnityLoggerFactory(UnityLoggerProvider unityLoggerProvider)
    {
        if (unityLoggerProvider is null)
        {
            throw new ArgumentNullException(nameof(unityLoggerProvider));
        }

        // The Unity provider is the only provider at construction, so every logger reaches the
        // Unity console and sink from the start.
        _innerFactory = new LoggerFactory(new[] { unityLoggerProvider });
    }

    public MELogger CreateLogger(string categoryName)
    {
        return _innerFactory.CreateLogger(categoryName);
    }

    public void AddProvider(ILoggerProvider provider)
    {
        _innerFactory.AddProvider(provider);
    }

    public void Dispose()
    {
        _innerFactory.Dispose();
    }
}
