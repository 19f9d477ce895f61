// Stand-in for the wireless device server: it listens on localhost:50060, answers the gateway's
// registration with 200, then sends each typed line as a device request and prints what comes back.
//   login ADDRESS NAME PASSWORD   POST /login from the device at ADDRESS
//   send ADDRESS FILE             POST /lessons with the KeyWords data file FILE as its body
// End the input (Ctrl-D) to stop it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace DeviceServer
{
    static class Program
    {
        private const int kPort = 50060;
        private static Socket sGateway;
        private static int sRequestID;

        static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, kPort);
            listener.Start();
            Thread acceptThread = new Thread(delegate () { while (true) Serve(listener.AcceptSocket()); });
            acceptThread.IsBackground = true;
            acceptThread.Start();
            Console.WriteLine("Device server on localhost:{0}. Type: login ADDRESS NAME PASSWORD | send ADDRESS FILE", kPort);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 4 && words[0] == "login")
                {
                    Send(words[1], "/login", Encoding.UTF8.GetBytes("<data><username>" + SecurityElement.Escape(words[2]) +
                        "</username><password>" + SecurityElement.Escape(words[3]) + "</password></data>"));
                }
                else if (words.Length == 3 && words[0] == "send")
                {
                    Send(words[1], "/lessons", File.ReadAllBytes(words[2]));
                }
                else
                {
                    Console.WriteLine("Type: login ADDRESS NAME PASSWORD | send ADDRESS FILE");
                }
            }
        }

        private static void Send(string address, string resource, byte[] body)
        {
            Socket gateway = sGateway;
            if (gateway == null)
            {
                Console.WriteLine("No gateway has registered.");
                return;
            }
            string header = string.Format("POST {0} HTTP/1.1\r\nDevice-Address: {1}\r\nRequest-ID: {2}\r\nContent-Length: {3}\r\n\r\n",
                resource, address, ++sRequestID, body.Length);
            gateway.Send(Encoding.ASCII.GetBytes(header));
            gateway.Send(body);
        }

        /// <summary>
        /// Answers the gateway's registration, then prints what it sends until it goes away.
        /// </summary>
        private static void Serve(Socket gateway)
        {
            byte[] buffer = new byte[65536];
            string received = "";
            int bytesRead;
            try
            {
                while (!received.Contains("\r\n\r\n") && (bytesRead = gateway.Receive(buffer)) > 0)
                {
                    received += Encoding.UTF8.GetString(buffer, 0, bytesRead);
                }
                Console.WriteLine(received);
                gateway.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"));
                sGateway = gateway;
                while ((bytesRead = gateway.Receive(buffer)) > 0)
                {
                    Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, bytesRead));
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.Message);
            }
            sGateway = null;
            gateway.Close();
            Console.WriteLine("The gateway has gone.");
        }
    }
}
