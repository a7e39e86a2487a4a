/*
 * Launcher-wide progress snapshot tagged with a launch phase, carrying optional byte and task
 * counters. Only the status message is validated; the counters are stored unchecked.
 */
using SerenityCore.States;

namespace SerenityCore.Models.Progress;

/// <summary>
/// Represents launcher-level progress across installation and launch preparation.
/// </summary>
public sealed class LauncherProgress
{
    public LaunchState Phase { get; }
    public string StatusMessage { get; }

    public string? CurrentItemName { get; }

    public long? BytesCompleted { get; }
    public long? BytesTotal { get; }
    public double? BytesPerSecond { get; }

    public int? TasksCompleted { get; }
    public int? TasksTotal { get; }

    public double? PercentComplete
    {
        get
        {
            // Bytes take precedence over tasks. With 50 of 200 bytes and 3 of 4 tasks, the result
            // is 25, not 75. Tasks are used only when a byte value is missing or the byte total is
            // zero or negative.
            if (BytesCompleted.HasValue && BytesTotal.HasValue && BytesTotal.Value > 0)
            {
                return (BytesCompleted.Value / (double)BytesTotal.Value) * 100.0;
            }

            if (TasksCompleted.HasValue && TasksTotal.HasValue && TasksTotal.Value > 0)
            {
                return (TasksCompleted.Value / (double)TasksTotal.Value) * 100.0;
            }

            // Null when neither counter pair has both values and a positive total.
            return null;
        }
    }

    public LauncherProgress(
        LaunchState phase,
        string statusMessage,
        string? currentItemName = null,
        long? bytesCompleted = null,
        long? bytesTotal = null,
        double? bytesPerSecond = null,
        int? tasksCompleted = null,
        int? tasksTotal = null)
    {
        if (string.IsNullOrWhiteSpace(statusMessage))
        {
            throw new ArgumentException(
                "Status message cannot be null, empty, or whitespace.",
                nameof(statusMessage));
        }

        Phase = phase;
        StatusMessage = statusMessage;
        CurrentItemName = currentItemName;
        BytesCompleted = bytesCompleted;
        BytesTotal = bytesTotal;
        BytesPerSecond = bytesPerSecond;
        TasksCompleted = tasksCompleted;
        TasksTotal = tasksTotal;
    }
}
