namespace Installer.Dto
{
    /// <summary>
    /// A message of the Mellevia Backup WebSocket: its channel and its data.
    /// </summary>
    public class SocketMessageDto
    {
        public string channel { get; set; }
        public string data { get; set; }
    }
}
