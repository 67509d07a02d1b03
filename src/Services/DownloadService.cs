/*
 * Fetches installer files into one download folder and hands each one on to be installed. Download
 * walks every product line and its members and keeps only waiting products, or a single one when a
 * name filter is given. It reuses a cached file whose MD5 matches the product's checksum, and
 * otherwise downloads the file and verifies it. With a UI it reports each stage through
 * OnProductsDownload; in silent mode it raises nothing and queues the file on an InstallService.
 * DownloadPostgres and DownloadDefaultDatabase fetch a database installer and a per-line backup
 * into the same folder, clearing any earlier copy first.
 */
using Installer.Classes;
using Installer.Events;
using Installer.Exceptions;
using Installer.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Installer.Services
{
    public class DownloadService
    {
        /// <summary>
        /// Download raises it only outside silent mode, and also hands it to
        /// Requests.DownloadProduto.
        /// </summary>
        public event ProductDownloadHandler OnProductsDownload;
        private InstallService installService;
        /// <summary>
        /// Every downloaded file is joined to this folder with a backslash; it is read once from
        /// configuration in the constructor.
        /// </summary>
        public readonly string DownloadPath;
        private static readonly ILogger logger = LoggerService.GetLogger<DownloadService>();

        public DownloadService()
        {
            DownloadPath = ConfiguracaoService.GetDiretorioDownloads();
        }

        /// <summary>
        /// True only when the file's MD5, which Utils.CalcularMD5 gives as lowercase hex, equals
        /// produto.Checksum exactly; the comparison is case-sensitive, so the expected value must
        /// be lowercase too. A file that cannot be read or hashed counts as invalid, so Download
        /// fetches it again or fails the product.
        /// </summary>
        private static bool ChecksumIsValid(Produto produto, string filename)
        {
            try
            {
                var checksum = Utils.CalcularMD5(filename);
                return produto.Checksum == checksum;
            }
            catch (Exception e)
            {
                logger.Error(e, "Erro ao calcular o MD5 do arquivo " + filename);
                return false;
            }
        }

        /// <summary>
        /// Average speed in MiB per second with two decimals: 10,485,760 bytes in 2,000 ms gives 10
        /// / 2 = 5.00 MB/s. It feeds only the completion log line, so any failure here yields a
        /// placeholder text instead of stopping the download.
        /// </summary>
        private string DownloadSpeed(long fileSizeBytes, long downloadTimeMs)
        {
            try
            {
                var mb = fileSizeBytes / 1024.0 / 1024.0;
                var seconds = downloadTimeMs / 1000.0;
                double speed = mb / seconds;

                return $"{speed:F} MB/s";
            }
            catch (Exception e)
            {
                logger.Error(e, "Falha ao calcular velocidade de download");
                return "Não foi possível calcular";
            }
        }

        /// <summary>
        /// Products are handled strictly one after another, and errors are caught per product, so
        /// one bad product does not stop the rest. In silent mode the installs are only queued, so
        /// the returned task can complete while installs are still running.
        /// </summary>
        public async Task Download(List<LinhaProduto> linhas, string filterProduct = null,bool isSilentMode = false)
        {
            if (isSilentMode)
            {
                installService = new InstallService(isServer:false);
            }

            foreach (var linha in linhas)
            {
                foreach (var produto in linha.Members)
                {
                    if (filterProduct != null && produto.Name != filterProduct) continue;
                    if (produto.Status != STATUS.AGUARDANDO) continue;
                    if (!isSilentMode) OnProductsDownload(STATUS.BAIXANDO, null, produto, linha.Name);
                    // Files are cached by version id: DownloadPath C:\dl with IdVersao 42 gives
                    // C:\dl\42.exe, so a file kept from an earlier run is found again.
                    var fullPath = string.Format("{0}\\{1}.exe", DownloadPath, produto.IdVersao);

                    try
                    {

                        // A cached file whose checksum no longer matches is removed, so the check
                        // below falls through to a fresh download.
                        if (File.Exists(fullPath) && !ChecksumIsValid(produto, fullPath))
                        {
                            logger.Info("Arquivo existente " + fullPath + " com checksum divergente, realizando novo download");
                            File.Delete(fullPath);
                        }

                        if (!File.Exists(fullPath))
                        {

                            logger.Info("Iniciado download do aplicativo " + produto.Name);
                            Stopwatch watch = Stopwatch.StartNew();

                            await Requests.DownloadProduto(produto, linha.Name, fullPath, OnProductsDownload,isSilentMode);

                            watch.Stop();
                            // FileInfo.Length throws if nothing was written at fullPath; the
                            // general catch then reports a download error.
                            string downloadSpeed = DownloadSpeed(new FileInfo(fullPath).Length, watch.ElapsedMilliseconds);

                            logger.Info($"Download do aplicativo {produto.Name} concluído. Tempo: {watch.ElapsedMilliseconds}ms, velocidade média: {downloadSpeed}");

                            // A freshly downloaded file that fails the check is reported as
                            // corrupt and deleted by the handler below.
                            if (!ChecksumIsValid(produto, fullPath)) throw new ProductChecksumException("O arquivo " + fullPath + " está com checksum inválido");
                        }

                        // Outside silent mode nothing is installed here; this event, carrying the
                        // file path, is what passes the file on.
                        if (!isSilentMode) OnProductsDownload(STATUS.INSTALANDO, null, produto, linha.Name, fullPath);

                        // The install is queued at once, so it runs in the background while the
                        // loop moves to the next download; InstallService's named semaphore lets
                        // only one install run at a time.
                        if (isSilentMode  )
                        {
                            installService.Queue(produto, linha.Name, fullPath, isSilentMode);
                        }

                    }
                    catch (ProductChecksumException e)
                    {
                        // Deleting the corrupt file makes the next run download it again instead
                        // of reusing it.
                        logger.Error(e, "Arquivo corrompido");
                        if (!isSilentMode) OnProductsDownload(STATUS.FALHA, "Arquivo corrompido", produto, linha.Name);
                        File.Delete(fullPath);
                    }
                    catch (Exception e)
                    {
                        // The file is left in place here; a later run re-verifies its checksum
                        // before reusing it.
                        logger.Error(e, "Falha ao realizar o download do aplicativo " + produto.Name);
                        if (!isSilentMode) OnProductsDownload(STATUS.FALHA, "Erro no download", produto, linha.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the database server installer as postgres.exe in the download folder and returns
        /// that path. The remote file name is fixed; only the base URL depends on the environment.
        /// </summary>
        public async Task<string> DownloadPostgres(DatabaseStatusHandler onStatus)
        {
            var url = Utils.GetPostgresUrl();

            url += "/Setup_postgres_11.22_x64_cirrus.exe";
            var fileName = "postgres.exe";

            var fullPath = DownloadPath + "\\" + fileName;
            // Removes the previous copy, or renames it aside if it is locked, so the download
            // writes a fresh file.
            Utils.DeleteFile(DownloadPath, fileName);

            await Requests.SimpleDownload(url, fullPath, "Postgres", onStatus);

            return fullPath;
        }

        /// <summary>
        /// Picks the remote URL, the local file name and the database name from the line, downloads
        /// the backup after clearing any earlier copy, and returns a Backup describing it. For PACK
        /// both editions use the same URL; only the database name changes with isCommunity.
        /// </summary>
        public async Task<Backup> DownloadDefaultDatabase(string lineSystem, bool isCommunity, DatabaseStatusHandler onStatus)
        {
            var url = "";
            var fileName = "";
            var dbName = "";

            switch (lineSystem)
            {
                case "PACK":
                    fileName = "basepadraopack.backup";
                    if (isCommunity)
                    {
                        url = "https://www.software-vendor.example/Diamond/BasePadrao/Mellevia_Post.rar";
                        dbName = "PACKSTUDENT";
                    }
                    else
                    {
                        url = "https://www.software-vendor.example/Diamond/BasePadrao/Mellevia_Post.rar";
                        dbName = "MELLEVIA_PACK";
                    }
                    break;
                case "IMMOBILE":
                    url = "https://www.software-vendor.example/IMMOBILE/BasePadrao/MELLEVIA_IMMOBILE_POST.RAR";
                    fileName = "basepadraoimmobile.backup";
                    dbName = "MELLEVIA_IMMOBILE";
                    break;
                case "SHOP":
                    url = "https://cdn-shop.software-vendor.example/public/basepadrao/mellevia_post.backup";
                    fileName = "basepadraoshop.backup";
                    dbName = "MELLEVIA_SHOP";
                    break;
                case "SPICE":
                    url = "https://cdn-shop.software-vendor.example/public/basepadrao/mellevia_spice.backup";
                    fileName = "basepadraospicelight.backup";
                    dbName = "MELLEVIA_SPICE_LIGHT";
                    break;
            }

            var fullPath = DownloadPath + "\\" + fileName;
            Utils.DeleteFile(DownloadPath, fileName);

            await Requests.SimpleDownload(url, fullPath, "Base " + lineSystem, onStatus);

            // Date stays at DateTime.MinValue.
            return new Backup()
            {
                FileName = fileName,
                FullPath = fullPath,
                Date = default(DateTime),
                Database = dbName
            };
        }
    }
}
