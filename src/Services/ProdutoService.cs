/*
 * Talks to the installer API for one customer code. GetByCliente loads the customer's product
 * lines, then polls the process-status endpoint every three seconds until the server reports that
 * no processing is running, and only then returns the lines sorted by name. GetForDownload posts
 * the application ids of one line and returns their version and download details. Both turn
 * failures into APIComunicationException, adding the HTTP status for web errors and, for 404 or
 * 400, the response body.
 */
using Installer.Classes;
using Installer.Dto;
using Installer.Exceptions;
using Installer.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Installer.Services
{
    public class ProdutoService
    {
        private static readonly ILogger logger = LoggerService.GetLogger<ProdutoService>();

        /// <summary>
        /// community is sent as lowercase true or false. The wait comes after the list is read but
        /// before it is returned, and it has no upper bound. Errors raised while polling also land
        /// in the catch blocks below.
        /// </summary>
        public async Task<List<LinhaProduto>> GetByCliente(string crm, bool community)
        {
            try
            {
                var parameters = new Dictionary<string, string>()
                {
                    { "crm", crm }
                    , { "community", community.ToString().ToLower() }
                };
                var json = await Requests.GetAsync($"{Utils.GetMSInstallerUrl()}/api/installer/client/products", parameters: parameters);

                var response = JsonConvert.DeserializeObject<List<ClienteProdutosDto>>(json);

                await WaitClientProcessFinish(crm);

                // Each DTO is mapped through LinhaProduto.Create, then ordered by line Name.
                return response.Select(r => LinhaProduto.Create(r)).OrderBy(l => l.Name).ToList();
            }
            catch (WebException webEx)
            {
                logger.Error(webEx, "Erro ao obter a lista de produtos do cliente");

                var error = "Não foi obter a lista produtos da licença, tente novamente mais tarde.";
                // The body is read only for 404 and 400; the response is closed in either case.
                if (webEx.Response is HttpWebResponse response)
                {
                    error += $"\n{response.StatusCode}";
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        error += " - " + new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }
                    response.Close();
                }

                // It is thrown from a catch block, so the general catch below does not wrap it
                // again.
                throw new APIComunicationException(error);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Erro ao obter a lista de produtos do cliente");

                // Anything else, such as JSON that does not deserialize, gets the same generic
                // message with no details.
                throw new APIComunicationException("Não foi obter a lista produtos da licença, tente novamente mais tarde.");
            }
        }

        /// <summary>
        /// Checks again every 3 seconds while the server reports the customer as still processing,
        /// and returns on the first false.
        /// </summary>
        private async Task WaitClientProcessFinish(string crm)
        {
            while (await ClientProcessRunning(crm))
            {
                await Task.Delay(3000);
            }
        }

        public async Task<List<ProdutoDownloadDto>> GetForDownload(string crm, LinhaProduto selected)
        {
            try
            {

                // Json.NET writes the selected ids as a JSON array next to the crm.
                var request = new Dictionary<string, object>() {
                    { "crm", crm },
                    { "aplicativoIds", selected.Members.Select(s => s.IdAplicativoUPDC) }
                };

                var serialized = JsonConvert.SerializeObject(request);

                var json = await Requests.PostAsync($"{Utils.GetMSInstallerUrl()}/api/installer/client/products/download", serialized);

                return JsonConvert.DeserializeObject<List<ProdutoDownloadDto>>(json);
            }
            catch (WebException webEx)
            {
                var error = "Erro ao consultar produtos para download.";
                logger.Error(webEx, error);
                if (webEx.Response is HttpWebResponse response)
                {
                    error += $"\n{response.StatusCode}";
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        error += " - " + new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }
                    response.Close();
                }

                throw new APIComunicationException(error);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Erro ao consultar produtos para download.");

                throw new APIComunicationException("Não foi obter a lista produtos da licença, tente novamente mais tarde.");
            }
        }

        /// <summary>
        /// It has no error handling of its own; a failed request or unreadable response propagates
        /// to the caller's handlers.
        /// </summary>
        private async Task<bool> ClientProcessRunning(string crm)
        {
            var parameters = new Dictionary<string, string>()
            {
                { "crm", crm }
            };

            var json = await Requests.GetAsync($"{Utils.GetMSInstallerUrl()}/api/installer/client/process-status", parameters: parameters);

            var response = JsonConvert.DeserializeObject<ClientProcessStatusDto>(json);

            logger.Info($"Processamento cliente {response.running}");

            return response.running;
        }
    }
}
