namespace Installer.Dto
{
    /// <summary>
    /// Database configuration saved in Mellevia Backup, with the encrypted connection string.
    /// </summary>
    public class BackupConfigDto
    {
        public string connection { get; set; }

        public BackupConfigDto(string connection)
        {
            this.connection = connection;
        }
    }
}
