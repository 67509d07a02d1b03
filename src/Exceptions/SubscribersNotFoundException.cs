/*
 * A message-only exception type, kept separate so callers can catch it.
 */
using System;

namespace Installer.Exceptions
{
    public class SubscribersNotFoundException : Exception
    {
        public SubscribersNotFoundException(string message) : base(message) { }
    }
}
