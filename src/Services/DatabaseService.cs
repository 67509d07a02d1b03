/*
 * Checks and drives the local PostgreSQL server for the installer. It finds the one running
 * PostgreSQL Windows service, tests a login, checks whether a database holds the system.adusystem
 * table, and hands a restore over to BackupService. Every connection string is built from the
 * User, Password and Port properties. The constructor sets these through Reset, and callers may
 * change them before any call. Status text goes out through OnPostgresStatus, always with a
 * progress value of 0 here.
 */
using System;
using Installer.Dto;
using Installer.Events;
using Npgsql;
using NLog;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.Linq;
using Installer.Exceptions;
using Installer.Model;

namespace Installer.Services
{
    public class DatabaseService
    {
        private static readonly NLog.ILogger logger = LoggerService.GetLogger<DatabaseService>();

        public event DatabaseStatusHandler OnPostgresStatus;

        public string User { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }

        public DatabaseService()
        {
            Reset();
        }

        private void ChangeStatusHandle(STATUS_DB status, string description)
        {
            // With no subscriber, status messages are silently dropped rather than throwing.
            if (OnPostgresStatus == null) return;
            OnPostgresStatus(status, description, 0);
        }

        public async Task<bool> TryConnect()
        {
            try
            {
                ChangeStatusHandle(STATUS_DB.AGUARDANDO, "Testando conexão");
                // No Database key is given, so this only proves that the server answers and
                // accepts these credentials.
                string connString = $"Server=localhost;Port={Port};User Id={User};Password={Password};";
                using (NpgsqlConnection conn = new NpgsqlConnection(connString))
                {
                    await conn.OpenAsync();
                    conn.Close();
                }
                return true;
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Erro ao tentar conectar no postgres local");
                ChangeStatusHandle(STATUS_DB.AGUARDANDO, "Não foi possível conectar");
                return false;
            }
        }

        public async Task<bool> DatabaseExists(string database)
        {
            bool dbExists = false;
            NpgsqlConnection conn = new NpgsqlConnection($"Server=localhost;Port={Port};User Id={User};Password={Password};Database={database};");
            try
            {
                await conn.OpenAsync();

                // If the database, schema or table is missing, the open or the query throws; the
                // catch logs it and leaves dbExists false. So a missing database, a missing table
                // and an empty table all return false.
                NpgsqlCommand command = new NpgsqlCommand("select count(*) from system.adusystem limit 1", conn);
                // The cast to long matches count(*), which PostgreSQL returns as bigint.
                long count = (long)command.ExecuteScalar();
                dbExists = count > 0;
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Erro ao verificar a tabela system.adusystem no postgres local");
            }
            finally
            {
                conn.Close();
            }
            return dbExists;
        }

        public bool TryFoundActivePostgresService()
        {
            ChangeStatusHandle(STATUS_DB.AGUARDANDO, "Procurando pelo serviço do PostgreSQL");

            var services = ServiceController.GetServices();

            // Matching is case-insensitive on the "postgresql-" prefix. For example,
            // "postgresql-x64-13" matches, but a service named just "PostgreSQL" does not.
            var servicesPostgreSQL = Array.FindAll(services, c => c.ServiceName.ToLowerInvariant().StartsWith("postgresql-"));

            // The outcomes differ by case. No installed service returns false, while installed
            // services that are all stopped, or more than one running, throw
            // PostgreSQLServiceException. Callers must handle both.
            if (servicesPostgreSQL.Length == 0)
            {
                ChangeStatusHandle(STATUS_DB.AGUARDANDO, "Serviço do PostgreSQL não encontrado");
                return false;
            }

            var servicesRunning = Array.FindAll(servicesPostgreSQL, c => c.Status.Equals(ServiceControllerStatus.Running));

            if (servicesRunning.Length == 0)
                throw new PostgreSQLServiceException("Um ou mais serviços do PostgreSQL está instalado porém nenhum deles está ativo.");
            if (servicesRunning.Length > 1)
                throw new PostgreSQLServiceException("Foi detectado mais de um serviço do PostgreSQL ativo nessa máquina.");

            ChangeStatusHandle(STATUS_DB.AGUARDANDO, "Serviço do PostgreSQL localizado");

            return true;
        }

        /// <summary>
        /// Puts back the default superuser, password and port 5432, discarding anything a caller
        /// set.
        /// </summary>
        public void Reset()
        {
            User = "postgres";
            Password = "<POSTGRES_PASSWORD>";
            Port = 5432;
        }

        /// <summary>
        /// Informa para o Mellevia Backup o pedido de restore do backup que da um retorno como async/await. 
        /// Ao final é esperado a conclução do restore pelo service e o retorno sera aguardado pelo WebSocket
        /// </summary>
        /// <param name="crm">CRM do cliente</param>
        /// <param name="restoreInfo">tipo de restore</param>
        /// <returns>retorna true caso o processamento do backup seja concluído com sucesso</returns>
        /// <exception cref="BackupServiceComunicationException">Serviço do backup local não instalado ou não iniciado.</exception>
        public async Task<bool> Restore(string crm, RestoreInfo restoreInfo, DatabaseStatusHandler onChangeStatus)
        {
            // The first check runs once. Then up to 4 more tries each start the service and wait 5
            // seconds, so at most about 20 seconds pass before giving up.
            int tentativas = 1;
            BackupService backupService = new BackupService();
            BackupStatus backupStatus = backupService.LocalServiceInstalled();
            while (tentativas <= 4 && backupStatus == null)
            {
                logger.Info($"Tentativa {tentativas} de se conectar ao serviço do backup falhou");
                Utils.StartService("Mellevia Service Backup");
                await Task.Delay(5000);
                backupStatus = backupService.LocalServiceInstalled();
                tentativas++;
            }

            if (backupStatus == null)
            {
                throw new BackupServiceComunicationException("Backup service local não instalado ou serviço não iniciado.");
            }
            // The backup service receives the current User, Password and Port, plus the database
            // name taken from the chosen backup.
            DatabaseConnection dbConn = new DatabaseConnection {
                dbname = restoreInfo.Backup.Database,
                host = "localhost",
                ipaddress = "127.0.0.1",
                password = Password,
                port = Port,
                user = User
            };
            // Returns true only when the service reports the restore finished. A WebException or
            // other failure inside BackupService.Restore is logged there and gives false, while a
            // BackupRestoreException passes through.
            return await backupService.Restore(crm, restoreInfo.Backup.FullPath, dbConn, restoreInfo.Type, onChangeStatus);
        }
    }

}
