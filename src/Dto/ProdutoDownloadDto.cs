/*
 * A downloadable release as received: the application id, plus the version's id, number, download
 * URL and checksum. The nested classes keep the shape of the JSON.
 */
namespace Installer.Dto
{
    public class ProdutoDownloadDto
    {
        public AplicativoDto aplicativo { get; set; }
        public VersaoDto versao { get; set; }

        public class AplicativoDto
        {
            public long id { get; set; }
        }

        public class VersaoDto
        {
            public long id { get; set; }
            public string numero { get; set; }
            public string urlDownload { get; set; }
            public string checksum { get; set; }
        }
    }
}
