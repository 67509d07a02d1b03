namespace Installer.Dto
{
    /// <summary>
    /// Answer of the local Mellevia Backup service to /v1/info.
    /// </summary>
    public class BackupStatus
    {
        public string version { get; set; }
    }
}
