/*
 * Tests of how the installer reads its published settings and decides whether the updater and
 * backup components need installing. FakeServer.AsRemote redirects the remote settings request to
 * a local server. Further fake servers on fixed local ports play the installed components that
 * report their versions. Because SettingsService caches its settings in a static field, each read
 * first resets that field through reflection.
 */
using Installer.Dto;
using Installer.Exceptions;
using Installer.Services;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Installer.Tests
{
    public class SettingsServiceTests
    {
        private const string SettingsPath = "/update-center-drive.software-vendor.example/00-installer/settings.json";

        /// <summary>
        /// SettingsService keeps what it read for the whole run; each case starts unread.
        /// </summary>
        private static SettingsDto ReadAfresh()
        {
            // Reflection depends on the private static field being named "settings"; a rename
            // makes GetField return null and this line throw.
            typeof(SettingsService).GetField("settings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new SettingsDto());
            return SettingsService.GetSettings();
        }

        [Fact]
        public void GetSettings_ReadsThePublishedSettingsOrFallsBack()
        {
            using (var server = new FakeServer().AsRemote())
            {
                // A 500 answer produces the built-in fallback settings rather than an exception.
                server.Route(SettingsPath, 500, "");
                var fallback = ReadAfresh();
                Assert.False(Utils.VersionIsGreater(fallback.version, "1.0.0.0"));
                Assert.False(Utils.VersionIsGreater(fallback.minUpdater, "0.0.1"));

                // 407 (proxy authentication required) is the one status asserted to surface as
                // APIProxyRequiredException instead of a fallback.
                server.Route(SettingsPath, 407, "");
                Assert.Throws<APIProxyRequiredException>(() => ReadAfresh());

                server.Route(SettingsPath, 200, "{\"version\":\"9.9.9.9\",\"minUpdater\":\"2.0.0\",\"minBackup\":\"3.0.0\"}");
                var published = ReadAfresh();
                Assert.Equal("9.9.9.9", published.version);
                Assert.Equal("3.0.0", published.minBackup);
            }
        }

        [Fact]
        public async Task NeedInstall_ComparesTheInstalledVersionWithTheReleasedOne()
        {
            using (var server = new FakeServer().AsRemote())
            {
                server.Route(SettingsPath, 200, "{\"version\":\"1.0.0.0\",\"minUpdater\":\"2.0.0\",\"minBackup\":\"3.0.0\"}");
                ReadAfresh();

                // Nothing listens yet on the component ports, so both services report that
                // installation is needed.
                Assert.True(await new UpdaterService().NeedInstall());
                Assert.True(new BackupService().NeedInstall("123456"));

                using (var updater = new FakeServer(8766))
                using (var backup = new FakeServer(8768))
                {
                    updater.Route("/json-webscript/statusupdater", 200, "{\"StatusUpdaterResult\":{\"Configuracao\":{\"Versao\":\"1.9.9\"}}}");
                    // The backup service reports its version with dashes, so "2-9-9" must still
                    // compare below minBackup 3.0.0.
                    backup.Route("/v1/info", 200, "{\"version\":\"2-9-9\"}");
                    Assert.True(await new UpdaterService().NeedInstall());
                    Assert.True(new BackupService().NeedInstall("123456"));

                    // Versions equal to minUpdater 2.0.0 and minBackup 3.0.0 yield false, so an
                    // exact match counts as already installed.
                    updater.Route("/json-webscript/statusupdater", 200, "{\"StatusUpdaterResult\":{\"Configuracao\":{\"Versao\":\"2.0.0\"}}}");
                    backup.Route("/v1/info", 200, "{\"version\":\"3-0-0\"}");
                    Assert.False(await new UpdaterService().NeedInstall());
                    Assert.False(new BackupService().NeedInstall("123456"));
                }
            }
        }
    }
}
