namespace SerenityCore.Abstractions.Interfaces.Policies;

/// <summary>
/// Represents a retry policy for asynchronous operations.
/// </summary>
public interface IRetryPolicy
{
    /// <summary>
    /// Executes an asynchronous operation using the configured retry policy.
    /// </summary>
    /// <param name="operation">The operation to execute.</param>
    /// <param name="operationName">The operation name.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        string operationName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes an asynchronous operation using the configured retry policy.
    /// </summary>
    /// <typeparam name="T">The operation result type.</typeparam>
    /// <param name="operation">The operation to execute.</param>
    /// <param name="operationName">The operation name.</param>
    /// <param name="cancellationToken">The cancellation token to cancel execution.</param>
    Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        string operationName,
        CancellationToken cancellationToken = default);
}
