namespace Installer.Dto
{
    /// <summary>
    /// Answer of the local Updater service to statusupdater.
    /// </summary>
    public class UpdaterStatus
    {
        public ResultDto StatusUpdaterResult { get; set; }

        public class ResultDto
        {
            public ConfiguracaoDto Configuracao { get; set; }
        }

        public class ConfiguracaoDto
        {
            public string Versao { get; set; }
        }
    }
}
