using Installer.Model;
using System.Collections.Generic;

namespace Installer.Classes
{
    public static class Constants
    {
        /// <summary>
        /// Lines whose installation shows the contract step.
        /// </summary>
        public static readonly List<string> LINHAS_COM_APRESENTACAO_CONTRATO = new List<string> { LINHAS.BIMER };

        /// <summary>
        /// Process names of the Mellevia systems that must be closed before installing.
        /// </summary>
        public static readonly List<string> SISTEMAS_MELLEVIA = new List<string>
        {
            "PHD", "CIAP", "Financeiro", "MONITOR", "MONITORAGENTE", "Ponto", "Protocolo", "RH", "Scan", "Spice_Light"
        };
    }
}
