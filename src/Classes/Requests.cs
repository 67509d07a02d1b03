/*
 * Builds HttpWebRequest objects with an escaped query string and extra headers, and reads each
 * answer whole as text. Get, GetAsync and PostAsync all go through Create and Read. The two
 * download entry points share Download, which streams the body to a temporary file and reports the
 * percentage through a callback. The caller then maps that percentage to a product status or a
 * database status.
 */
using Installer.Events;
using Installer.Model;
using Installer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Installer.Classes
{
    /// <summary>
    /// HTTP calls of the installer. An HTTP error arrives as a WebException that carries the
    /// response, so callers can read its status and body.
    /// </summary>
    public static class Requests
    {
        private static HttpWebRequest Create(string url, Dictionary<string, string> parameters, Dictionary<string, string> headers, string method = "GET")
        {
            // Each key and value is escaped, and a null value becomes empty; the separator is &
            // when the URL already has a ?. For example, "x?a=1" with crm "12 3" becomes
            // "x?a=1&crm=12%203".
            if (parameters != null && parameters.Count > 0)
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (headers != null)
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            return request;
        }

        private static string Read(WebResponse response)
        {
            // The response is disposed together with its reader, which releases the connection
            // even when reading throws.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public static string Get(string url, Dictionary<string, string> parameters = null, Dictionary<string, string> headers = null)
        {
            return Read(Create(url, parameters, headers).GetResponse());
        }

        public static async Task<string> GetAsync(string url, Dictionary<string, string> parameters = null, Dictionary<string, string> headers = null)
        {
            return Read(await Create(url, parameters, headers).GetResponseAsync());
        }

        public static async Task<string> PostAsync(string url, string json, Dictionary<string, string> headers = null)
        {
            var request = Create(url, null, headers, "POST");
            request.ContentType = "application/json";
            // A null json is sent as an empty body rather than failing here.
            var body = Encoding.UTF8.GetBytes(json ?? "");
            using (var stream = await request.GetRequestStreamAsync())
                await stream.WriteAsync(body, 0, body.Length);
            return Read(await request.GetResponseAsync());
        }

        /// <summary>
        /// Downloads a product's installer; the percentage goes to the handler, except in silent mode.
        /// </summary>
        public static Task DownloadProduto(Produto produto, string linha, string fullPath, ProductDownloadHandler onDownload, bool isSilentMode)
        {
            // Silent mode still downloads the whole file; only the progress reports are dropped.
            return Download(produto.UrlDownload, fullPath, percent =>
            {
                if (!isSilentMode) onDownload(STATUS.BAIXANDO, $"{percent}% Baixando arquivos", produto, linha);
            });
        }

        public static Task SimpleDownload(string url, string fullPath, string name, DatabaseStatusHandler onStatus)
        {
            return Download(url, fullPath, percent => onStatus(STATUS_DB.BAIXANDO, $"{percent}% Baixando {name}", percent));
        }

        /// <summary>
        /// Writes to the temporary name and gives the file its own name only once it is complete.
        /// </summary>
        private static async Task Download(string url, string fullPath, Action<int> onProgress)
        {
            var tempPath = Utils.SetTempFile(fullPath);
            using (var response = await Create(url, null, null).GetResponseAsync())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                // ContentLength is -1 when the server sends no length, and then every report below
                // is 0.
                long total = response.ContentLength, received = 0;
                int read, percent = -1;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read);
                    received += read;
                    // For example, a total of 300000 bytes gives 27 after the first 81920-byte
                    // read (8192000 / 300000, truncated).
                    int now = total > 0 ? (int)(received * 100 / total) : 0;
                    // Because percent starts at -1, the first read always reports; after that a
                    // call is made only when the whole percentage changes, so a known length gives
                    // at most 101 calls.
                    if (now != percent) onProgress(percent = now);
                }
            }
            // This runs only after the using block has closed the file, and an exception earlier
            // skips it.
            Utils.RemoveTempFile(tempPath);
        }
    }
}
