using CmlLib.Core.Auth;

namespace SerenityCore.Abstractions.Interfaces.Services;

/// <summary>
/// Account sign-in for the game; the session is what launching passes to the game.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Determine whether the user is authenticated or not.
    /// </summary>
    Task<bool> IsAuthenticatedAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Authenticate or refresh the user's account.
    /// </summary>
    Task AuthenticateAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get an MSession account.
    /// </summary>
    Task<MSession> GetSessionAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Invalidates the current account and signs the user out.
    /// </summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
