/*
 * Chooses compression: None is the default, followed by three HEVC variants.
 */
namespace DaldeTia.Core.Models;

public enum CompressionMode
{
    None = 0,
    HevcAuto = 1,
    HevcCpu = 2,
    HevcGpu = 3,
}
