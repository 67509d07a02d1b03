using System;

namespace Installer.Exceptions
{
    /// <summary>
    /// The installer process did not exit within the time allowed.
    /// </summary>
    public class InstallTimeoutException : Exception
    {
        public InstallTimeoutException() : base("A instalação excedeu o tempo limite.") { }
    }
}
