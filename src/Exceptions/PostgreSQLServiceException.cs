/*
 * A message-only exception type, kept separate so callers can catch it.
 */
using System;

namespace Installer.Exceptions
{
    public class PostgreSQLServiceException : Exception
    {
        public PostgreSQLServiceException(string message) : base(message) { }
    }
}
