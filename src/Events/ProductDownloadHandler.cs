using Installer.Model;

namespace Installer.Events
{
    /// <summary>
    /// Reports a product's download; exePath is given once the file is ready to install.
    /// </summary>
    public delegate void ProductDownloadHandler(STATUS status, string descricao, Produto produto, string linha, string exePath = null);
}
