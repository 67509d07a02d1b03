namespace Installer.Events
{
    /// <summary>
    /// Raised when every product of the installation has ended, with success or failure.
    /// </summary>
    public delegate void AllProductsInstalledHandler();
}
