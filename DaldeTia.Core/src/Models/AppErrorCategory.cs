/*
 * Sorts application failures into fixed categories, with None = 0 as the default value any
 * uninitialized field takes.
 */
namespace DaldeTia.Core.Models;

public enum AppErrorCategory
{
    None = 0,
    InvalidLink = 1,
    VideoNotFound = 2,
    AccessRequired = 3,
    HttpForbidden = 4,
    DrmProtected = 5,
    NoMatchingFormat = 6,
    Network = 7,
    DiskFull = 8,
    FfmpegFailed = 9,
    EngineUpdateRequired = 10,
    EngineMissing = 11,
    Cancelled = 12,
    Unknown = 13,
    /// <summary>
    /// Numbering continues past Unknown, so earlier members keep their values.
    /// </summary>
    RateLimited = 14,
    FileLocked = 15,
    FileTooLargeForFilesystem = 16,
    GeoRestricted = 17,
    UnsupportedFormat = 18,
    PaidOrParentalRestricted = 19,
    UnsupportedSite = 20,
}
