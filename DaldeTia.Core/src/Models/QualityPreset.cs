/*
 * Quality presets: Fast is the default, and fixed-height fast presets follow.
 */
namespace DaldeTia.Core.Models;

public enum QualityPreset
{
    Fast = 0,
    AutoOptimized = 1,
    Best = 2,
    SmallSize = 3,
    P1080Fast = 4,
    P720Fast = 5,
    P480Fast = 6,
    P360Fast = 7,
}
