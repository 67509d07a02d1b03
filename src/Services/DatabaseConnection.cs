/*
 * Value struct of public fields holding database connection settings; a default instance has null
 * strings and port 0.
 */
namespace Installer.Services
{
    public struct DatabaseConnection
    {
        public string dbname;
        public string user;
        public string password;
        public string host;
        public string ipaddress;
        public int port;
    }
}
