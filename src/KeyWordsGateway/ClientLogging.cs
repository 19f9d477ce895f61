/*
 * Writes log lines to the console through one shared instance. Each line starts with the local
 * time to the second. The exception helpers log only the exception's full type name and its
 * message.
 */
using System;

namespace KeyWordsGateway
{
    /// <summary>
    /// The service's log: one timestamped line each on the console.
    /// </summary>
    class ClientLogging
    {
        private static readonly ClientLogging instance = new ClientLogging();

        public static ClientLogging Instance
        {
            get { return instance; }
        }

        public void Log(string message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
        }

        public void LogException(Exception ex)
        {
            Log(ex.GetType().FullName + ": " + ex.Message);
        }

        public void LogExceptionWithMessage(Exception ex, string message)
        {
            Log(message + " " + ex.GetType().FullName + ": " + ex.Message);
        }
    }
}
