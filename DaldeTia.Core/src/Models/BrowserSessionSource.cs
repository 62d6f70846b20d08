/*
 * Lists the browsers selectable as a session source; Chrome is zero.
 */
namespace DaldeTia.Core.Models;

public enum BrowserSessionSource
{
    Chrome = 0,
    Edge = 1,
    Firefox = 2,
}
