/*
 * Installation status values, ordered from waiting through downloading and installing to success
 * or failure, with Portuguese display text in Description attributes.
 */
using System.ComponentModel;

namespace Installer.Model
{
    public enum STATUS
    {
        /// <summary>
        /// Zero, so a default or unset STATUS value is AGUARDANDO.
        /// </summary>
        [Description("A fazer")]
        AGUARDANDO = 0,
        [Description("Baixando arquivos...")]
        BAIXANDO,
        [Description("Instalando...")]
        INSTALANDO,
        [Description("Instalado com sucesso!")]
        SUCESSO,
        [Description("Instalado com erro(s)!")]
        FALHA
    }
}
