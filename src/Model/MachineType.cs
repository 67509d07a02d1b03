/*
 * Enum of machine types, each tagged with an uppercase Description string.
 */
using System.ComponentModel;

namespace Installer.Model
{
    enum MachineType
    {
        /// <summary>
        /// Set to 0 explicitly, so a default MachineType is Server.
        /// </summary>
        [Description("SERVER")]
        Server = 0,
        [Description("WORKSTATION")]
        Workstation
    }
}
