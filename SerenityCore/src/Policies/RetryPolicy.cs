/*
 * Runs an asynchronous operation up to a configured number of attempts, with an exponentially
 * growing, capped and jittered wait after each attempt that fails with a retryable exception. The
 * result-less overload wraps its operation into the generic one. The generic overload checks the
 * options, then loops over attempts. It sorts each failure through ordered catch clauses: first
 * task cancellations the caller did not request, then other cancellations, then retryable errors,
 * then everything else. Only HTTP request errors, I/O errors and task cancellations count as
 * retryable; any other exception is logged and rethrown at once.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SerenityCore.Abstractions.Interfaces.Policies;
using SerenityCore.Models.Configuration;

namespace SerenityCore.Policies;

public sealed class RetryPolicy : IRetryPolicy
{
    /// <summary>
    /// Not checked here; ValidateOptions reads these values again at the start of every
    /// ExecuteAsync call.
    /// </summary>
    private readonly RetryPolicyOptions _options;
    private readonly ILogger<RetryPolicy> _logger;
    /// <summary>
    /// One shared Random for all instances; Random.Shared is thread-safe, so concurrent retries
    /// can share it.
    /// </summary>
    private static readonly Random _random = Random.Shared;

    public RetryPolicy(
        RetryPolicyOptions options,
        ILogger<RetryPolicy> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Execute an operation without returning a value, retrying automatically on transient failures.
    /// </summary>
    /// <param name="operation">The operation to execute (takes CancellationToken).</param>
    /// <param name="operationName">Name of the operation for logging.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        string operationName,
        CancellationToken cancellationToken = default)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        if (string.IsNullOrWhiteSpace(operationName))
        {
            throw new ArgumentException("Operation name cannot be null, empty, or whitespace.", nameof(operationName));
        }

        // Adapts the operation to the generic overload by returning a discarded null result, so
        // both overloads share one retry loop and its logging.
        await ExecuteAsync<object>(
            async (token) =>
            {
                await operation(token).ConfigureAwait(false);
                return null!;
            },
            operationName,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Execute an operation that returns a value, retrying automatically on transient failures.
    /// </summary>
    /// <typeparam name="T">The return type of the operation.</typeparam>
    /// <param name="operation">The operation to execute (takes CancellationToken).</param>
    /// <param name="operationName">Name of the operation for logging.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The result of the operation.</returns>
    public async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        string operationName,
        CancellationToken cancellationToken = default)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        if (string.IsNullOrWhiteSpace(operationName))
        {
            throw new ArgumentException("Operation name cannot be null, empty, or whitespace.", nameof(operationName));
        }

        // Invalid options throw InvalidOperationException here, before the operation ever runs; a
        // positive MaxAttempts also guarantees the loop body runs at least once.
        ValidateOptions();

        Exception? lastException = null;

        for (var attempt = 1; attempt <= _options.MaxAttempts; attempt++)
        {
            // Sits outside the try, so a cancellation seen between attempts propagates directly,
            // without passing through the catch clauses or their logging.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if (attempt > 1)
                {
                    _logger.LogInformation(
                        "Retrying operation {OperationName}. Attempt {Attempt} of {MaxAttempts}.",
                        operationName,
                        attempt,
                        _options.MaxAttempts);
                }

                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception)
                when (!cancellationToken.IsCancellationRequested && IsRetryable(exception))
            {
                // Reached only when the caller's token is not cancelled and the exception is a
                // TaskCanceledException, the one cancellation type IsRetryable accepts.
                lastException = exception;

                if (attempt == _options.MaxAttempts)
                {
                    _logger.LogError(
                        exception,
                        "Operation {OperationName} failed after {MaxAttempts} attempts due to repeated timeout or cancellation-like transient failures.",
                        operationName,
                        _options.MaxAttempts);

                    // A bare throw keeps the original exception and stack trace, so after the last
                    // attempt the caller sees the operation's own exception, not a wrapper.
                    throw;
                }

                var delay = CalculateDelay(attempt);

                _logger.LogWarning(
                    exception,
                    "Operation {OperationName} timed out or was transiently cancelled on attempt {Attempt} of {MaxAttempts}. Retrying after {DelayMs}ms.",
                    operationName,
                    attempt,
                    _options.MaxAttempts,
                    (int)delay.TotalMilliseconds);

                // Because the caller's token is passed in, a cancellation during the wait throws
                // from inside this catch block, and that exception leaves the method without
                // reaching the sibling clauses.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Catches caller cancellations as well as OperationCanceledExceptions that are not
                // TaskCanceledException; neither is retried.
                _logger.LogInformation(
                    "Operation {OperationName} was cancelled by the caller.",
                    operationName);

                throw;
            }
            catch (Exception exception) when (IsRetryable(exception))
            {
                // HttpRequestException and IOException land here; TaskCanceledException was
                // already taken by one of the two earlier clauses, whatever the state of its
                // token.
                lastException = exception;

                if (attempt == _options.MaxAttempts)
                {
                    _logger.LogError(
                        exception,
                        "Operation {OperationName} failed after {MaxAttempts} attempts.",
                        operationName,
                        _options.MaxAttempts);

                    throw;
                }

                var delay = CalculateDelay(attempt);

                _logger.LogWarning(
                    exception,
                    "Operation {OperationName} failed with a transient error on attempt {Attempt} of {MaxAttempts}. Retrying after {DelayMs}ms.",
                    operationName,
                    attempt,
                    _options.MaxAttempts,
                    (int)delay.TotalMilliseconds);

                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any exception IsRetryable rejects, including InvalidDataException,
                // ArgumentException and InvalidOperationException, fails on its first occurrence
                // without a delay.
                _logger.LogError(
                    exception,
                    "Operation {OperationName} failed with a non-retryable error on attempt {Attempt}.",
                    operationName,
                    attempt);

                throw;
            }
        }

        // Not reached while MaxAttempts is positive, because the last attempt always returns or
        // rethrows; lastException would become the inner exception if the loop ended any other
        // way.
        throw new InvalidOperationException(
            $"Retry policy exited unexpectedly for operation '{operationName}'.",
            lastException);
    }

    private void ValidateOptions()
    {
        if (_options.MaxAttempts <= 0)
        {
            throw new InvalidOperationException("RetryPolicyOptions.MaxAttempts must be greater than zero.");
        }

        if (_options.BaseDelayMilliseconds < 0)
        {
            throw new InvalidOperationException("RetryPolicyOptions.BaseDelayMilliseconds cannot be negative.");
        }

        if (_options.BackoffMultiplier < 1.0)
        {
            throw new InvalidOperationException("RetryPolicyOptions.BackoffMultiplier must be greater than or equal to 1.");
        }

        if (_options.MaxDelayMilliseconds < 0)
        {
            throw new InvalidOperationException("RetryPolicyOptions.MaxDelayMilliseconds cannot be negative.");
        }
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, which is why the first catch
    /// clause in ExecuteAsync can consult this method; the explicit false arms give the same answer
    /// as the default arm.
    /// </summary>
    private static bool IsRetryable(Exception exception)
    {
        return exception switch
        {
            HttpRequestException => true,
            IOException => true,
            TaskCanceledException => true,
            InvalidDataException => false,
            ArgumentException => false,
            InvalidOperationException => false,
            _ => false
        };
    }

    private TimeSpan CalculateDelay(int attempt)
    {
        // Attempt n waits BaseDelayMilliseconds times BackoffMultiplier to the power n-1; with
        // base 500, multiplier 2 and max 5000, attempt 3 gives 500 × 4 = 2000 ms, and attempt 5
        // gives 8000, which is capped to 5000.
        var exponentialDelay =
            _options.BaseDelayMilliseconds * Math.Pow(_options.BackoffMultiplier, attempt - 1);

        var cappedDelay = Math.Min(exponentialDelay, _options.MaxDelayMilliseconds);
        // Jitter of 0 to 149 ms is added after the cap, so the real wait can exceed
        // MaxDelayMilliseconds by up to 149 ms, for example 5000 to 5149 ms.
        var jitter = _random.Next(0, 150);

        return TimeSpan.FromMilliseconds(cappedDelay + jitter);
    }
}
