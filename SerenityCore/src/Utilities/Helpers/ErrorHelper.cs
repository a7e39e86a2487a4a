using System;
using System.IO;
using System.Net.Http;
using SerenityCore.Errors;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Utilities.Helpers
{
    /// <summary>
    /// Translates any exception into a LauncherError that pairs a category with a fixed user-facing
    /// message and keeps the original exception.
    /// </summary>
    public static class ErrorHelper
    {
        public static LauncherError Map(Exception exception)
        {
            if (exception is null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            // Arms are tested top to bottom and the first matching type wins, so derived types
            // fall into their base's arm. TaskCanceledException maps to Cancelled,
            // FileNotFoundException to Network through IOException, ArgumentNullException to
            // Configuration, and ObjectDisposedException to Launch through
            // InvalidOperationException.
            return exception switch
            {
                OperationCanceledException =>
                    new LauncherError(
                        LauncherErrorType.Cancelled,
                        "The operation was cancelled.",
                        exception),

                HttpRequestException =>
                    new LauncherError(
                        LauncherErrorType.Network,
                        "A network error occurred.",
                        exception),

                IOException =>
                    new LauncherError(
                        LauncherErrorType.Network,
                        "A file or network I/O error occurred.",
                        exception),

                InvalidDataException =>
                    new LauncherError(
                        LauncherErrorType.Manifest,
                        "Invalid or corrupt data was encountered.",
                        exception),

                ArgumentException =>
                    new LauncherError(
                        LauncherErrorType.Configuration,
                        "Invalid configuration or input.",
                        exception),

                InvalidOperationException =>
                    new LauncherError(
                        LauncherErrorType.Launch,
                        "The operation could not be completed due to an invalid state.",
                        exception),

                _ =>
                    new LauncherError(
                        LauncherErrorType.Unknown,
                        "An unexpected error occurred.",
                        exception)
            };
        }
    }
}
