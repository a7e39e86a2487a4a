/*
 * Tests the download service against a LocalServer. A file is fetched and checked by its SHA-512,
 * skipped when it is already valid, and fetched again when damaged. A hash mismatch leaves no new
 * file behind. The retry policy is tested on its own, counting calls to see which exceptions are
 * retried and how cancellation stops it.
 */
using System.IO;
using System.Net.Http;
using SerenityCore.Clients;
using SerenityCore.Models.Progress;
using SerenityCore.Models.Results;

namespace Serenity.Tests;

public class DownloadTests
{
    [Fact]
    public async Task FileIsDownloadedThenSkippedThenReplacedWhenDamaged()
    {
        using var store = new TempFileStore();
        using var server = new LocalServer();
        using var client = new DefaultHttpClient();
        var body = new byte[200_000];
        // Seed 1 gives the same 200,000 bytes on every run.
        new Random(1).NextBytes(body);
        var uri = server.Add("mod.jar", body);
        // The hash is passed in upper case, so the service accepts upper-case hex.
        var hash = Support.Sha512(body).ToUpperInvariant();
        // The nested folder does not exist yet; the download creates it.
        var target = Path.Combine(store.Root, "nested", "mod.jar");
        var downloads = Support.Downloads(client);
        var reports = new List<DownloadProgress>();

        var first = await downloads.DownloadFileAsync(uri, target, hash, new SyncProgress(reports));
        Assert.Equal((DownloadOutcome.Downloaded, true, 200_000L), (first.Outcome, first.HashVerified, first.BytesDownloaded));
        Assert.Equal(body, File.ReadAllBytes(target));
        Assert.True(reports[^1].IsCompleted);

        var second = await downloads.DownloadFileAsync(uri, target, hash);
        Assert.Equal((DownloadOutcome.SkippedAlreadyValid, 0L), (second.Outcome, second.BytesDownloaded));
        // The server saw one request in all, so the second call was decided from the local file
        // alone.
        Assert.Equal(1, server.Requests);

        File.WriteAllText(target, "damaged");
        Assert.False(downloads.VerifyFileHash(target, hash));
        var third = await downloads.DownloadFileAsync(uri, target, hash);
        Assert.Equal(DownloadOutcome.ReplacedInvalid, third.Outcome);
        Assert.True(downloads.VerifyFileHash(target, hash));
    }

    [Fact]
    public async Task HashMismatchLeavesNoFileAndTheOldOneInPlace()
    {
        using var store = new TempFileStore();
        using var server = new LocalServer();
        using var client = new DefaultHttpClient();
        var uri = server.Add("mod.jar", "served content");
        var target = Path.Combine(store.Root, "mod.jar");
        var downloads = Support.Downloads(client);

        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.DownloadFileAsync(uri, target, Support.Sha512("expected")));
        // The folder is empty, so the rejected download left neither the target nor a partial
        // file, and only one request shows it was not retried.
        Assert.Empty(Directory.GetFiles(store.Root));
        Assert.Equal(1, server.Requests);

        File.WriteAllText(target, "old");
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.DownloadFileAsync(uri, target, Support.Sha512("expected")));
        Assert.Equal("old", File.ReadAllText(target));
        Assert.Single(Directory.GetFiles(store.Root));

        // abc is not a SHA-512 hex string and is refused as an argument.
        await Assert.ThrowsAsync<ArgumentException>(() => downloads.DownloadFileAsync(uri, target, "abc"));
    }

    [Fact]
    public async Task RetryPolicyRetriesOnlyTransientErrors()
    {
        var retry = Support.Retry(attempts: 3);
        var calls = 0;

        // Calls 1 and 2 throw HttpRequestException; the third returns ok, within the 3 attempts.
        var result = await retry.ExecuteAsync(_ => ++calls < 3 ? throw new HttpRequestException("down") : Task.FromResult("ok"), "flaky");
        Assert.Equal(("ok", 3), (result, calls));

        calls = 0;
        // IOException is retried too, and after the third attempt the exception is thrown to the
        // caller.
        await Assert.ThrowsAsync<IOException>(() => retry.ExecuteAsync(_ => { calls++; throw new IOException("disk"); }, "always"));
        Assert.Equal(3, calls);

        calls = 0;
        // InvalidDataException is not retried: one call.
        await Assert.ThrowsAsync<InvalidDataException>(() => retry.ExecuteAsync(_ => { calls++; throw new InvalidDataException("bad"); }, "bad"));
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task RetryPolicyStopsAtTheCallersCancellation()
    {
        var retry = Support.Retry(attempts: 3);
        using var cancellation = new CancellationTokenSource();
        var calls = 0;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retry.ExecuteAsync(_ =>
        {
            calls++;
            cancellation.Cancel();
            // A TaskCanceledException after the caller's token is cancelled ends the retries at
            // one call, unlike a transient error.
            throw new TaskCanceledException();
        }, "cancelled", cancellation.Token));
        Assert.Equal(1, calls);

        // A token that is already cancelled still ends in OperationCanceledException, even for
        // work that would succeed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retry.ExecuteAsync(_ => Task.CompletedTask, "late", cancellation.Token));
    }

    /// <summary>
    /// Reports on the caller's thread, so the list is complete when the download returns.
    /// </summary>
    private sealed class SyncProgress(List<DownloadProgress> reports) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => reports.Add(value);
    }
}
