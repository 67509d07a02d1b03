using Installer.Model;

namespace Installer.Events
{
    /// <summary>
    /// Reports a PostgreSQL or restore step: its status, a text for the screen and a percentage.
    /// </summary>
    public delegate void DatabaseStatusHandler(STATUS_DB status, string description, int progress);
}
