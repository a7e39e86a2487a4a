namespace SerenityCore.Abstractions.Interfaces.Clients;

/// <summary>
/// Provides a service that handles HTTP requests.
/// </summary>
public interface IHttpClient
{
    /// <summary>
    /// Gets a resource from the specified URI without blocking the calling thread.
    /// </summary>
    /// <param name="uri">The URI to request the resource from.</param>
    /// <param name="completionOption">The completion option.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The received response.</returns>
    Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption completionOption, CancellationToken cancellationToken);
}
