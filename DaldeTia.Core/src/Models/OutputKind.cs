/*
 * Chooses MP4 or MP3 output; Mp4 is the zero default.
 */
namespace DaldeTia.Core.Models;

public enum OutputKind
{
    Mp4 = 0,
    Mp3 = 1,
}
