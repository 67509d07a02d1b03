/*
 * Keeps the CRM code next to the message; the cnpj argument is accepted but not stored.
 */
using System;

namespace Installer.Exceptions
{
    public class ClientInvalidException : Exception
    {
        public string codigoCRM { get; private set; }

        public ClientInvalidException(string message, string crm, string cnpj) : base(message)
        {
            codigoCRM = crm;
        }
    }
}
