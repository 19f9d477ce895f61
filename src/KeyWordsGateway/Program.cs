/*
 * Starts the database gateway listening, then connects the device service with a handler that logs
 * a dropped connection. A failed connect is only logged, so the gateway keeps serving without it.
 * Shutdown closes the device service first, then the gateway.
 */
using System;

namespace KeyWordsGateway
{
    /// <summary>
    /// Starts the database gateway and the device service, and stops both when a line is read.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            SqlDataBaseInterface.LoadDatabaseDll();

            DatabaseGateway gateway = new DatabaseGateway();
            gateway.StartListening();

            ServiceHandler service = new ServiceHandler();
            service.DroppedServerConnection += new DroppedServerConnectionDelegate(DroppedServerConnectionHandler);
            try
            {
                service.Connect();
            }
            catch (Exception ex)
            {
                ClientLogging.Instance.LogException(ex);
            }

            // Returns on a typed line or at the end of input, and either one starts the shutdown.
            Console.ReadLine();
            service.Disconnect();
            gateway.StopListening();
        }

        static void DroppedServerConnectionHandler()
        {
            ClientLogging.Instance.Log("Dropped connection to the device server");
        }
    }
}
