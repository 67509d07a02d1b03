/*
 * Keeps the CRM code next to the message; the cnpj argument is accepted but not stored.
 */
using System;

namespace Installer.Exceptions
{
    public class ClientNotFoundException : Exception
    {
        public string codigoCRM { get; private set; }

        public ClientNotFoundException(string message, string crm, string cnpj) : base(message)
        {
            codigoCRM = crm;
        }
    }
}
