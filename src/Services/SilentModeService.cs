/*
 * Drives an unattended install from command-line arguments. The constructor opens a console,
 * starts logging and reads crm from arguments of the form key=value.
 * ExecutarRotinaDeInstalacaoAsync then authenticates the customer, loads its product lines and
 * keeps only those allowed in silent mode. It then fills each product's version, URL and checksum
 * from the API and hands everything to DownloadService in silent mode. The authentication,
 * loading, detail and download steps each log and swallow their own errors, so those failures end
 * the routine quietly.
 */
using Installer.Exceptions;
using Installer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Installer.Services
{
    public class SilentModeService
    {
        private static readonly NLog.ILogger logger = LoggerService.GetLogger<SilentModeService>();
        private readonly DownloadService _downloadService;
        private readonly AutenticacaoService _autenticacaoService;
        private readonly ProdutoService _produtoService;
        private string crm = null;
        /// <summary>
        /// Starts empty; ObterProdutosCliente returns it unchanged when loading fails, and the
        /// routine then stops with nothing to process.
        /// </summary>
        private List<LinhaProduto> _produtosCliente = new List<LinhaProduto>();

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        /// <summary>
        /// GetCrm runs before the services are created; a missing crm is not rejected here, and
        /// VerifyCrm is what reports it.
        /// </summary>
        public SilentModeService(StartupEventArgs e)
        {
            AllocConsole();

            LoggerService.Init();

            LoggerService.GetLogger<SilentModeService>(this)
                .Info("---------------------- Nova sessão do Mellevia Installer iniciada ----------------------");

            GetCrm(e);
            _downloadService = new DownloadService();
            _autenticacaoService = new AutenticacaoService();
            _produtoService = new ProdutoService();
        }

        public async System.Threading.Tasks.Task ExecutarRotinaDeInstalacaoAsync()
        {
            logger.Info("Validando cliente " + crm);

            var cliente = AutenticarCliente();
            // The authentication failure was already logged in AutenticarCliente.
            if (cliente == null) return;
            if (cliente.Inadimplente)
            {
                logger.Info("Verificamos que há uma pendência administrativa em sua licença. Por favor entre em contato com a nossa Administração.");
                return;
            }

            logger.Info("--------- CLIENTE: " + cliente.CodigoCRM + " ---------");

            _produtosCliente = await ObterProdutosCliente();

            _produtosCliente = _produtosCliente.Where(p => p.IsAllowedSilentMode()).ToList();

            // All is true for an empty list, so having no products at all also stops here, as does
            // a list made only of lines for which IsUtisLine is true.
            if (_produtosCliente.All(p => p.IsUtisLine()))
            {
                logger.Info("Nenhum produto encontrado para processar.");
                return;
            }

            logger.Info($"--------- PRODUTOS PARA DOWNLOAD: {_produtosCliente.Count()} ---------");

            // This must run before the download, because it sets the version id, URL and checksum
            // that DownloadService uses to name the file and to verify it.
            await GetProductsForDownload();

            await DownloadProducts(_produtosCliente);
        }

        private async System.Threading.Tasks.Task DownloadProducts(List<LinhaProduto> ProdutosCliente)
        {
            try
            {
                await _downloadService.Download(ProdutosCliente,null,true);

            }
            catch (Exception e)
            {
                logger.Error($"Erro ao obter download.\n{e}");
            }
        }

        private Cliente AutenticarCliente()
        {
            try
            {
                // Any exception here becomes null, which ends the routine.
                return _autenticacaoService.Validate(this.crm, "", true);
            }
            catch (Exception e)
            {
                logger.Error($"Não foi possível autenticar o cliente {this.crm}.\n{e}");
                return null;
            }
        }

        private async System.Threading.Tasks.Task<List<LinhaProduto>> ObterProdutosCliente()
        {
            try
            {
                return await _produtoService.GetByCliente(this.crm, false);
            }
            catch (Exception e)
            {
                logger.Error($"Não foi obter os produtos do cliente {this.crm}.\n{e}");
                return _produtosCliente;
            }
        }

        public void GetCrm(StartupEventArgs e)
        {
            // Each argument is split at its first = only, so a value may itself contain =;
            // arguments without = are ignored. Keys ignore case, so a repeated key such as CRM=1
            // crm=2 makes ToDictionary throw, and that exception escapes the constructor.
            var props = e.Args.Select(a => a.Split(new[] { '=' }, 2))
                                .Where(p => p.Length == 2)
                                .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);

            // crm stays null when no crm argument is present.
            props.TryGetValue("crm", out crm);
        }

        private async System.Threading.Tasks.Task GetProductsForDownload()
        {
            var produtoService = new ProdutoService();

            try
            {
                // One try covers the whole loop, so a failure on one line leaves that line and all
                // later lines without download details.
                foreach (var linha in _produtosCliente)
                {
                    List<Dto.ProdutoDownloadDto> downloadInfo = await produtoService.GetForDownload(this.crm, linha);

                    downloadInfo.ForEach((info) =>
                    {
                        // Entries are matched by application id. Entries with no matching member
                        // are skipped, and members with no entry keep their previous values.
                        var produtoDownload = linha.Members.FirstOrDefault(m => m.IdAplicativoUPDC == info.aplicativo.id);
                        if (produtoDownload == null) return;

                        produtoDownload.Versao = info.versao.numero;
                        produtoDownload.UrlDownload = info.versao.urlDownload;
                        produtoDownload.Checksum = info.versao.checksum;
                        produtoDownload.IdVersao = info.versao.id;
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Falha na execução de obter informações para download dos produtos.\n{ex}");
            }
        }

        public string VerifyCrm()
        {
            // Returns the error message when crm is missing or blank, and an empty string
            // otherwise.
            if (string.IsNullOrWhiteSpace(crm))
            {
                return $"ERRO: Parâmetros obrigatórios como CNPJ e CRM ausentes.";
            }
            return string.Empty;
        }
    }
}
