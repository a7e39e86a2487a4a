/*
 * Carries one launcher failure as an immutable set of error category, message text and optional
 * causing exception, all fixed when constructed.
 */
using System;
using SerenityCore.States;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Errors;

public sealed class LauncherError
{
    public LauncherError(LauncherErrorType type, string message, Exception? exception)
    {
        Type = type;
        Message = message;
        Exception = exception;
    }

    public LauncherErrorType Type { get; }
    public string Message { get; }
    public Exception? Exception { get; }
}
