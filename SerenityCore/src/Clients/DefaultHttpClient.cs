using System.Net.Http;
using SerenityCore.Abstractions.Interfaces.Clients;

namespace SerenityCore.Clients;

/// <summary>
/// Provides the default implementation of the <see cref="IHttpClient" /> interface.
/// </summary>
public sealed class DefaultHttpClient : IHttpClient, IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DefaultHttpClient" /> class.
    /// </summary>
    public DefaultHttpClient()
    {
        // One client is kept for the lifetime of this instance so its connections are reused; a
        // request longer than 100 seconds is cancelled.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EvnonexLauncher/1.0");
    }

    /// <inheritdoc />
    public Task<HttpResponseMessage> GetAsync(
        Uri requestUri,
        HttpCompletionOption completionOption,
        CancellationToken cancellationToken = default)
    {
        if (requestUri == null)
            throw new ArgumentNullException(nameof(requestUri));

        // Relative URIs are rejected because no BaseAddress is set on the inner client.
        if (!requestUri.IsAbsoluteUri)
            throw new ArgumentException("Request URI must be absolute.", nameof(requestUri));

        ThrowIfDisposed();

        // The caller owns the returned response and must dispose it, especially with
        // ResponseHeadersRead.
        return _httpClient.GetAsync(requestUri, completionOption, cancellationToken);
    }
    
    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls are a no-op.
        if (_disposed)
            return;

        _httpClient.Dispose();
        _disposed = true;
    }

    private readonly HttpClient _httpClient;
    private bool _disposed;

    /// <summary>
    /// Throws if this instance has been disposed.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DefaultHttpClient));
    }
}
