/*
 * Delegate type for callbacks that receive a list of Produto items.
 */
using Installer.Model;
using System.Collections.Generic;

namespace Installer.Events
{
    public delegate void RetryInstallationHandler(List<Produto> produto);
}
