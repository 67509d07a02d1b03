/*
 * Checks a client against the installer API, or logs a user in through the Passaporte window, and
 * turns the result into a Cliente. Validate sends the crm and document in one GET, maps the JSON
 * to a ClienteDto and turns HTTP failures into typed exceptions. LoginWithEmail opens a
 * ModalPassaporte. Once the window supplies a token, GetFromSubscribers runs inside that event to
 * fetch the subscribers. It reports back only through the modal's AnyException and
 * SelectedAssinante fields and by closing the window, and LoginWithEmail reads those fields after
 * ShowDialog returns.
 */
using Installer.Classes;
using Installer.Dto;
using Installer.Exceptions;
using Installer.Model;
using Installer.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Installer.Services
{
    class AutenticacaoService
    {

        public Cliente Validate(string crm, string cnpj, bool isCloud = false, bool isCommunity = false)
        {
            try
            {
                // Cloud and community checks overwrite the caller's cnpj with a fixed value, so
                // the request and any exception thrown below carry that value, not the one passed
                // in.
                if (isCloud || isCommunity) cnpj = "00000000000000";

                // The flags are formatted with bool.ToString, so the query carries True or False.
                string url = $"{Utils.GetMSInstallerUrl()}/api/installer/client?crm={crm}&documento={cnpj}&isCloudCheck={isCloud}&isCommunity={isCommunity}";
                string json = Requests.Get(url);
                ClienteDto clienteDto = JsonConvert.DeserializeObject<ClienteDto>(json);

                return Cliente.Create(clienteDto);
            }
            catch (WebException webEx)
            {
                // The generic message stays unless the server answered 404 or 400; in those cases
                // the raw response body becomes the message.
                string msgError = "Não foi possível validar o cliente pelo Código crm e pelo documento";

                HttpWebResponse response = (HttpWebResponse)webEx.Response;
                // A WebException with no response, such as a failed connection, skips the status
                // checks and ends as APIComunicationException with the generic message.
                if (response != null)
                {
                    string errorJson = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    HttpStatusCode? httpCode = response?.StatusCode;
                    if (httpCode == HttpStatusCode.NotFound || httpCode == HttpStatusCode.BadRequest)
                    {
                        msgError = errorJson;
                    }

                    // These exceptions are thrown from inside a catch block, so the catch
                    // (Exception) below does not wrap them and they reach the caller unchanged.
                    // Any other status code, e.g. 500, falls through to APIComunicationException.
                    if (httpCode == HttpStatusCode.NotFound) throw new ClientNotFoundException(msgError, crm, cnpj);
                    if (httpCode == HttpStatusCode.BadRequest) throw new ClientInvalidException(msgError, crm, cnpj);
                }

                throw new APIComunicationException(msgError);
            }
            catch (Exception ex)
            {
                // Anything else, including a JSON or Cliente.Create failure, is rethrown as
                // APIComunicationException that keeps only the original message.
                throw new APIComunicationException(ex.Message);
            }
        }

        /// <summary>
        /// Abre uma janela para login com email e senha do Centro de Serviços, 
        /// buscando a lista de assinantes relacionados a esse login.
        /// 
        /// Caso o login seja apenas de um assinante, o Crm é retornado.
        /// 
        /// Caso o login seja de vários assinantes, abre outra janela para selecionar o assinante em questão.
        /// </summary>
        /// <param name="crm">Código crm para considerar na consulta no Passaporte</param>
        /// <returns>Um assinante</returns>
        public Cliente LoginWithEmail(string crm = null)
        {
            // Abre a janela com um browser embutido para obter o token
            ModalPassaporte modal = new ModalPassaporte();
            try
            {
                // The handler is attached before ShowDialog so the token callback can run while
                // the dialog blocks, and it captures the crm filter for GetFromSubscribers.
                modal.OnGetToken += (string token) => GetFromSubscribers(token, modal, crm);
                modal.ShowDialog();
            }
            catch (Exception ex)
            {
                modal.Close();
                throw ex;
            }

            // Failures inside the token handler do not propagate through ShowDialog. They are
            // stored on AnyException and rethrown here once the window has closed.
            if (modal.AnyException != null)
                throw modal.AnyException;

            // With no selection and no exception, e.g. when the user closes the window, the result
            // is null. D6 pads the id to six digits, so 1234 becomes "001234", the same form the
            // crm filter is compared against.
            return modal.SelectedAssinante == null ? null
                : new Cliente
                {
                    CodigoCRM = modal.SelectedAssinante.idExterno.ToString("D6"),
                    Nome = modal.SelectedAssinante.nome,
                    Cnpj = Utils.RemoveSpecialCharacters(modal.SelectedAssinante.identificacao),
                    Inadimplente = modal.SelectedAssinante.inadimplenteCrm,
                    PassaporteToken = modal.Token
                };
        }

        /// <summary>
        /// Every path either closes the modal or, when there are several subscribers and no crm,
        /// hands the list to the modal's selection screen. Results travel only through the modal's
        /// fields.
        /// </summary>
        public void GetFromSubscribers(string token, ModalPassaporte modal, string crm)
        {
            UsuarioPassaporte usuarioPassaporte = new UsuarioPassaporte();
            try
            {
                string url = $"https://passaporte.example/passaporte-rest-api/rest/admin/usuarios/info";
                // usar o token para o parametro info
                Dictionary<string, string> queryString = new Dictionary<string, string>
                {
                    { "include", "assinantes" },
                    { "info", token }
                };

                // The token is sent as the info query parameter alongside include=assinantes, and
                // UsuarioPassaporte.get parses the response text.
                string result = Requests.Get(url, queryString);
                usuarioPassaporte = UsuarioPassaporte.get(result);
            }
            catch (WebException webEx)
            {
                string msgError = "Não foi obter a lista de assinantes, tente novamente mais tarde.";

                HttpWebResponse response = (HttpWebResponse)webEx.Response;
                // Only 404 and 400 replace the generic message with the response body. The
                // exception is stored, not thrown, so that LoginWithEmail rethrows it after the
                // dialog ends.
                if (response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.BadRequest))
                {
                    msgError = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }

                modal.AnyException = new APIComunicationException(msgError);
                modal.Close();
                return;
            }
            catch (Exception ex)
            {
                modal.AnyException = new APIComunicationException(ex.Message);
                modal.Close();
                return;
            }

            if (usuarioPassaporte.assinantes.Count == 0)
            {
                modal.AnyException = new SubscribersNotFoundException("O login informado não possui vínculo com nenhum assinante.");
                modal.Close();
            }
            else if (usuarioPassaporte.assinantes.Count == 1)
            {
                // Caso resulte em um assinante, retorna somente Crm, CNPJ e nome desse assinante
                if (!string.IsNullOrEmpty(crm) && usuarioPassaporte.assinantes[0].idExterno.ToString("D6") != crm)
                {
                    // With one subscriber and a crm given, the crm must equal that subscriber's
                    // padded id, e.g. "001234" for idExterno 1234. A mismatch is reported the same
                    // way as having no subscriber.
                    modal.AnyException = new SubscribersNotFoundException("O login informado não possui vínculo com nenhum assinante.");
                }
                else
                {
                    modal.SelectedAssinante = usuarioPassaporte.assinantes[0];
                }

                modal.Close();
            }
            else if (!string.IsNullOrEmpty(crm))
            {
                // Caso seja passado o crm, seleciona automaticamente
                var assinante = usuarioPassaporte.assinantes.Find((x) => x.idExterno.ToString("D6") == crm);
                // Find returns the first subscriber whose six-digit id equals crm. If none
                // matches, the error message names the crm.
                if (assinante == null)
                {
                    modal.AnyException = new SubscribersNotFoundException($"O login informado não possui vínculo com o assinante {crm}.");
                }
                else
                {
                    modal.SelectedAssinante = assinante;
                }

                modal.Close();
            }
            else
            {
                // Caso contrário, abre tela para selecionar o assinante de acordo com o login
                modal.OnSelectAssinante += (Assinante assinante) => { modal.Close(); };
                // The modal stays open here. The handler attached just above closes it when a
                // subscriber is picked, and LoginWithEmail then reads SelectedAssinante.
                modal.SelectAssinante(usuarioPassaporte.assinantes);
            }
        }

    }
}
