using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Installer.Services
{
    /// <summary>
    /// The downloads folder is stored in the registry value installer_files_path under
    /// SOFTWARE\Mellevia\Updater.
    /// </summary>
    class ConfiguracaoService
    {
        private static readonly String KEYPATH_CAMINHO_INSTALADOR = @"SOFTWARE\Mellevia\Updater";
        private static readonly String KEYNAME_CAMINHO_INSTALADOR = @"installer_files_path";

        /// <summary>
        /// Caminho padrão dos arquivos de download do instalador. <br/>
        /// O diretório será a pasta `Program Files` do disco que esta instalado o programa/windows. <br/>
        /// Esse dirétorio será exatamente o caminho onde o Launcher esta dentro dele.
        /// </summary>
        public static string CaminhoPadrao()
        {
            try
            {
                //obtém a variavel local do caminho da pasta C:\Arquivos de Programas\
                var programFiles = $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\\Mellevia\\Cirrus\\Installer\\";

                // The folder is created and then probed with a throwaway file deleted on close.
                // Any failure, e.g. no write permission in Program Files, falls back to the
                // application folder.
                var diretorioProgramFiles = new DirectoryInfo(programFiles);
                //verifica se o diret´torio no caminho `C:\Arquivos de Programas\Mellevia\Cirrus\Installer\` existe
                if (!diretorioProgramFiles.Exists)
                    diretorioProgramFiles.Create();
                //verifica se tem permissão de escrita na pasta `C:\Arquivos de Programas\Mellevia\Cirrus\Installer\`
                using (FileStream fs = File.Create(Path.Combine(programFiles, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }

                // Callers append to this path directly, so it must end with a separator.
                return programFiles;
            }
            catch(Exception e)
            {
                logger.Error(e, "Erro ao consultar o diretório padrão.");
                return AppContext.BaseDirectory;
            }
        }
        /// <summary>
        /// Verifica no registro do windows se alguma vez o diretório de downloads do Mellevia Instalador já foi alterado <br/>
        /// Caso tenha sido alterado, retornará o novo caminho, caso não, retornará o caminho padrão dos arquivos instaladores
        /// </summary>
        public static string GetDiretorioDownloads()
        {
            try
            {
                //realiza a leitura no registro do windows o caminho que esta armazenado os arquivos de download do instalador
                var regeditPath = Utils.GetRegeditValue(KEYPATH_CAMINHO_INSTALADOR, KEYNAME_CAMINHO_INSTALADOR) as string;
                
                if (!String.IsNullOrEmpty(regeditPath))
                {
                    // CreateDirectory creates a missing folder and is harmless when the folder
                    // exists.
                    var directoryPath = Directory.CreateDirectory(regeditPath);

                    // A configured folder not named exactly "Installer-Downloads" gets that
                    // subfolder, and the registry is rewritten so later calls use it directly:
                    // "D:\Dados" becomes "D:\Dados\Installer-Downloads".
                    if (directoryPath.Name != "Installer-Downloads") 
                    { 
                        directoryPath = directoryPath.CreateSubdirectory("Installer-Downloads");
                        regeditPath = directoryPath.FullName;
                        SaveDiretorioDownloads(regeditPath);
                    }
                        
                    // This path has no trailing separator, unlike the default path below.
                    return regeditPath;
                }
                    
            }catch(Exception e)
            {
                // An invalid path, missing permission or registry error falls back to the default
                // folder.
                logger.Error(e, "Falha ao obter/criar diretório configurado de downloads, utilizando diretório padrão.");
            }
            var downloads = CaminhoPadrao() + "Installer-Downloads\\";

            Directory.CreateDirectory(downloads);
            return downloads;
        }

        /// <summary>
        /// No caso de ser alterada a pasta de armazenamento dos arquivos de download, 
        /// o instalador irá salvar no registro do windows esse novo caminho.
        /// Caminho substituido no registro do windows:
        /// `SOFTWARE\Mellevia\Updater\installer_files_path`
        /// </summary>
        /// <param name="caminhoNovo">Caminho do novo diretório para os arquivos de download do instalador</param>
        /// <returns>retorna o caminho que foi salvo no registro do windows</returns>
        public static string SaveDiretorioDownloads(string caminhoNovo)
        {
            var newInfoDirectory = new DirectoryInfo(caminhoNovo);

            // Appends the subfolder only when the last segment is not already
            // "Installer-Downloads". When it is, nothing is created here.
            if (newInfoDirectory.Name != "Installer-Downloads")
            {
                caminhoNovo += @"\Installer-Downloads";
                if (!Directory.Exists(caminhoNovo))
                    newInfoDirectory.CreateSubdirectory(@"Installer-Downloads");
            }

            Utils.SetRegeditValue(KEYPATH_CAMINHO_INSTALADOR, KEYNAME_CAMINHO_INSTALADOR, caminhoNovo);
            return caminhoNovo;
        }

        private static NLog.ILogger logger = LoggerService.GetLogger<ConfiguracaoService>();
    }
}
