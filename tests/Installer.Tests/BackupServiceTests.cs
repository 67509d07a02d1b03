/*
 * Covers three paths of the backup code. GetCloudBackupFiles parses cloud file keys into Backup
 * entries. Restore runs in two parts: an HTTP request to the local backup service on port 8768
 * starts it, and progress or errors then come back over a WebSocket served by FakeSocketServer.
 * GetPlan reads the storage size of a customer. The helpers Message and Progress build the socket
 * frames in the nested JSON the service sends.
 */
using Installer.Dto;
using Installer.Events;
using Installer.Exceptions;
using Installer.Model;
using Installer.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Installer.Tests
{
    public class BackupServiceTests
    {
        [Fact]
        public void GetCloudBackupFiles_KeepsRestorableBackupsNewestFirst()
        {
            using (var server = new FakeServer().AsRemote())
            {
                // Of the four keys, only the shop .bkp and the pack .postgres.bcir are kept. The
                // shop .sybase.bcir is dropped even though it is the newest, and so is the .txt.
                server.Route("/api/client/cloudfiles", 200, JsonConvert.SerializeObject(new[]
                {
                    new { key = "clientes/123456/MELLEVIA_PACK/pack[2023.01.02.03.04.05].postgres.bcir" },
                    new { key = "clientes/123456/MELLEVIA_SHOP/shop[2024.05.06.07.08.09].bkp" },
                    new { key = "clientes/123456/MELLEVIA_SHOP/shop[2024.06.06.07.08.09].sybase.bcir" },
                    new { key = "clientes/123456/MELLEVIA_PACK/leia-me.txt" }
                }));

                List<Backup> backups = new BackupService().GetCloudBackupFiles("123456");

                // The database comes from the folder segment and the date from the bracketed
                // stamp. The 2024 backup sorts before the 2023 one.
                Assert.Equal(new[] { "MELLEVIA_SHOP", "MELLEVIA_PACK" }, backups.Select(b => b.Database));
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), backups[0].Date);
                Assert.Equal("pack[2023.01.02.03.04.05].postgres.bcir", backups[1].FileName);
                // The CRM is the only query parameter sent.
                Assert.Equal("?crm=123456", server.Requests.Last().Query);

                // A 404 here gives APIComunicationException carrying the server's body as its
                // message.
                server.Route("/api/client/cloudfiles", 404, "Cliente sem backups");
                var error = Assert.Throws<APIComunicationException>(() => new BackupService().GetCloudBackupFiles("123456"));
                Assert.Equal("Cliente sem backups", error.Message);
            }
        }

        /// <summary>
        /// Builds the outer frame: a channel name and a data string.
        /// </summary>
        private static string Message(string channel, string data) => JsonConvert.SerializeObject(new SocketMessageDto { channel = channel, data = data });

        /// <summary>
        /// The data is itself JSON whose message field is JSON again, so the percent is nested two
        /// levels deep as strings.
        /// </summary>
        private static string Progress(string status, int percent) =>
            JsonConvert.SerializeObject(new SocketMessageDataDto { status = status, message = JsonConvert.SerializeObject(new SocketProgressDto { percent = percent }) });

        /// <summary>
        /// A restore of a local file; its FullPath is what the restore request must send as
        /// bkpFile.
        /// </summary>
        private static RestoreInfo LocalRestore() => new RestoreInfo("PACK")
        {
            Restore = true,
            Type = RestoreType.LOCAL,
            Backup = new Backup { FileName = "pack.backup", FullPath = "/backups/pack.backup", Database = "MELLEVIA_PACK" }
        };

        [Fact]
        public async Task Restore_FollowsTheServiceProgressUntilTheEnd()
        {
            // The first socket frame is on the backup-automatic channel, and its percent of 1 must
            // not be reported. The two backup-restore-v2 frames give 40, then END at 100.
            using (var service = new FakeServer(8768).Route("/v1/info", 200, "{\"version\":\"1.0.0\"}").Route("/v1/restore", 200, "ok").Route("/v1/configs", 200, "ok"))
            using (new FakeSocketServer(
                Message("backup-automatic", "START;x;{\"percent\":1}"),
                Message("backup-restore-v2", Progress("CONTINUE", 40)),
                Message("backup-restore-v2", Progress("END", 100))))
            {
                var reported = new List<int>();
                DatabaseStatusHandler onStatus = (status, description, progress) => reported.Add(progress);

                bool restored = await new DatabaseService().Restore("123456", LocalRestore(), onStatus);

                Assert.True(restored);
                // Only the restore channel's percentages reach the handler, in order, and END
                // makes Restore return true.
                Assert.Equal(new[] { 40, 100 }, reported);
                var post = service.Requests.First(r => r.Path == "/v1/restore");
                Assert.Equal("123456", post.Crm);
                Assert.Contains("\"bkpFile\":\"/backups/pack.backup\"", post.Body);
                // The configs request may arrive after Restore returns, so the test polls for up
                // to 5 seconds (50 × 100 ms).
                for (int i = 0; i < 50 && !service.Requests.Any(r => r.Path == "/v1/configs"); i++) await Task.Delay(100);
                Assert.Contains(service.Requests, r => r.Path == "/v1/configs" && r.Crm == "123456");
            }
        }

        [Fact]
        public async Task Restore_ThrowsTheErrorTheServiceSends()
        {
            // On the older backup-restore channel the data is semicolon-separated text, and the
            // JSON after "[Erro] " supplies the exception message.
            using (new FakeServer(8768).Route("/v1/info", 200, "{\"version\":\"1.0.0\"}").Route("/v1/restore", 200, "ok"))
            using (new FakeSocketServer(Message("backup-restore", "restore;pack;1;[Erro] {\"status\":\"ERROR\",\"message\":\"Backup corrompido\"}")))
            {
                var error = await Assert.ThrowsAsync<BackupRestoreException>(() => new DatabaseService().Restore("123456", LocalRestore(), (s, d, p) => { }));
                Assert.Equal("Backup corrompido", error.Message);
            }
        }

        [Fact]
        public async Task Restore_FailsWhenTheServiceRefusesItAndSendsNothing()
        {
            // The restore request gets a 500 and the socket stays silent.
            using (new FakeServer(8768).Route("/v1/info", 200, "{\"version\":\"1.0.0\"}").Route("/v1/restore", 500, "falha"))
            using (new FakeSocketServer())
            {
                var restore = new DatabaseService().Restore("123456", LocalRestore(), (s, d, p) => { });

                // Restore must end within 5 seconds by itself, returning false, rather than
                // waiting for socket frames that never come.
                Assert.Same(restore, await Task.WhenAny(restore, Task.Delay(5000)));
                Assert.False(await restore);
            }
        }

        [Fact]
        public void GetPlan_AsksAgainUntilThePlanOfThatCustomerIsActive()
        {
            // A size of 0 is not kept: the next call for the same CRM asks again and gets 10.
            using (var service = new FakeServer(8768).Route("/v1/storage", 200, "{\"size\":0}"))
            {
                Assert.Equal(0, BackupService.GetPlan("654321").size);

                service.Route("/v1/storage", 200, "{\"size\":10}");
                Assert.Equal(10, BackupService.GetPlan("654321").size);

                // A different CRM makes a new request carrying that CRM.
                service.Route("/v1/storage", 200, "{\"size\":20}");
                Assert.Equal(20, BackupService.GetPlan("765432").size);
                Assert.Equal("765432", service.Requests.Last().Crm);
            }
        }
    }
}
