/*
 * Client account state built from a ClienteDto, plus a login token that is set afterwards and
 * checked to tell whether a login has happened.
 */
using Installer.Dto;

namespace Installer.Model
{
    class Cliente
    {
        public string IdCrm { get; set; }
        public string CodigoCRM { get; set; }
        public string Nome { get; set; }
        public string Cnpj { get; set; }
        public bool Inadimplente { get; set; }
        public string PassaporteToken { get; set; }
        public bool HasBackupPlan { get; set; }

        /// <summary>
        /// The token is not taken from the dto and HasBackupPlan starts false, so a freshly created
        /// client never counts as logged in.
        /// </summary>
        public static Cliente Create(ClienteDto dto)
        {
            return new Cliente() { IdCrm = dto.idCrm, CodigoCRM = dto.codigoCRM, Nome = dto.nome, Cnpj = dto.cnpj, Inadimplente = dto.inadimplente, HasBackupPlan = false };
        }

        public bool IsLoggedPassaporte()
        {
            return !string.IsNullOrEmpty(PassaporteToken);
        }

        /// <summary>
        /// Passing null or an empty string makes IsLoggedPassaporte return false again.
        /// </summary>
        public void UpdatePassaportToken(string token)
        {
            PassaporteToken = token;
        }

        public bool IsCommunity()
        {
            return CodigoCRM == "107059";
        }
    }
}
