/*
 * Runs downloaded installers one at a time, choosing silent-install arguments from the product
 * line and the product name. Queue starts a background task that waits on a named system
 * semaphore, so installs stay serialized even across processes that open the same name.
 * InstallProduto builds the arguments, calls Install, and reports success or failure through
 * OnProdutoStatus outside silent mode.
 */
using Installer.Events;
using Installer.Exceptions;
using Installer.Model;
using NLog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Installer.Services
{
    public class InstallService
    {
        public event ProdutoStatusHandler OnProdutoStatus;

        /// <summary>
        /// Named, with a count of 1, so every InstallService, and any process opening the same
        /// name, shares a single slot.
        /// </summary>
        private Semaphore semaphore;
        private static readonly ILogger logger = LoggerService.GetLogger<InstallService>();
        private bool isServer;


        public InstallService(bool isServer)
        {
            this.isServer = isServer;
            semaphore = new Semaphore(1, 1, "InstallerApp");
        }

        /// <summary>
        /// Returns at once, and nothing observes the task. Release follows InstallProduto, which
        /// catches its own install errors, so a failed install still frees the slot.
        /// </summary>
        public void Queue(Produto produto, string linha, string fullPath, bool isSilentMode = false)
        {
            Task.Factory.StartNew(() =>
            {
                semaphore.WaitOne();
                InstallProduto(produto, linha, fullPath, isSilentMode);
                semaphore.Release();
            });
        }

        private void InstallProduto(Produto produto, string linha, string fullPath, bool isSilentMode = false)
        {
            // This is the default for PACK and IMMOBILE; the branches below replace it for their
            // lines, and any other line gets no arguments. For example, a DNT backup product gets
            // the components service,desktop on a server and only desktop on a workstation.
            var args = (linha == "PACK" || linha == "IMMOBILE") ? "/inst /silent" : "";

            if (linha == "DNT")
            {
                if(produto.Name.StartsWith("Mellevia Backup"))
                {
                    args = "/SP /VERYSILENT /NORESTART /SUPPRESSMSGBOXES /COMPONENTS=\"";

                    args += this.isServer ? "service,desktop\"" : "desktop\"";
                }
                else if(produto.Name.StartsWith("Updater_Full"))
                {
                    args = "/VERYSILENT /NORESTART";
                }
            }
            else if (linha == "LIB")
            {
                args = "/inst /verysilent /norestart";
            }
            else if(linha == "SHOP" || linha == "SPICE")
            {
                args = this.isServer ? "/SERVIDOR" : "/ESTACAO";
            }

            try
            {
                // SHOP installers are waited for with no time limit; every other line gets the
                // ten-minute limit.
                Install(fullPath, args, linha != "SHOP");

                if (!isSilentMode) OnProdutoStatus(produto, STATUS.SUCESSO);
            }
            catch (Exception e)
            {
                logger.Error(e, "Falha ao realizar a instalação do aplicativo " + produto.Name);
                if (!isSilentMode) OnProdutoStatus(produto, STATUS.FALHA);
            }
        }

        /// <summary>
        /// Blocks until the installer exits or the wait ends. If the process is still running after
        /// the wait, it throws InstallTimeoutException without stopping the process.
        /// </summary>
        public void Install(string fullPath, string args, bool useTimeout = true)
        {
            using (var p = Process.Start(fullPath, args))
            {
                if (useTimeout)
                {
                    var timeout = 1000 * 60 * 10; //10 minutos
                    p.WaitForExit(timeout);
                }
                else p.WaitForExit();
                if (!p.HasExited) throw new InstallTimeoutException();
            }
        }
    }
}
