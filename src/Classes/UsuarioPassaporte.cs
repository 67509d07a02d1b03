using Installer.Model;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Installer.Classes
{
    /// <summary>
    /// A Passaporte login with the subscribers it is linked to.
    /// </summary>
    public class UsuarioPassaporte
    {
        public List<Assinante> assinantes { get; set; } = new List<Assinante>();

        public static UsuarioPassaporte get(string json)
        {
            return JsonConvert.DeserializeObject<UsuarioPassaporte>(json);
        }
    }
}
