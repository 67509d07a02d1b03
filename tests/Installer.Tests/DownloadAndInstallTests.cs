/*
 * Exercises the download folder setting, the PostgreSQL installer download and the product install
 * queue on the local machine. A FakeServer serves the installer bytes, and the queued installs run
 * shell scripts that record their arguments. Each test works in its own temporary folder. The
 * install tests assume a Unix-like system, since they mark the script executable with chmod.
 */
using Installer.Model;
using Installer.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Installer.Tests
{
    public class DownloadAndInstallTests
    {
        /// <summary>
        /// The GUID gives every call its own empty folder, so tests do not share files.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SaveDiretorioDownloads_StoresTheChosenFolderWithItsDownloadsFolder()
        {
            var folder = NewFolder();

            var downloads = Path.Combine(folder, "Installer-Downloads");

            // The downloads folder is appended with a backslash, created, and its path returned.
            Assert.Equal(folder + @"\Installer-Downloads", ConfiguracaoService.SaveDiretorioDownloads(folder));
            Assert.True(Directory.Exists(downloads));
            // Under Mono a backslash is no separator, so the stored path is read back through a
            // folder that already bears the name.
            Assert.Equal(downloads, ConfiguracaoService.SaveDiretorioDownloads(downloads));
            // GetDiretorioDownloads returns the folder saved last.
            Assert.Equal(downloads, ConfiguracaoService.GetDiretorioDownloads());
        }

        [Fact]
        public async Task DownloadPostgres_LandsTheServedInstallerInTheDownloadFolder()
        {
            // DownloadPostgres writes into the folder saved here.
            ConfiguracaoService.SaveDiretorioDownloads(NewFolder());
            // 300000 bytes with seed 7 exceed one 81920-byte read, so the download reports several
            // percentages.
            var served = new byte[300000];
            new Random(7).NextBytes(served);
            using (var server = new FakeServer().AsRemote())
            {
                server.Route("/update-center-drive.software-vendor.example/00-installer/Setup_postgres_11.22_x64_cirrus.exe", 200, served);
                var progress = new List<int>();

                string path = await new DownloadService().DownloadPostgres((status, description, percent) =>
                {
                    Assert.Equal(STATUS_DB.BAIXANDO, status);
                    progress.Add(percent);
                });

                // The file must match the served bytes exactly.
                Assert.Equal(served, File.ReadAllBytes(path));
                // No .tmp file may remain next to the finished file.
                Assert.False(File.Exists(path + ".tmp"));
                // The last report must be 100.
                Assert.Equal(100, progress.Last());
            }
        }

        /// <summary>
        /// Queues one product and waits up to 30 seconds for a status. TrySetResult keeps only the
        /// first status reported.
        /// </summary>
        private static async Task<STATUS> Install(string linha, string produto, bool isServer, string fullPath)
        {
            var service = new InstallService(isServer);
            var reported = new TaskCompletionSource<STATUS>();
            service.OnProdutoStatus += (p, status, description) => reported.TrySetResult(status);
            service.Queue(new Produto { Name = produto }, linha, fullPath);
            Assert.Same(reported.Task, await Task.WhenAny(reported.Task, Task.Delay(30000)));
            return reported.Task.Result;
        }

        /// <summary>
        /// Each line has its own installer arguments: PACK gets "/inst /silent", SHOP as server
        /// gets "/SERVIDOR", and the DNT backup product gets its component switches.
        /// </summary>
        [Theory]
        [InlineData("PACK", "Pack CRM", false, "/inst /silent")]
        [InlineData("SHOP", "Shop", true, "/SERVIDOR")]
        [InlineData("DNT", "Mellevia Backup Fulll", false, "/SP /VERYSILENT /NORESTART /SUPPRESSMSGBOXES /COMPONENTS=desktop")]
        public async Task Queue_RunsTheInstallerWithTheArgumentsOfItsLine(string linha, string produto, bool isServer, string arguments)
        {
            var installer = Path.Combine(NewFolder(), "setup.exe");
            // The fake installer is a shell script that writes its arguments to setup.exe.args.
            File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x " + installer).WaitForExit();

            Assert.Equal(STATUS.SUCESSO, await Install(linha, produto, isServer, installer));
            // The recorded arguments must match the line's expected string exactly.
            Assert.Equal(arguments, File.ReadAllText(installer + ".args").Trim());
        }

        [Fact]
        public async Task Queue_ReportsFailureWhenTheInstallerCannotRun()
        {
            // A missing installer file must be reported as FALHA rather than thrown.
            Assert.Equal(STATUS.FALHA, await Install("PACK", "Pack CRM", false, Path.Combine(NewFolder(), "ausente.exe")));
        }
    }
}
