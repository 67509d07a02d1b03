/*
 * Collects the choices for one installation. The lists and database object are created here and
 * have private setters, so callers fill them rather than replace them.
 */
using System.Collections.Generic;

namespace Installer.Model
{
    class InstallInfo
    {
        public List<LinhaProduto> Produtos { get; private set; }

        public MachineType Type { get; set; }

        public bool RestoreBackup { get; set; }

        public List<RestoreInfo> RestoresInfo { get; private set; }

        public Database DatabaseInfo { get; private set; }

        public bool CommunityMode { get; set; }

        public InstallInfo()
        {
            Produtos = new List<LinhaProduto>();
            RestoresInfo = new List<RestoreInfo>();
            DatabaseInfo = new Database();
            CommunityMode = false;
        }
    }
}
