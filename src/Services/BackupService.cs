using Installer.Classes;
using Installer.Dto;
using Installer.Events;
using Installer.Exceptions;
using Installer.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Installer.Services
{
    public class BackupService
    {
        /// <summary>
        /// Query parameters carrying only the customer's crm, shared by every call that identifies
        /// the customer.
        /// </summary>
        private static Dictionary<string, string> DictCRM(string crm)
        {
            return new Dictionary<string, string>() { { "crm", crm } };
        }

        /// <summary>
        /// Obtém a lista de backups do cliente na nuvem
        /// </summary>
        /// <param name="crm">CRM do cliente que será realizado a consulta</param>
        /// <returns></returns>
        /// <exception cref="APIComunicationException">Erro ao tentar se comunicar com a API que retorna os backups do cliente.</exception>
        public List<Backup> GetCloudBackupFiles(string crm)
        {
            try
            {
                string json = Requests.Get($"{Utils.GetMSInstallerUrl()}/api/client/cloudfiles", DictCRM(crm));
                List<BackupCloudFileDto> cloudFiles = JsonConvert.DeserializeObject<List<BackupCloudFileDto>>(json);
                return FilterBackupsFromList(cloudFiles);
            }
            catch (WebException ex)
            {
                string msgError = "Não foi obter os arquivos de backups da nuvem.";
                // Only a 404 or 400 replaces the generic message with the response body. Any other
                // status keeps the generic text. A using on a null response simply skips Dispose.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                using (resp)
                    if (resp != null && (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.BadRequest))
                        msgError = new StreamReader(resp.GetResponseStream()).ReadToEnd();

                // This exception leaves the method directly. The catch (Exception) below is a
                // sibling clause, so it does not wrap it a second time.
                throw new APIComunicationException(msgError);
            }
            catch (Exception ex)
            {
                // Covers JSON failures and a null list or key, which fail inside
                // FilterBackupsFromList.
                throw new APIComunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Filtra somente os backups que podem ser restaurados pelo Installer
        /// </summary>
        private List<Backup> FilterBackupsFromList(List<BackupCloudFileDto> cloudFiles)
        {
            // Keeps only keys ending in "postgres.bcir" or ".bkp". EndsWith(string) is
            // case-sensitive here, so ".BKP" is dropped.
            List<Backup> backups = cloudFiles.FindAll(a => a.key.EndsWith("postgres.bcir") || a.key.EndsWith(".bkp")).ConvertAll(a => Backup.CreateCloud(a.key));
            // Arguments are swapped (b, a) to sort newest first: dates of 1st and 3rd become 3rd,
            // 1st.
            backups.Sort((a, b) => DateTime.Compare(b.Date, a.Date));

            return backups;
        }

        /// <summary>
        /// Salva a connection string do banco de dados no Mellevia Backup
        /// </summary>
        private async Task SaveConfigDatabase(string crm, string dbConnection)
        {
            try
            {
                BackupConfigDto config = new BackupConfigDto(dbConnection);
                // A failure here is only logged. Restore has already seen the socket report
                // success, so it still returns true even if scheduling was not configured.
                string json = JsonConvert.SerializeObject(config);

                //Salva no arquivo de configuração do service do backup a  nova string de connection
                await Requests.PostAsync("http://127.0.0.1:8768/v1/configs", json, DictCRM(crm));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Erro ao salvar as configurações da base no Mellevia Backup");
            }
        }

        /// <summary>
        /// Confere se o serviço do Mellevia Backup está instalado ata máquina.
        /// </summary>
        /// <returns>Retorna o status do serviço, ou null se não encontrar o serviço ativo.</returns>
        public BackupStatus LocalServiceInstalled()
        {
            try
            {
                // Any failure returns null, and callers treat null as "not installed or not
                // running".
                string json = Requests.Get("http://127.0.0.1:8768/v1/info", null);
                return JsonConvert.DeserializeObject<BackupStatus>(json);
            }
            catch (WebException ex)
            {
                string message = "Serviço do Mellevia Backup não está instalado ou não está ativo.";
                HttpWebResponse response = ex.Response as HttpWebResponse;
                using (response)
                    if (response != null)
                        message = new StreamReader(response.GetResponseStream()).ReadToEnd();
                logger.Error(ex, message);
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Erro ao tentar localizar o serviço do Mellevia Backup");
                return null;
            }
        }

        /// <summary>
        /// Set when the restore POST fails. WatchRestoreSocket reads it to close the socket and to
        /// refuse a true result.
        /// </summary>
        private bool forceCloseSocket = false;
        // Cancelled with forceCloseSocket, so a receive waiting on a service that sends nothing ends.
        private readonly CancellationTokenSource cancelSocket = new CancellationTokenSource();

        /// <summary>
        /// Runs alongside WatchRestoreSocket. On failure it cancels the pending socket receive, so
        /// the watch does not wait forever for messages the service will never send.
        /// </summary>
        private async Task<string> ExecutePostRestore(string json, string crm)
        {
            try
            {
                string resultPost = await Requests.PostAsync("http://127.0.0.1:8768/v1/restore", json, DictCRM(crm));
                logger.Info(resultPost);

                return resultPost;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Erro no processo de restauração do Mellevia Backup");
                forceCloseSocket = true;
                cancelSocket.Cancel();
                throw new BackupServiceComunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Executa a restauração de um backup para o postgres
        /// </summary>
        /// <param name="crm">CRM do cliente</param>
        /// <param name="bkpFile">Caminho do arquivo de backup na nuvem</param>
        /// <param name="dbConnection">Objeto da connection string para o banco restaurado</param>
        /// <param name="restoreType">Tipo de restore para saber de qual origem deve baixar o backup</param>
        /// <param name="onChangeStatus">Events para capturar as mudanças no progresso da restauração</param>
        /// <returns>Retorna um booleano dizendo se ocorreu tudo certo na restauração do backup</returns>
        /// <exception cref="WebException">Erro ao se comunicar com o service</exception>
        /// <exception cref="BackupRestoreException">Erro no processo de restore</exception>
        public async Task<bool> Restore(string crm, string bkpFile, DatabaseConnection dbConnection, RestoreType restoreType, DatabaseStatusHandler onChangeStatus)
        {
            logger.Info($@"Iniciando restore:
                crm: {crm}
                bkpFile: {bkpFile}
                restoreType: ${restoreType}
            ");
            var isCloudType = restoreType == RestoreType.CLOUD;
            //se for nuvem, aguarda ativar o plano na nuvem
            if (isCloudType)
                await WaitServicePlanActive(crm);
            try
            {
                // The same encrypted string is sent to the restore and, after success, saved as
                // the scheduled-backup configuration.
                string dbConn = EncryptConnection(dbConnection);
                // The POST built from this payload is started but not awaited. The restore is
                // judged by the socket messages, not by the POST reply.
                string json = JsonConvert.SerializeObject(new
                {
                    crm = crm,
                    bkpFile = bkpFile,
                    user = System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                    dbconn = new
                    {
                        dbtype = "postgresql",
                        sybase_clone = "default",
                        connstr = dbConn
                    }
                });
                //retorno sincrono instalador para o backup service
                Task<string> taskPost = ExecutePostRestore(json, crm);
                //watch mensagens assincrona backup service para instaldor
                //retornar verdadeiro quando o backup service informar que acabou a restauração
                bool restoreResult = await WatchRestoreSocket(isCloudType, onChangeStatus);
                //salvar configs para agendar backup
                if (restoreResult)
                    await SaveConfigDatabase(crm, dbConn);

                // taskPost.Exception is an AggregateException, so it falls to the catch
                // (Exception) clause: it is logged and false is returned. If the POST is still
                // running, its outcome is not observed.
                if (!restoreResult && taskPost.IsCompleted && taskPost.IsFaulted)
                    throw taskPost.Exception;

                return restoreResult;
            }
            catch (WebException webEx)
            {
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                using (response)
                    if (response != null)
                    {
                        string resMessage = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        logger.Error($"Mellevia Backup retornou erro na chamada do restore para o banco {dbConnection.dbname} - {bkpFile}");
                        logger.Error($"{response.StatusCode} - {resMessage}");
                        logger.Error($"Tente realizar o restore pela interface padrão do Mellevia Backup");
                    }
                return false;
            }
            catch (BackupRestoreException restoreEx)
            {
                // Errors reported by the service itself reach the caller. Every other failure
                // turns into false.
                throw restoreEx;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Falha na execução do restore da base {dbConnection.dbname} - {bkpFile}");
                return false;
            }
        }

        /// <summary>
        /// Up to 3 attempts, 10 s apart. The plan counts as active when size &gt; 0, and the info
        /// ping must also succeed. The delay also runs after the last attempt, so the exception
        /// comes after about 30 s.
        /// </summary>
        private async Task WaitServicePlanActive(string crm)
        {
            //tenta em um loop aguardar o plano na nuvem estar 
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    BackupStorageDto planClient = GetPlan(crm);
                    if (planClient != null)
                    {
                        if (planClient.size > 0)
                        {
                            Requests.Get("http://127.0.0.1:8768/v1/info", null);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Falha ao obter plano do cliente " + crm + " no service do Mellevia Backup");
                }
                await Task.Delay(10000); //intervalo de 10 segundos a cada nova tentativa
            }
            throw new BackupServiceComunicationException("Plano na nuvem do cliente " + crm + " não foi identificado pelo Mellevia Backup.");
        }

        /// <summary>
        /// Envia o progresso da restauração atrávez dos _events_ do C#
        /// </summary>
        /// <param name="data">Texto da mensagem enviada pelo servidor</param>
        /// <param name="onChangeStatus">_Events_ enviado para do processo de restauração</param>
        /// <returns>Retorna a variável STATUS do body da mensagem. </returns>
        private string ProgressRestoreBackup(string data, DatabaseStatusHandler onChangeStatus)
        {
            // On backup-restore-v2 the data is JSON whose status selects handling. For CONTINUE
            // and END its message is itself JSON carrying the percent.
            SocketMessageDataDto message = JsonConvert.DeserializeObject<SocketMessageDataDto>(data);
            logger.Info(message.status + " " + message.message);
            if (message.status == "CONTINUE" || message.status == "END")
            {
                SocketProgressDto progressBackup = JsonConvert.DeserializeObject<SocketProgressDto>(message.message);
                //envia o progresso da restauração
                onChangeStatus(STATUS_DB.BAIXANDO, $"{progressBackup.percent}% Restaurando backup", progressBackup.percent);
            }
            return message.status;
        }

        /// <summary>
        /// Envia o evento de progresso do download do backup realizado pelo service como _events_ do C#
        /// </summary>
        private string ProgressDownloadBackup(string data, DatabaseStatusHandler onChangeStatus)
        {
            // Expected form "status;text;json". For START/CONTINUE/END, fewer than 3 parts throws
            // IndexOutOfRangeException, which the socket loop logs and skips. A non-empty fail
            // aborts the restore.
            string[] messageData = data.Split(';');
            var status = messageData[0];
            //progresso do download do backup
            if (status == "START" || status == "CONTINUE" || status == "END")
            {
                SocketProgressDto progress = JsonConvert.DeserializeObject<SocketProgressDto>(messageData[2]);
                //se ocorreu algum fail durante o processo, parar execução aqui
                if(!string.IsNullOrEmpty(progress.fail))
                    throw new BackupRestoreException(progress.fail);
                logger.Info($"{status} - {messageData[1]} {progress.percent}");
                //envia o progresso 
                onChangeStatus(STATUS_DB.BAIXANDO, $"{progress.percent}% Baixando backup", progress.percent);
            }
            // END on this channel does not finish the watch; only END on backup-restore-v2 does.
            return status;
        }

        private string StatusByChannelBackupRestore(SocketMessageDto info)
        {
            // Exactly 4 ';'-separated parts are required; anything else returns ERROR and ends the
            // watch with false. This channel never yields END.
            string[] messageData = info.data.Split(';');
            //caso não tenha a mensagem esperada = ERROR
            if (messageData.Length != 4)
                return "ERROR";

            if (messageData[3].IndexOf("[Erro]") != -1)
            {
                // The text after "[Erro] " must be SocketMessageDataDto JSON. A parse failure is
                // logged by the caller and the loop keeps reading.
                string messageError = messageData[3].Replace("[Erro] ", "");
                SocketMessageDataDto messageObjError = JsonConvert.DeserializeObject<SocketMessageDataDto>(messageError);
                throw new BackupRestoreException(messageObjError.message);
            }
            return "CONTINUE";
        }

        /// <summary>
        /// Responsável por receber as mensagens da restauração e encerrar a conexão do websocket quando necessário
        /// </summary>
        /// <param name="isCloudType"></param>
        /// <param name="onChangeStatus">_Event_ do processo de restauração</param>
        /// <returns>Retorn _TRUE_ se o backup service encerrar a restauração do backup com sucesso.</returns>
        /// <exception cref="BackupServiceComunicationException">Erro na comunicação com o servidor de websocket no Mellevia Backup</exception>
        private async Task<bool> WatchRestoreSocket(bool isCloudType, DatabaseStatusHandler onChangeStatus)
        {
            using (WebSocket ws = GetSocketClient())
            {
                // Connecting is not tied to cancelSocket, so a failed POST cannot interrupt it.
                await SystemClientWebSocket.ConnectAsync(ws, new Uri("ws://127.0.0.1:9257"), CancellationToken.None);
                // The 4096-byte buffer is reused for every fragment. The fragments are collected
                // in memoryStream until EndOfMessage.
                var buffer = new ArraySegment<byte>(new byte[4096]);
                while (ws.State == WebSocketState.Open)
                {
                    MemoryStream memoryStream = new MemoryStream();

                    WebSocketReceiveResult result;
                    do
                    {
                        // This receive is outside the inner try. Cancellation throws
                        // OperationCanceledException out of the method, and Restore turns it into
                        // false.
                        result = await ws.ReceiveAsync(buffer, cancelSocket.Token);
                        memoryStream.Write(buffer.Array, buffer.Offset, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // After CloseAsync the state is no longer Open, so the loop exits to the
                    // "closed early" exception below.
                    if (result.MessageType == WebSocketMessageType.Close || forceCloseSocket)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        continue;
                    }
                    try
                    {
                        var json = Encoding.UTF8.GetString(memoryStream.ToArray());
                        SocketMessageDto info = JsonConvert.DeserializeObject<SocketMessageDto>(json);

                        // Non-cloud restores accept backup-restore and backup-restore-v2. Cloud
                        // restores also accept backup-automatic for download progress. && binds
                        // tighter than ||.
                        bool channelRestore = info.channel == "backup-restore";
                        bool channelRestoreV2 = info.channel == "backup-restore-v2";
                        bool channelBkpAutomatic = info.channel == "backup-automatic";
                        //ignora mensagens de canais que não pertencem ao tipo de restore
                        if (!isCloudType && !channelRestore && !channelRestoreV2 || isCloudType && !channelRestoreV2 && !channelRestore && !channelBkpAutomatic)
                            continue;

                        string status = "";
                        if (channelBkpAutomatic)
                            status = ProgressDownloadBackup(info.data, onChangeStatus);
                        else if(channelRestoreV2)
                            status = ProgressRestoreBackup(info.data, onChangeStatus);
                        else
                            status = StatusByChannelBackupRestore(info);

                        // Only ERROR from any channel, or END from backup-restore-v2, finishes the
                        // watch.
                        if (status == "ERROR" || (status == "END" && channelRestoreV2))
                        {
                            // The close handshake is limited to 5 s; a failure is only logged and
                            // the result is still returned.
                            using (var ctsc = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                            {
                                var token = ctsc.Token;
                                try
                                {
                                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ctsc.Token);
                                }
                                catch (Exception cEx)
                                {
                                    logger.Error(cEx, "Erro ao finalizar conexão com o socketServer");
                                }
                            }

                            // END counts as success only if the POST did not fail meanwhile.
                            return status == "END" && !forceCloseSocket;
                        }
                    }
                    catch (BackupRestoreException restoreError)
                    {
                        throw restoreError;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Falha na leitura do websocket no restore via Mellevia Backup");
                    }
                }
                // Reached when the socket closes without a finishing status.
                throw new BackupServiceComunicationException("Socket fechado antecipadamente");
            }
        }

        /// <summary>
        /// Cria um objeto websocket client para o windows 10 e outras versões de windows
        /// </summary>
        /// <returns></returns>
        private WebSocket GetSocketClient()
        {
            var os = Environment.OSVersion.Version;
            // Windows 7 reports 6.1. 6.2 and later (e.g. 10.0) use the built-in client; 6.1 and
            // older use the managed one.
            if (os.Major > 6 || os.Major == 6 && os.Minor > 1) //maior que windows 7
            {
                return new ClientWebSocket();
            }
            return new System.Net.WebSockets.Managed.ClientWebSocket();
        }

        /// <summary>
        /// Realiza a cryptografia da connection string para enviar para o backup service
        /// </summary>
        private string EncryptConnection(DatabaseConnection dbconn)
        {
            // The whole DatabaseConnection, password included, is serialized to JSON before
            // encryption. The service must decrypt with the same key, mode and padding.
            string _plaintext = JsonConvert.SerializeObject(dbconn);
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // AES accepts only 16, 24 or 32 key bytes; any other UTF-8 length makes this
                // assignment throw.
                aes.Key = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
                aes.Mode = CipherMode.ECB;
                aes.BlockSize = 128;

                ICryptoTransform encryptor = aes.CreateEncryptor();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes the CryptoStream, which writes the final
                        // padded block. The array must be read only after that.
                        using (StreamWriter streamWriter = new StreamWriter((Stream)cryptoStream))
                            streamWriter.Write(_plaintext);
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Verifica se o serviço do Mellevia Backup está instalado e se a versão dele é maior ou igual que a versão mínima exigida
        /// </summary>
        /// <param name="crm">Código do cliente</param>
        public bool NeedInstall(string crm)
        {
            // A cloud environment never needs the local service installed.
            if (Utils.IsEnvMelleviaCloud())
                return false;
            SettingsDto settings = SettingsService.GetSettings();
            BackupStatus localStatus = this.LocalServiceInstalled();
            // A service that does not answer is treated as needing installation.
            if (localStatus == null)
                return true;
            //consulta plano na nuvem
            GetPlan(crm);
            //alerta devido a versão do backup service é diferente, o padrão semantic exige um . no lugar de -
            localStatus.version = localStatus.version.Replace("-", ".");
            // The GetPlan result above is discarded; the call only fills the static cache. The "-"
            // to "." rewrite turns e.g. "1.4-2" into "1.4.2" before comparison.
            logger.Info("Mellevia Backup -> versao instalada " + localStatus.version + ", versão liberada " + settings.minBackup);

            return Utils.VersionIsGreater(settings.minBackup, localStatus.version);
        }

        /// <summary>
        /// Shared by all instances and threads, keyed by storageCrm.
        /// </summary>
        private static BackupStorageDto storage = null;
        private static string storageCrm = null;

        public static BackupStorageDto GetPlan(string crm)
        {
            // Only an active plan is kept, and only for its own customer: until then the service
            // is asked again, as WaitServicePlanActive expects.
            if (storage != null && storage.size > 0 && storageCrm == crm)
                return storage;
            // Cleared before the request, so a failed request returns null rather than a stale
            // plan.
            storage = null;
            storageCrm = crm;
            try
            {
                string json = Requests.Get("http://127.0.0.1:8768/v1/storage", null, DictCRM(crm));

                storage = JsonConvert.DeserializeObject<BackupStorageDto>(json);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Erro ao consular o plano de armazenamento em nuvem do cliente {crm}");
            }
            return storage;
        }

        //consome a API para obter as informações do plano
        public static BackupStatusPlanDto GetPlanFromAPI(string crm)
        {
            // Not cached, unlike GetPlan; any failure returns null.
            string json;
            BackupStatusPlanDto status;
            try
            {
                json = Requests.Get(Utils.GetBackupServerUrl() + $"/plan/status?crm={crm}", null);
                status = JsonConvert.DeserializeObject<BackupStatusPlanDto>(json);
                return status;
            }
            catch(Exception ex)
            {
                logger.Error(ex, $"Erro ao consular o plano de armazenamento em nuvem do cliente {crm} pela API");
            }
            return null;
        }

        /// <summary>
        /// Logger named after the type's short name via LoggerService.
        /// </summary>
        private static NLog.ILogger logger = LoggerService.GetLogger<BackupService>();
    }
}
