using System.Net.Sockets;
using System.Text;

namespace KeyWordsGateway
{
    /// <summary>
    /// One client connection's receive state for DatabaseGateway's asynchronous socket calls.
    /// </summary>
    class StateObject
    {
        public const int BUFFER_SIZE = 65536;

        public Socket clientSocket = null;
        public Socket serverSocket = null;
        public byte[] buffer = new byte[BUFFER_SIZE];
        public StringBuilder sb = new StringBuilder();
    }
}
