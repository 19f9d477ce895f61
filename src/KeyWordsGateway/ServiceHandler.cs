/*
 * Connects to a server through a ValvaLix ServerConnection and answers the HTTP messages it
 * delivers, using one DeviceSession per device address. Connect subscribes the message and drop
 * handlers only once the connection succeeds, and Disconnect removes them before closing. Each
 * queued message is parsed into a DeviceRequest and routed to its session, and the returned text
 * is sent back. A dropped connection is passed on through DroppedServerConnection, and the session
 * dictionary is only read or changed under mDeviceSessionsLock.
 */
using System;
using System.Collections.Generic;

using ValvaLix;

namespace KeyWordsGateway
{
    public delegate void DroppedServerConnectionDelegate();

    class ServiceHandler
    {
        const double kMessageExpiration = 30;
        ServerConnection serverConnection = new ServerConnection();
        Dictionary<string, DeviceSession> mDeviceSessions = new Dictionary<string, DeviceSession>();
        object mDeviceSessionsLock = new object();

        public event DroppedServerConnectionDelegate DroppedServerConnection;

        private DeviceSession GetOrCreateDeviceSession(string inMACAddress)
        {
            return GetOrCreateDeviceSession(inMACAddress, false);
        }

        /// <summary>
        /// With createNewSession set, any stored session for the address is dropped from the
        /// dictionary and replaced by a new one. Otherwise the stored one is returned, or a new one
        /// is added when none exists, and a null or empty address returns null.
        /// </summary>
        private DeviceSession GetOrCreateDeviceSession(string inMACAddress, bool createNewSession)
        {
            if (string.IsNullOrEmpty(inMACAddress))
                return null;

            DeviceSession session = null;

            lock (mDeviceSessionsLock)
            {
                if (mDeviceSessions.ContainsKey(inMACAddress))
                {
                    if (createNewSession)
                    {
                        mDeviceSessions.Remove(inMACAddress);
                    }
                    else
                    {
                        session = mDeviceSessions[inMACAddress];
                    }
                }

                if (session == null)
                {
                    session = new DeviceSession(inMACAddress);
                    mDeviceSessions.Add(inMACAddress, session);
                }

            }

            return session;
        }

        /// <summary>
        /// Reads the LastError property, while Connect reports failures with GetLastErrorMessage,
        /// and returns an empty string when there is no connection object.
        /// </summary>
        public string GetLastError()
        {
            if (serverConnection != null)
            {
                return serverConnection.LastError;
            }

            return "";
        }

        /// <summary>
        /// Returns true whenever the locked section completes, whether or not a session existed,
        /// and false only for an empty address or an exception.
        /// </summary>
        private bool RemoveDeviceSession(string inMACAddress)
        {
            bool sessionRemoved = false;

            if (string.IsNullOrEmpty(inMACAddress))
                return sessionRemoved;

            try
            {
                lock (mDeviceSessionsLock)
                {
                    if (mDeviceSessions.ContainsKey(inMACAddress))
                    {
                        mDeviceSessions.Remove(inMACAddress);
                    }

                    sessionRemoved = true;

                }
            }
            catch (Exception ex)
            {
                ClientLogging.Instance.Log("Error removing device session: " + inMACAddress);
                ClientLogging.Instance.LogException(ex);
            }

            return sessionRemoved;
        }

        public void Connect()
        {
            if (serverConnection.Connect("keywords", "Keywords Wireless", "67"))
            {
                // Handlers are attached only after a successful connect. A failed connect throws
                // with the connection's last error message and subscribes nothing.
                serverConnection.DroppedConnectionNotifier +=new DroppedConnectionDelegate(DroppedConnectionHandler);
                serverConnection.DataReadyNotifier += new DataReadyDelegate(NewMessageReadyHandler);
            }
            else
            {
                throw new Exception("Could not connect: " + serverConnection.GetLastErrorMessage());
            }
        }

        public void Disconnect()
        {
            // A fresh delegate instance still unsubscribes the earlier one because delegates
            // compare equal by target and method.
            serverConnection.DroppedConnectionNotifier -=new DroppedConnectionDelegate(DroppedConnectionHandler);
             serverConnection.DataReadyNotifier -= new DataReadyDelegate(NewMessageReadyHandler);
            serverConnection.Disconnect();
        }

        /// <summary>
        /// Reads queued messages until none remain, sending each response before reading the next.
        /// An exception is logged and the loop goes on with the next message.
        /// </summary>
        public void NewMessageReadyHandler()
        {
            HTTPMessage request = serverConnection.GetNextMessage();
            while (request != null)
            {
                try
                {
                    string response = ProcessRequest(request);
                    // An empty response from a parse or session error is still handed to
                    // BeginSendData.
                    serverConnection.BeginSendData(response);
                }
                catch (Exception ex)
                {
                    ClientLogging.Instance.LogException(ex);
                }
                request = serverConnection.GetNextMessage();
            }
        }

        public void DroppedConnectionHandler()
        {
            // With no subscribers the drop is ignored.
            if (DroppedServerConnection != null)
            {
                DroppedServerConnection();
            }
        }

        public bool IsServerConnected()
        {
            if (serverConnection != null)
            {
                return serverConnection.Connected();
            }
            return false;
        }

        private string ProcessRequest(HTTPMessage message)
        {
            DeviceRequest request = new DeviceRequest(message);
            if (!string.IsNullOrEmpty(request.mParseError))
            {
                ClientLogging.Instance.Log("Process Request parse error: " + request.mParseError);
                // Parse errors are logged and answered with an empty string rather than thrown.
                return string.Empty;
            }

            DeviceSession device = GetOrCreateDeviceSession(request.mDeviceAddress);
            if (device == null)
            {
                ClientLogging.Instance.Log("Process Request Error Creating Device Session");
                return string.Empty;
            }

            // A busy session is not waited on. It is discarded, and this request goes to a newly
            // created session for the same address.
            if (device.Busy())
            {
                ClientLogging.Instance.Log("Busy Session encountered for Device: " + request.mDeviceAddress);
                device = GetOrCreateDeviceSession(request.mDeviceAddress, true);
            }

            ClientLogging.Instance.Log("Handling NEO request: " + request.mRequestID);
            return device.HandleRequest(request);
        } 
    }
}
