/*
 * Exception that carries an AppErrorCategory and optional technical details beside the message it
 * passes to the base Exception.
 */
using DaldeTia.Core.Models;

namespace DaldeTia.Core.Services;

public sealed class DownloaderException : Exception
{
    public DownloaderException(AppErrorCategory category, string message, string? technicalDetails = null)
        : base(message)
    {
        Category = category;
        TechnicalDetails = technicalDetails;
    }

    public AppErrorCategory Category { get; }
    public string? TechnicalDetails { get; }
}
