/*
 * Checks how AutenticacaoService.Validate turns the HTTP status of the client lookup into an
 * exception or a customer. Each case points the client path at a different status and body. The
 * tests also check which query parameters the call sends, including the fixed document used for
 * the community customer.
 */
using Installer.Exceptions;
using Installer.Services;
using System.Linq;
using Xunit;

namespace Installer.Tests
{
    public class AutenticacaoServiceTests
    {
        private const string ClientPath = "/api/installer/client";

        [Fact]
        public void Validate_RefusesByTheStatusOfTheAnswer()
        {
            using (var server = new FakeServer().AsRemote())
            {
                // A 404 gives ClientNotFoundException, whose message is the answer body and whose
                // codigoCRM is the CRM that was asked for.
                server.Route(ClientPath, 404, "Cliente não encontrado");
                var notFound = Assert.Throws<ClientNotFoundException>(() => new AutenticacaoService().Validate("123456", "12345678901"));
                Assert.Equal("123456", notFound.codigoCRM);
                Assert.Equal("Cliente não encontrado", notFound.Message);
                Assert.Contains("crm=123456&documento=12345678901", server.Requests.Last().Query);

                // A 400 gives ClientInvalidException, which also carries the body as its message.
                server.Route(ClientPath, 400, "Documento não confere com o cadastro");
                var invalid = Assert.Throws<ClientInvalidException>(() => new AutenticacaoService().Validate("123456", "12345678901"));
                Assert.Equal("Documento não confere com o cadastro", invalid.Message);

                // A 500 becomes APIComunicationException, and the server's body must not appear in
                // its message.
                server.Route(ClientPath, 500, "detalhe interno");
                var failure = Assert.Throws<APIComunicationException>(() => new AutenticacaoService().Validate("123456", "12345678901"));
                Assert.DoesNotContain("detalhe interno", failure.Message);
            }
        }

        [Fact]
        public void Validate_ReportsPendingPaymentAndSendsTheFixedDocumentForCommunity()
        {
            using (var server = new FakeServer().AsRemote())
            {
                server.Route(ClientPath, 200, "{\"idCrm\":\"9\",\"codigoCRM\":\"107059\",\"nome\":\"Mellevia Community\",\"cnpj\":\"\",\"inadimplente\":true}");

                // The last two arguments go out as isCloudCheck=False and isCommunity=True. The
                // null document is sent as fourteen zeros.
                var cliente = new AutenticacaoService().Validate("107059", null, false, true);

                // inadimplente true in the JSON comes back as Inadimplente.
                Assert.True(cliente.Inadimplente);
                Assert.True(cliente.IsCommunity());
                Assert.Contains("documento=00000000000000&isCloudCheck=False&isCommunity=True", server.Requests.Last().Query);
            }
        }
    }
}
