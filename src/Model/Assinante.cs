/*
 * Data holder for a subscriber record: two numeric ids, a name, identification text and two
 * boolean flags, with no behavior.
 */
namespace Installer.Model
{
    public class Assinante
    {
        public int id { get; set; }
        public string nome { get; set; }
        public int idExterno { get; set; }
        public string identificacao { get; set; }
        public bool administradorPassaporte { get; set; }
        public bool inadimplenteCrm { get; set; }
    }
}
