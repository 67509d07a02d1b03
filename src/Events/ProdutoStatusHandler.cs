/*
 * Delegate type for callbacks that report a Produto's STATUS, with an optional description
 * defaulting to null.
 */
using Installer.Model;

namespace Installer.Events
{
    public delegate void ProdutoStatusHandler(Produto produto, STATUS status, string description = null);
}
