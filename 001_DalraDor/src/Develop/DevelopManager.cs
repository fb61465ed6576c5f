using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalraDor.Develop
{
    /// <summary>
    /// The game's developer tools: debug info, developer config and the VRAM view, created by
    /// the start. Publish sends a message to the developer tool, a separate program on this
    /// machine, as one UDP datagram to 127.0.0.1:ToolPort: the four strings joined by tabs, in
    /// UTF-8. When no tool listens, the message is dropped.
    /// </summary>
    public class DevelopManager
    {
        public const int ToolPort = 52100;

        private readonly UdpClient client = new UdpClient();

        public DebugInfo DebugInfo { get; private set; }
        public DevelopConfig DevelopConfig { get; private set; }
        public VramView VramView { get; private set; }

        public DevelopManager()
        {
            DebugInfo = new DebugInfo(this);
            DevelopConfig = new DevelopConfig(this);
            VramView = new VramView();
        }

        public void Publish(string target, string category, string command, string value)
        {
            byte[] message = Encoding.UTF8.GetBytes(string.Join("\t", target, category, command, value));
            try
            {
                client.Send(message, message.Length, new IPEndPoint(IPAddress.Loopback, ToolPort));
            }
            catch (SocketException)
            {
            }
        }
    }
}
