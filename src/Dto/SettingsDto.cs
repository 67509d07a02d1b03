namespace Installer.Dto
{
    /// <summary>
    /// Settings published for the installer: its current version and the least versions of the
    /// Updater and of Mellevia Backup.
    /// </summary>
    public class SettingsDto
    {
        public string version { get; set; }
        public string minUpdater { get; set; }
        public string minBackup { get; set; }

        /// <summary>
        /// Used when the settings cannot be read: no version is newer than these, so no update is
        /// offered and nothing already installed is installed again.
        /// </summary>
        public void UseDefault()
        {
            version = "0.0.0.0";
            minUpdater = "0.0.0.0";
            minBackup = "0.0.0.0";
        }
    }
}
