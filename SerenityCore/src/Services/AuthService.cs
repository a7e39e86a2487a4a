/*
 * Keeps a Minecraft session obtained through Microsoft sign-in, caching it in memory so repeated
 * checks don't hit the login flow. Every public method gets its login handler from
 * BuildHandlerAsync, which builds the MSAL client and a JELoginHandler once and reuses them, with
 * accounts persisted to "accounts.json" in the Data folder. IsAuthenticatedAsync tries only silent
 * sign-in and turns failures into false. AuthenticateAsync tries silent sign-in and falls back to
 * interactive sign-in, and GetSessionAsync relies on it when the cache is empty or invalid.
 * SignOutAsync signs out through the handler and drops the cached session.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using SerenityCore.Abstractions.Interfaces;
using SerenityCore.Abstractions.Interfaces.Services;
using SerenityCore.Utilities.Enums;
using XboxAuthNet.Game.Msal;
using XboxAuthNet.Game.Msal.OAuth;

namespace SerenityCore.Services
{
    public sealed class AuthService : IAuthService
    {
        #region Fields

        private readonly IFileStore _fileStore;
        private readonly ILogger<AuthService> _logger;

        /// <summary>
        /// Last session produced by silent or interactive sign-in. It is null before the first
        /// sign-in, after sign-out, and after a failed silent check, and every reader re-checks it
        /// with CheckIsValid before trusting it.
        /// </summary>
        private MSession? _session;
        private IPublicClientApplication? _clientApp;
        /// <summary>
        /// Created lazily by BuildHandlerAsync and then shared by all later calls, so the account
        /// file path and MSAL client are fixed after the first use.
        /// </summary>
        private JELoginHandler? _loginHandler;

        #endregion

        #region Constructor

        public AuthService(IFileStore fileStore, ILogger<AuthService> logger)
        {
            _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Never opens interactive sign-in. A valid cached session answers at once; otherwise the
        /// silent result replaces _session. Cancellation is rethrown, while any other exception,
        /// including one from building the handler, yields false.
        /// </summary>
        public async Task<bool> IsAuthenticatedAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_session is not null && _session.CheckIsValid())
            {
                _logger.LogDebug("Authentication check succeeded using the cached in-memory session.");
                return true;
            }

            _logger.LogDebug("No valid cached in-memory session was found. Attempting silent authentication check.");

            try
            {
                JELoginHandler loginHandler = await BuildHandlerAsync().ConfigureAwait(false);

                _session = await loginHandler.AuthenticateSilently(cancellationToken).ConfigureAwait(false);

                bool isAuthenticated = _session is not null && _session.CheckIsValid();

                if (isAuthenticated)
                {
                    _logger.LogInformation("Silent authentication check succeeded.");
                }
                else
                {
                    _logger.LogWarning("Silent authentication completed but did not produce a valid Minecraft session.");
                }

                return isAuthenticated;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Authentication check was cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                // Cleared so that an earlier session is not returned by GetSessionAsync after
                // silent sign-in has just failed.
                _session = null;
                _logger.LogInformation(ex, "Silent authentication check failed. The user is not currently authenticated.");
                return false;
            }
        }

        /// <summary>
        /// Interactive sign-in runs only when silent sign-in throws. A silent call that returns an
        /// invalid session without throwing skips the fallback and reaches the final check, which
        /// then throws.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("Starting authentication flow.");

            // Built outside the try block, so a failure to build the handler reaches the caller
            // directly instead of triggering interactive sign-in.
            JELoginHandler loginHandler = await BuildHandlerAsync().ConfigureAwait(false);

            try
            {
                _logger.LogDebug("Attempting silent authentication.");
                _session = await loginHandler.AuthenticateSilently(cancellationToken).ConfigureAwait(false);

                if (_session is not null && _session.CheckIsValid())
                {
                    _logger.LogInformation("Silent authentication succeeded.");
                }
                else
                {
                    _logger.LogWarning("Silent authentication completed but did not return a valid session.");
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Authentication was cancelled during silent authentication.");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Silent authentication failed. Falling back to interactive authentication.");

                // Exceptions from interactive sign-in are not caught here and propagate to the
                // caller.
                _session = await loginHandler.AuthenticateInteractively(cancellationToken).ConfigureAwait(false);

                if (_session is not null && _session.CheckIsValid())
                {
                    _logger.LogInformation("Interactive authentication succeeded.");
                }
                else
                {
                    _logger.LogWarning("Interactive authentication completed but did not return a valid session.");
                }
            }

            // Single check covering both the silent and the interactive path, so callers either
            // get a valid _session or an InvalidOperationException.
            if (_session is null || !_session.CheckIsValid())
            {
                _logger.LogError("Authentication failed because no valid Minecraft session was produced.");
                throw new InvalidOperationException("Authentication did not produce a valid Minecraft session.");
            }
        }

        /// <summary>
        /// Builds the handler even if none existed yet. _session is cleared only after Signout
        /// completes, so if Signout throws, the cached session remains.
        /// </summary>
        public async Task SignOutAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("Signing out the current user.");

            JELoginHandler loginHandler = await BuildHandlerAsync().ConfigureAwait(false);

            await loginHandler.Signout(cancellationToken).ConfigureAwait(false);

            _session = null;

            _logger.LogInformation("Sign-out completed and cached session was cleared.");
        }

        /// <summary>
        /// A valid cached session is returned without any network call. Otherwise AuthenticateAsync
        /// runs, which may show interactive sign-in, and its exceptions propagate unchanged.
        /// </summary>
        public async Task<MSession> GetSessionAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_session is not null && _session.CheckIsValid())
            {
                _logger.LogDebug("Returning a valid cached Minecraft session.");
                return _session;
            }

            _logger.LogDebug("No valid cached session was available. Attempting authentication before returning a session.");

            await AuthenticateAsync(cancellationToken).ConfigureAwait(false);

            if (_session is null || !_session.CheckIsValid())
            {
                _logger.LogError("A valid Minecraft session was not available after authentication.");
                throw new InvalidOperationException("No valid Minecraft session is available.");
            }

            _logger.LogDebug("Returning Minecraft session obtained from authentication flow.");
            return _session;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Takes no cancellation token, so the first build runs to completion once started.
        /// GetOrCreate makes sure the Data folder exists before the account manager is pointed at a
        /// file inside it.
        /// </summary>
        private async Task<JELoginHandler> BuildHandlerAsync()
        {
            if (_loginHandler is not null)
            {
                _logger.LogDebug("Reusing existing JELoginHandler instance.");
                return _loginHandler;
            }

            string accountDirectory = _fileStore.GetOrCreate(FolderLocation.Data);
            string accountFilePath = Path.Combine(accountDirectory, "accounts.json");

            _logger.LogInformation("Building MSAL client and login handler. Account cache path: {AccountFilePath}", accountFilePath);

            _clientApp = await MsalClientHelper.BuildApplicationWithCache("YOUR_AZURE_CLIENT_ID").ConfigureAwait(false);

            _loginHandler = new JELoginHandlerBuilder()
                .WithOAuthProvider(new MsalCodeFlowProvider(_clientApp))
                .WithAccountManager(accountFilePath)
                .Build();

            _logger.LogInformation("MSAL client and JELoginHandler were created successfully.");
            return _loginHandler;
        }

        #endregion
    }
}
