/*
 * Shared static helpers. INSTALLER_ENV, read once and cached, selects the staging, review or
 * production addresses, and INSTALLER_SERVER_URL can redirect any of them. Registry access goes
 * through RegeditKey, on the machine hive in the view that matches the operating system. The
 * remaining helpers compare versions, name and restore temporary files, delete files with a rename
 * fallback, hash files with MD5, write database client settings, restart a Windows service, load
 * packed images and read the current user.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Installer.Services
{
    public static class Utils
    {
        /// <summary>
        /// Holds the result of GetEnvMode for the life of the process once set.
        /// </summary>
        static string EnvMode;

        /// <summary>
        /// Opens HKLM in the 64-bit view on a 64-bit OS, even from a 32-bit process. It returns
        /// null when the key is missing and forceCreate is false; with forceCreate it creates the
        /// key and reopens it with the requested writability. Only the base key is disposed here,
        /// so callers own and must dispose the returned key.
        /// </summary>
        private static RegistryKey RegeditKey(string keyPath, bool writable = false, bool forceCreate = false)
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (var x64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                var key = x64.OpenSubKey(keyPath, writable);

                if (key is null & forceCreate)
                {
                    x64.CreateSubKey(keyPath)?.Dispose();
                    key = x64.OpenSubKey(keyPath, writable);
                }

                return key;
            }
        }

        private static string GetEnvMode()
        {
            if (!string.IsNullOrEmpty(EnvMode)) return EnvMode;

            // The value is compared case-sensitively later: STAGING selects staging, DEV selects
            // the review environment, and anything else, including staging in lowercase, means
            // production.
            EnvMode = Environment.GetEnvironmentVariable("INSTALLER_ENV");

            // Unset or blank defaults to production.
            if (string.IsNullOrWhiteSpace(EnvMode)) EnvMode = "PRODUCAO";

            return EnvMode;
        }

        public static object GetRegeditValue(string keyPath, string keyName)
        {
            // Because forceCreate is set, even a read creates the key when it is absent.
            using (var key = RegeditKey(keyPath, forceCreate: true))
                return key?.GetValue(keyName);
        }

        public static void SetRegeditValue(string keyPath, string keyName, string value)
        {
            using (RegistryKey key = RegeditKey(keyPath, writable: true, forceCreate: true))
                key?.SetValue(keyName, value);
        }

        public static string RemoveSpecialCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            else
                return Regex.Replace(text, "[^0-9a-zA-Z]+", "");
        }

        /// <summary>
        /// INSTALLER_SERVER_URL, when set, takes the place of the remote hosts (scheme, host and
        /// port), keeping each path: tests point it at a fake on this machine.
        /// </summary>
        private static string ServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable("INSTALLER_SERVER_URL");
            // For example, an override of base/ with a URL whose path is /a/settings.json gives
            // base/a/settings.json; a host-only URL, whose path / is trimmed away, gives just
            // base.
            return string.IsNullOrWhiteSpace(server) ? url : server.TrimEnd('/') + new Uri(url).AbsolutePath.TrimEnd('/');
        }

        public static bool IsEnvStaging()
        {
            return GetEnvMode() == "STAGING";
        }

        public static bool IsEnvQA()
        {
            return GetEnvMode() == "DEV";
        }

        public static bool IsEnvMelleviaCloud()
        {
            // A missing value or a non-string value counts as false, because the as cast yields
            // null.
            var value = GetRegeditValue("SOFTWARE\\Mellevia\\Updater", "updaterCloud") as string;
            return !string.IsNullOrEmpty(value);
        }

        public static string GetAmazonS3Url()
        {
            // Staging and DEV share the same HML settings file.
            if(IsEnvStaging() || IsEnvQA())
            {
                return ServerUrl("https://s3.us-east-1.amazonaws.com/update-center-drive.software-vendor.example/00-installer/HML/settings.json");
            }

            return ServerUrl("https://s3.amazonaws.com/update-center-drive.software-vendor.example/00-installer/settings.json");
        }
        public static string GetMSInstallerUrl()
        {
            if (IsEnvStaging())
            {
                return ServerUrl("https://api-installer-staging.software-vendor.example");
            }
            else if (IsEnvQA())
            {
                return ServerUrl("https://api-installer-review.software-vendor.example");
            }
            return ServerUrl("https://updatecenter.software-vendor.example");
        }
        public static string GetBackupServerUrl()
        {
            if (IsEnvStaging() || IsEnvQA())
            {
                return ServerUrl("https://backup-server-staging.software-vendor.example");
            }
            return ServerUrl("https://api-backup.software-vendor.example");
        }

        public static string GetPostgresUrl()
        {
            if (IsEnvStaging() || IsEnvQA())
            {
                return ServerUrl("https://s3.us-east-1.amazonaws.com/update-center-drive.software-vendor.example/00-installer/HML");
            }
            return ServerUrl("https://s3.amazonaws.com/update-center-drive.software-vendor.example/00-installer");
        }

        /// <summary>
        /// Compares strictly with System.Version, so equal versions give false. A missing part
        /// counts lower than zero, so 2.1.0 is greater than 2.1. Text that is not a version throws.
        /// </summary>
        public static bool VersionIsGreater(string versionBigger, string versionSmaller)
        {
            var updater = new Version(versionSmaller);
            var setting = new Version(versionBigger);

            var divider = setting.CompareTo(updater);
            if (divider <= 0) return false;

            return true;
        }

        public static string SetTempFile(string fullPath)
        {
            return fullPath + ".tmp";
        }

        /// <summary>
        /// Replace removes every .tmp in the path, not only the suffix, so the rest of the path
        /// must not contain that text. File.Move throws if the target already exists.
        /// </summary>
        public static string RemoveTempFile(string fullPath)
        {
            var oldFullPath = fullPath.Replace(".tmp", "");
            File.Move(fullPath, oldFullPath);
            return oldFullPath;
        }

        /// <summary>
        /// If deletion fails, for example because the file is locked, the file is renamed by
        /// appending a dot and a random non-negative number, so postgres.exe becomes something like
        /// postgres.exe.12345 and the original name is free again.
        /// </summary>
        public static void DeleteFile(string path, string filename)
        {
            if (File.Exists(path + "\\" + filename))
            {
                try
                {
                    File.Delete(path + "\\" + filename);
                }
                catch
                {
                    var random = new Random();
                    File.Move(path + "\\" + filename, string.Format("{0}\\{1}.{2}", path, filename, random.Next()));
                }
            }
        }

        public static string CalcularMD5(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                var hashBytes = md5.ComputeHash(stream);
                var sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                    sb.Append(hashBytes[i].ToString("X2"));
                // The sixteen hash bytes become 32 hex digits, written in uppercase by X2 and then
                // lowered, which is the form ChecksumIsValid compares against.
                return sb.ToString().ToLowerInvariant();
            }
        }

        public static void CreateClientConfig(string dbname, string providerName = "PostgreSQL",
        string server = "localhost",
        string showConn = "N",
        string showDb = "N")
        {
            // On a 64-bit OS RegeditKey opens the 64-bit view, so the 32-bit location is reached
            // explicitly through WOW6432Node.
            string _keyPath = Environment.Is64BitOperatingSystem ? "SOFTWARE\\WOW6432Node\\TurboPower\\FlashFiler\\Client Configuration" : "SOFTWARE\\TurboPower\\FlashFiler\\Client Configuration";

            using (RegistryKey key = RegeditKey(_keyPath, writable: true, forceCreate: true))
            {
                // All five values are written as strings, overwriting any earlier configuration.
                key.SetValue("ProviderName", providerName, RegistryValueKind.String);
                key.SetValue("Server", server, RegistryValueKind.String);
                key.SetValue("Database", dbname, RegistryValueKind.String);
                key.SetValue("ShowConnection", showConn, RegistryValueKind.String);
                key.SetValue("ShowDataBase", showDb, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Because this is async void, the caller gets control back at the first await and never
        /// sees the result. A service that can be stopped is stopped and given two seconds before
        /// Start; one that cannot be stopped is only started.
        /// </summary>
        public static async void StartService(string serviceName)
        {
            try
            {
                var services = ServiceController.GetServices();
                // Service names are matched exactly, case included.
                var service = Array.Find(services, c => c.ServiceName.Equals(serviceName));
                // Not installed: nothing to start.
                if (service == null) return;

                if (service.CanStop)
                {
                    service.Stop();
                    await Task.Delay(2000);
                }
                service.Start();
            }
            catch (Exception)
            {
                // A service still stopping throws on Start; nothing awaits this method, so the
                // caller's next try starts it again and checks whether it answers.
            }
        }

        public static bool Is64BitsSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static BitmapImage Source(string uriImage)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // uriImage is a resource path inside the application, such as /Images/logo.png, and is
            // appended directly after the pack prefix.
            image.UriSource = new Uri($"pack://application:,,,{uriImage}");
            image.EndInit();
            return image;
        }

        public static string GetLoggedUser()
        {
            try
            {
                var user = WindowsIdentity.GetCurrent();
                return user.Name;
            }
            catch
            {
                return "Não Definido";
            }
        }
    }

}
