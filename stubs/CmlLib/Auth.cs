// Stand-in for CmlLib.Core.Auth, its Microsoft sign-in and XboxAuthNet.Game.Msal. Sign-in is a
// service that is not rebuilt: the account manager's file holds the signed-in account, and an
// interactive sign-in signs in the local user.
using System.Text.Json;
using CmlLib.Core.Auth;
using Microsoft.Identity.Client;
using XboxAuthNet.Game.Msal.OAuth;

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; set; }
        public string? UUID { get; set; }
        public string? AccessToken { get; set; }

        public bool CheckIsValid()
            => !string.IsNullOrWhiteSpace(Username)
               && !string.IsNullOrWhiteSpace(UUID)
               && !string.IsNullOrWhiteSpace(AccessToken);
    }
}

namespace CmlLib.Core.Auth.Microsoft
{
    public class JELoginHandlerBuilder
    {
        private string? _accountFilePath;

        public JELoginHandlerBuilder WithOAuthProvider(MsalCodeFlowProvider provider)
        {
            // The provider is only checked for null and then dropped, whereas the real builder
            // keeps it for the sign-in.
            ArgumentNullException.ThrowIfNull(provider);
            return this;
        }

        public JELoginHandlerBuilder WithAccountManager(string filePath)
        {
            _accountFilePath = filePath;
            return this;
        }

        public JELoginHandler Build()
            => new(_accountFilePath ?? throw new InvalidOperationException("No account manager was given."));
    }

    public class JELoginHandler
    {
        private readonly string _accountFilePath;

        internal JELoginHandler(string accountFilePath)
        {
            _accountFilePath = accountFilePath;
        }

        /// <summary>
        /// Returns the stored account; throws when no one is signed in.
        /// </summary>
        public async Task<MSession> AuthenticateSilently(CancellationToken cancellationToken = default)
        {
            // Nothing is refreshed: the stored session comes back exactly as it was written,
            // whereas the real handler renews tokens through Microsoft's sign-in.
            if (!File.Exists(_accountFilePath))
                throw new InvalidOperationException("No account is signed in.");

            await using var stream = File.OpenRead(_accountFilePath);
            return await JsonSerializer.DeserializeAsync<MSession>(stream, cancellationToken: cancellationToken)
                   ?? throw new InvalidOperationException("The stored account is empty.");
        }

        /// <summary>
        /// Signs in the local user and stores the account.
        /// </summary>
        public async Task<MSession> AuthenticateInteractively(CancellationToken cancellationToken = default)
        {
            // The UUID and the token are fresh random GUIDs, not values issued by Microsoft's
            // sign-in.
            var session = new MSession
            {
                Username = Environment.UserName,
                UUID = Guid.NewGuid().ToString("N"),
                AccessToken = Guid.NewGuid().ToString("N")
            };

            Directory.CreateDirectory(Path.GetDirectoryName(_accountFilePath)!);
            await File.WriteAllTextAsync(_accountFilePath, JsonSerializer.Serialize(session), cancellationToken);
            return session;
        }

        public Task Signout(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(_accountFilePath);
            return Task.CompletedTask;
        }
    }
}

namespace XboxAuthNet.Game.Msal
{
    public static class MsalClientHelper
    {
        public static Task<IPublicClientApplication> BuildApplicationWithCache(string clientId)
            => Task.FromResult(PublicClientApplicationBuilder.Create(clientId)
                .WithRedirectUri("http://localhost")
                .Build());
    }
}

namespace XboxAuthNet.Game.Msal.OAuth
{
    public class MsalCodeFlowProvider
    {
        public MsalCodeFlowProvider(IPublicClientApplication application)
        {
            ArgumentNullException.ThrowIfNull(application);
        }
    }
}
