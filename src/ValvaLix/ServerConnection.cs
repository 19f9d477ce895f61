using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace ValvaLix
{
    /// <summary>
    /// The connection to the wireless device server. Connect registers the application; then each
    /// device request that the server relays is queued, DataReadyNotifier is raised, and the answers
    /// go back on the same connection.
    /// </summary>
    public class ServerConnection
    {
        private const string serverHost = "localhost";
        private const int serverPort = 50060;
        private const string kHeaderEnd = "\r\n\r\n";

        private Socket mSocket;
        private readonly byte[] mBuffer = new byte[65536];
        private readonly Decoder mDecoder = Encoding.UTF8.GetDecoder();
        private string mReceived = "";
        private readonly Queue<HTTPMessage> mMessages = new Queue<HTTPMessage>();
        private string mLastError = "";

        public event DataReadyDelegate DataReadyNotifier;
        public event DroppedConnectionDelegate DroppedConnectionNotifier;

        public string LastError
        {
            get { return mLastError; }
        }

        public string GetLastErrorMessage()
        {
            return mLastError;
        }

        /// <summary>
        /// Connects and registers the application. Returns false when the server can't be reached or
        /// refuses the registration; LastError then says why.
        /// </summary>
        public bool Connect(string inApplicationID, string inApplicationName, string inApplicationNumber)
        {
            try
            {
                mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                mSocket.Connect(serverHost, serverPort);
                mSocket.Send(Encoding.UTF8.GetBytes("POST /register HTTP/1.1\r\nApplication-ID: " + inApplicationID +
                    "\r\nApplication-Name: " + inApplicationName + "\r\nApplication-Number: " + inApplicationNumber +
                    "\r\nContent-Length: 0" + kHeaderEnd));

                HTTPMessage reply = null;
                while (reply == null)
                {
                    QueueMessages(mSocket.Receive(mBuffer));
                    reply = GetNextMessage();
                }
                if (reply.mResponseStatusCode != "200")
                {
                    throw new Exception(reply.mResponseStatusMessage);
                }
                mSocket.BeginReceive(mBuffer, 0, mBuffer.Length, SocketFlags.None, ReceiveCallback, mSocket);
                return true;
            }
            catch (Exception ex)
            {
                mLastError = ex.Message;
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            Socket socket = mSocket;
            mSocket = null;
            if (socket != null)
            {
                socket.Close();
            }
        }

        public bool Connected()
        {
            Socket socket = mSocket;
            return socket != null && socket.Connected;
        }

        /// <summary>
        /// The next queued request, or null when none is waiting.
        /// </summary>
        public HTTPMessage GetNextMessage()
        {
            lock (mMessages)
            {
                return mMessages.Count > 0 ? mMessages.Dequeue() : null;
            }
        }

        public void BeginSendData(string inData)
        {
            byte[] data = Encoding.UTF8.GetBytes(inData);
            mSocket.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallback, mSocket);
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (Exception ex)
            {
                mLastError = ex.Message;
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            try
            {
                if (QueueMessages(socket.EndReceive(ar)) > 0 && DataReadyNotifier != null)
                {
                    DataReadyNotifier();
                }
                socket.BeginReceive(mBuffer, 0, mBuffer.Length, SocketFlags.None, ReceiveCallback, socket);
            }
            catch (Exception ex)
            {
                // A socket closed by Disconnect is no dropped connection.
                if (socket == mSocket)
                {
                    mLastError = ex.Message;
                    Disconnect();
                    if (DroppedConnectionNotifier != null)
                    {
                        DroppedConnectionNotifier();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the bytes read to the text received so far and queues each complete message cut from
        /// it. Returns how many were queued; a read of 0 bytes means the server closed the connection.
        /// </summary>
        private int QueueMessages(int bytesRead)
        {
            if (bytesRead == 0)
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            char[] chars = new char[mDecoder.GetCharCount(mBuffer, 0, bytesRead)];
            mDecoder.GetChars(mBuffer, 0, bytesRead, chars, 0);
            mReceived += new string(chars);

            int count = 0;
            while (mReceived.Contains(kHeaderEnd))
            {
                HTTPMessage message = new HTTPMessage();
                string leftOver = message.ConsumeMessage(mReceived);
                if (leftOver == mReceived)
                {
                    break; // its body has not all arrived yet
                }
                mReceived = leftOver;
                if (message.ValidMessage)
                {
                    lock (mMessages)
                    {
                        mMessages.Enqueue(message);
                    }
                    count++;
                }
            }
            return count;
        }
    }
}
