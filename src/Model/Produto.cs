/*
 * A product entry within a line, built from a ProdutoDto and starting in status AGUARDANDO.
 */
using System.Windows;
using Installer.Dto;

namespace Installer.Model
{
    public class Produto : DependencyObject
    {
        public string Name { get; set; }
        public string Versao { get; set; }
        public long IdAplicativoUPDC { get; set; }
        public string IdBimer { get; set; }
        public STATUS Status { get; set; }
        public string UrlDownload { get; set; }
        public string Checksum { get; set; }
        public long IdVersao { get; set; }
        public string ToolTipText { get; set; }

        public Produto()
        {
            Status = STATUS.AGUARDANDO;
        }

        /// <summary>
        /// Only the name and the two ids come from the dto; version, download URL, checksum and
        /// version id stay at defaults, and the value returned is whatever SetToolTip returns.
        /// </summary>
        public static Produto Create(ProdutoDto dto)
        {
            return new Produto()
            {
                Name = dto.nome,
                IdAplicativoUPDC = dto.id_aplicativo_updc,
                IdBimer = dto.id_bimer,
            }.SetToolTip();
        }
    }
}
