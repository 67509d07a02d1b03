/*
 * Enum with the same member names, numeric values and Description text as STATUS, but a distinct
 * type.
 */
using System.ComponentModel;

namespace Installer.Model
{
    public enum STATUS_DB
    {
        /// <summary>
        /// Value 0, so a default STATUS_DB is AGUARDANDO.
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
