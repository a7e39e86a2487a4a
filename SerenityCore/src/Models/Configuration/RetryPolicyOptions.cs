/*
 * Retry tuning defaults: three attempts, a 500 ms base delay, a backoff multiplier of 2.0 and a
 * maximum delay of 3000 ms.
 */
namespace SerenityCore.Models.Configuration;

public sealed class RetryPolicyOptions
{
    public static RetryPolicyOptions Default { get; } = new();
    
    public int MaxAttempts { get; set; } = 3;

    public int BaseDelayMilliseconds { get; set; } = 500;

    public double BackoffMultiplier { get; set; } = 2.0;

    public int MaxDelayMilliseconds { get; set; } = 3000;
}
