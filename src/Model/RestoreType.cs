/*
 * Restore type enum, with LOCAL = 0 and CLOUD = 1, each carrying a matching Description string.
 */
using System.ComponentModel;

namespace Installer.Model
{
    public enum RestoreType
    {
        [Description("LOCAL")]
        LOCAL = 0,
        [Description("CLOUD")]
        CLOUD
    }

}
