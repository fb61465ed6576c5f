// Stand-in for the developer tool that the game's DevelopManager.Publish talks to: waits for the
// game on 127.0.0.1 (UDP, port 52100, DevelopManager.ToolPort) and prints each message it
// receives, whose four fields are separated by tabs.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeveloperTool
{
    public static class Program
    {
        public static void Main()
        {
            const int port = 52100;
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                Console.WriteLine("Developer tool waiting on 127.0.0.1:" + port);
                IPEndPoint from = null;
                while (true)
                {
                    string[] fields = Encoding.UTF8.GetString(listener.Receive(ref from)).Split('\t');
                    Console.WriteLine(string.Join(" | ", fields));
                }
            }
        }
    }
}
