/*
 * Loads the published settings JSON once and keeps it in a static field for the whole process.
 * GetSettings returns the cached copy when its version is non-empty; otherwise it fetches and
 * deserializes the file again. Proxy problems are rethrown as APIProxyRequiredException, and any
 * other failure falls back to the defaults.
 */
using Installer.Classes;
using Installer.Dto;
using Installer.Exceptions;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net;
using System.Net.Http;

namespace Installer.Services
{
    public class SettingsService
    {
        private static readonly ILogger logger = LoggerService.GetLogger<SettingsService>();
        /// <summary>
        /// Only the version field is checked for the cache, so a result without a version is
        /// fetched again on the next call.
        /// </summary>
        private static SettingsDto settings = new SettingsDto();

        public static SettingsDto GetSettings()
        {
            if (!string.IsNullOrEmpty(settings.version)) return settings;

            try
            {
                var url = Utils.GetAmazonS3Url();
                var json = Requests.Get(url);
                settings = JsonConvert.DeserializeObject<SettingsDto>(json);
            }
            catch (WebException webEx)
            {
                // A 407 from a proxy or a TLS trust failure goes up to the caller instead of being
                // hidden by the defaults.
                if (webEx.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    throw new APIProxyRequiredException("Autenticação de proxy necessária");
                }

                if (webEx.Status == WebExceptionStatus.TrustFailure)
                {
                    throw new APIProxyRequiredException("Autenticação de proxy inválida");
                }

                logger.Error(webEx, "Erro ao consultar as configurações publicadas na Amazon.");
                settings.UseDefault();
            }
            catch (Exception e)
            {
                logger.Error(e, "Erro ao consultar as configurações publicadas na Amazon.");
                settings.UseDefault();
            }

            return settings;
        }
    }
}
