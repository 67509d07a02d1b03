/*
 * Enum of view controls numbered 0 to 6, where only Contract and ProductSelect carry Description
 * attributes.
 */
using System.ComponentModel;

namespace Installer.ViewModels
{
    enum Controls
    {
        [Description("Contract")]
        Contract = 0,
        [Description("ProductSelect")]
        ProductSelect = 1,
        InstallType = 2,
        Restore = 3,
        ConfirmInstall = 4,
        ProgressInstall = 5,
        Finished = 6
    }
}
