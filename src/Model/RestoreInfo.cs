/*
 * Restore choice for one line. Clear resets Restore to null and drops the backup, keeping the line
 * name and Type.
 */
namespace Installer.Model
{
    public class RestoreInfo
    {
        public string LinhaSistema { get; set; }
        public bool? Restore { get; set; }

        public RestoreType Type { get; set; }

        public Backup Backup { get; set; }

        public RestoreInfo(string linha)
        {
            LinhaSistema = linha;
        }

        public void Clear()
        {
            Restore = null;
            Backup = null;
        }
    }
}
