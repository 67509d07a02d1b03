/*
 * Holds a single size figure as a 64-bit number.
 */
namespace Installer.Dto
{
    public class BackupStatusPlanDto
    {
        public long size { get; set; }
    }
}
