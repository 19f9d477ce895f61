/*
 * Runs a TCP server on the IPv4 loopback address that receives XML requests, runs them against the
 * SQL database interface and answers with XML behind a fixed-width length header. StartListening
 * binds and listens, AcceptCallback takes one client and starts reading, and ReadCallback gathers
 * bytes until a request's SRP element closes, passes it to ProcessKeywordsRequest and writes the
 * reply through Send. The op attribute of the request's KWH element selects a single-record read,
 * a free SQL query or a plain SQL statement, and each has its own builder for the SRP reply. Only
 * one client is served at a time, because a new accept is issued only after the current client
 * disconnects or its read fails. StopListening closes the listener, which ends any pending accept.
 */
using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ValvaLix;

namespace KeyWordsGateway
{
    /// <summary>
    /// DatabaseGateway uses the Sockets class to recveive requests on our custom network port
    /// </summary>
    class DatabaseGateway
    {
        // Some default values for all of our socket usage.
        private const string localhostIpAddress = "localhost";
        private const int listenerSocketPort = 50067;
        /// <summary>
        /// Written as the v attribute of KWH in record and run-SQL replies; query replies carry the
        /// literal 2 instead.
        /// </summary>
        private const string NeoMgrVersion = "1";

        /// <summary>
        /// Set true by StartListening only after bind and listen succeed, and set back to false by
        /// StopListening even when closing the socket throws.
        /// </summary>
        public bool running = false; // Enables us to start and stop our listening thread.

        // Member variables ---------------------------------------------------------------
        private Socket serverSocket;


        /// <summary>
        /// Shutdown and destroy the local socket
        /// </summary>
        public void StopListening()
        {
            try
            {
                if (serverSocket != null)
                {
                    // A listening socket does not report Connected, so Shutdown is normally
                    // skipped and Close alone tears it down, which also completes any pending
                    // BeginAccept.
                    if (serverSocket.Connected)
                    {
                        serverSocket.Shutdown(SocketShutdown.Both);
                    }
                    serverSocket.Close();
                }
            }
            catch (Exception ex)
            {
                ClientLogging.Instance.LogExceptionWithMessage(ex, "Socket shutdown call.");
            }
            finally
            {
                running = false;
            }
        }

        /// <summary>
        /// Attempts to establish a local connection and listen to a local port.  Will throw
        /// exceptions in the event of failure.
        /// </summary>
        public void StartListening()
        {
            IPHostEntry hostEntry;
            IPEndPoint endPoint = null;

            // Establish local socket.
            hostEntry = Dns.GetHostEntry(localhostIpAddress);

            foreach (IPAddress tempAddress in hostEntry.AddressList)
            {
                if (tempAddress.ToString() == localhostIpAddress || tempAddress.ToString() == "127.0.0.1")
                {
                    endPoint = new IPEndPoint(tempAddress, listenerSocketPort);
                    break;
                }
            }

            if (endPoint == null)
            {
                throw new Exception("Local network connection could not be established on this computer");
            }

            // InterNetwork matches the IPv4 endpoint chosen above.
            serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                ProtocolType.Tcp);

            try
            {
                serverSocket.Bind(endPoint);
                StartListener(serverSocket);
            }
            catch (Exception ex)
            {
                // On a bind or listen failure the new socket is closed and the exception is
                // rethrown, so running stays false and the caller sees the error.
                ClientLogging.Instance.LogExceptionWithMessage(ex, "StartListening listening loop exception");
                serverSocket.Close();
                throw ex;
            }

            running = true;
        }


        /// <summary>
        /// Start listening to a new socket
        /// </summary>
        /// <param name="listenerSocket">The socket to listen to</param>
        public static void StartListener(Socket listenerSocket)
        {

            // Static so that ReadCallback can re-arm the listener it finds in the read state after
            // a client leaves.
            if (listenerSocket == null)
            {
                string msg = "StartListener called on null socket object";
                ClientLogging.Instance.Log(msg);
                throw new ArgumentException(msg);
            }

            // Listens with a backlog of 10 and then issues one BeginAccept; AcceptCallback issues
            // no further accept, so other clients wait in the backlog until ReadCallback calls
            // this method again.
            listenerSocket.Listen(10);
            Console.WriteLine("Waiting for a connection...");
            listenerSocket.BeginAccept(new AsyncCallback(AcceptCallback), listenerSocket);
        }


        /// <summary>
        /// When we get a message on the socket, read it and store it in this state object.
        /// </summary>
        /// <param name="ar">And asynchronous state object</param>
        public static void AcceptCallback(IAsyncResult ar)
        {

            // configure us to accept data on our local socket
            Socket listenerSocket = (Socket)ar.AsyncState;
            Socket clientSocket;
            try
            {
                // Once StopListening has closed the listener, the pending accept completes and
                // EndAccept throws ObjectDisposedException; returning here stops the server
                // without re-arming it.
                clientSocket = listenerSocket.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return; // StopListening closed the listener
            }
            // The state carries the listener as well as the client, so ReadCallback can start
            // listening again after this client goes away.
            StateObject state = new StateObject();
            state.clientSocket  = clientSocket;
            state.serverSocket = listenerSocket;
            clientSocket.BeginReceive(state.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, new AsyncCallback(ReadCallback), state);

        }

        /// <summary>
        /// Handles one completed receive: it adds the bytes to the pending request, answers a
        /// complete request and arms the next receive on the same state; on disconnect or error it
        /// closes the client and re-arms the listener.
        /// </summary>
        public static void ReadCallback(IAsyncResult result)
        {

            string content = "";
            string sendMessage = string.Empty;
            Socket currentSocket = null;
            Socket serverSocket = null;
            // Every failure path sets this flag; when it is set, the loop at the end of the method
            // closes the client and listens again.
            bool closeSocket = false;
            int bytesRead = 0;

            // Asynch action results may not be thread safe.
            try
            {
                // Get the results of our asynchronous call
                StateObject state = (StateObject)result.AsyncState;
                currentSocket = state.clientSocket;
                serverSocket = state.serverSocket;

                // Parse for a valid message header
                try
                {
                    // If EndReceive throws, bytesRead stays 0, so the zero-byte branch below joins
                    // the error path and the client is closed.
                    bytesRead = currentSocket.EndReceive(result);
                }
                catch (Exception ex)
                {
                    closeSocket = true;
                    ClientLogging.Instance.LogExceptionWithMessage(ex, "Socket Likely Disconnected");
                }



                // Zero bytes means the peer closed its side of the connection.
                if (bytesRead == 0)
                {
                    closeSocket = true;
                }
                else
                {


                    // Each chunk is decoded and appended to sb, so one request can span any number
                    // of receives.
                    state.sb.Append(Encoding.UTF8.GetString(state.buffer, 0, bytesRead));


                    // A request is whole once its SRP element closes; till then wait for the rest.
                    content = state.sb.ToString();
                    // Example: a first chunk that ends mid-document is kept in sb while content is
                    // cleared and nothing is sent; when a later chunk ends with </SRP>, possibly
                    // followed by a newline that TrimEnd removes, the whole text is processed and
                    // sb is reset for the next request.
                    if (content.TrimEnd().EndsWith("</SRP>"))
                    {
                        state.sb = new StringBuilder();
                    }
                    else
                    {
                        content = "";
                    }


                    if (content.Length > 0)
                    {
                        try
                        {
                            ClientLogging.Instance.Log(content);
                            // Parse or database errors are logged here and leave sendMessage
                            // empty, so the reply below is a bare header with no body.
                            sendMessage = ProcessKeywordsRequest(content);
                        }
                        catch (Exception ex)
                        {
                            ClientLogging.Instance.LogException(ex);
                        }

                        // Send only starts an asynchronous write, so the next read below may be
                        // armed before the reply has finished sending.
                        Send(currentSocket, sendMessage);

                    }
                    // Re-arms the read with the same state, which keeps any incomplete request
                    // text in sb.
                    currentSocket.BeginReceive(state.buffer, 0, StateObject.BUFFER_SIZE, SocketFlags.None, new AsyncCallback(ReadCallback), state); 
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a throw from Send or BeginReceive, also closes the
                // client and restarts listening.
                closeSocket = true;
                ClientLogging.Instance.LogExceptionWithMessage(ex, "DatabaseGateway Data Received Error");
            }

            // in the case of a network failure or a failure to return to
            // an asynchronous read, we end up here, to re-start our socket
            // listening loop

            while (closeSocket)
            {
                try
                {
                    if (currentSocket != null)
                    {
                        if (currentSocket.Connected)
                        {
                            currentSocket.Shutdown(SocketShutdown.Receive);
                            currentSocket.Disconnect(true);
                            ClientLogging.Instance.Log("Client disconnected");
                        }
                        else
                        {
                            ClientLogging.Instance.Log("Client already disconnected");
                        }
                        currentSocket.Close();
                    }

                    if (serverSocket != null)
                    {
                        ClientLogging.Instance.Log("Waiting for another connection...");
                        // Issues the next accept on the listener carried in the read state.
                        StartListener(serverSocket);
                    }
                    else
                    {
                        ClientLogging.Instance.Log("Callback socket is null");
                    }

                    closeSocket = false;
                }
                catch (Exception ex)
                {
                    // Any other exception keeps closeSocket true, so the loop repeats the close
                    // and re-listen steps until they succeed.
                    closeSocket = !(ex is ObjectDisposedException); // a stopped listener can't be re-started
                    ClientLogging.Instance.LogExceptionWithMessage(ex, "Could not re-start Server Socket");
                }
            }
        }

        /// <summary>
        /// Zero padding to four digits keeps this header at 25 characters, matching HeaderLength,
        /// as long as the total stays below 10000.
        /// </summary>
        private const string SocketHeader = "KWDATA/1.0 Length: {0:0000}\r\r";
        private const int HeaderLength = 25;

        private static void Send(Socket handler, String data)
        {
             
            // The length counts the header as well as the body: a reply of 100 UTF-8 bytes gives
            // 125, sent as KWDATA/1.0 Length: 0125 followed by two carriage returns.
            int len = Encoding.UTF8.GetByteCount(data) + DatabaseGateway.HeaderLength;


            string header = String.Format(DatabaseGateway.SocketHeader, len); 

            // Header and body are encoded together and go out in one BeginSend, with the client
            // socket passed as the state for SendCallback.
            byte[] byteData = Encoding.UTF8.GetBytes(header + data);

            handler.BeginSend(byteData, 0, byteData.Length, SocketFlags.None,
                new AsyncCallback(DatabaseGateway.SendCallback), handler);
        }

        /// <summary>
        /// Completion only writes the byte count or the exception to the console; nothing is
        /// retried.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                int bytesSent = handler.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to client.", bytesSent);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Entry point for requests that arrive as an HTTPMessage: the body gets the same keyword
        /// processing, and the reply is the header built from the request followed by the footer
        /// built from the response body.
        /// </summary>
        public static string ProcessMessage(HTTPMessage message)
        { 
            string responseBody = ProcessKeywordsRequest(message.mBody);

            StringBuilder responseMsg = new StringBuilder();
 
            // build our response http message.  We are a stateless server, so it's pretty simple
            responseMsg.Append(HttpUtilities.BuildResponseHeader(message));
            responseMsg.Append(HttpUtilities.BuildContentFooter(responseBody));

            return responseMsg.ToString();
        }


        /// <summary>
        /// Returns an empty string when op is missing or is not gt, gtqu or rnsql; malformed XML
        /// makes LoadXml throw, and ReadCallback catches that.
        /// </summary>
        public static string ProcessKeywordsRequest(string content)
        {
            string respMsg = string.Empty;
            string cmd = string.Empty;

            XmlDocument aMsg = new XmlDocument();
            // With no resolver, external references such as DTDs are not fetched while loading.
            aMsg.XmlResolver = null;
            aMsg.LoadXml(content.Trim());

            // Only the first KWH element is read, and its op attribute picks the handler.
            XmlNodeList nodes = aMsg.GetElementsByTagName("KWH");
            if ((nodes != null) && (nodes.Count > 0))
            {
                XmlAttribute attribute = nodes[0].Attributes["op"];
                if (attribute != null)
                {
                    cmd = attribute.InnerText;
                }
            }

            if (cmd == "gt")
            {
                respMsg = GetSQLDataRecord(aMsg);

            }
            else if (cmd == "gtqu")
            {
                respMsg = GetSQLDataQuery(aMsg);

            }
            else if (cmd == "rnsql")
            {
                respMsg = DoRunSql(aMsg);
            }
            
            return respMsg;
        }

        /// <summary>
        /// Builds the string arrays for GetSqlRecord: each child of the first GET element adds a
        /// type, name and value triple to ReadField, each child of the first WHR element adds a
        /// triple to WhereString, and an End entry closes each list.
        /// </summary>
        private static string GetSQLDataRecord(XmlDocument aMsg)
        {
            const string kFieldListEnd = "End";

            XmlNodeList aNodeList;
            string TableName = string.Empty;
            // Fifty slots hold up to sixteen requested fields (48 entries) plus the End marker;
            // unfilled slots stay null.
            string[] ReadField = new string[50];
            string[] WhereString = new string[13]; // four conditions and the End
            string[] Results = new string[50];

            // define the table we are going to use
            aNodeList = aMsg.GetElementsByTagName("TBL");
            if ((aNodeList != null) && (aNodeList.Count > 0))
            {
                TableName = aNodeList[0].InnerText;
            }

            // find the fields to read
            aNodeList = aMsg.GetElementsByTagName("GET");
            int count = 0;
            if ((aNodeList != null) && (aNodeList.Count > 0))
            {
                foreach (XmlNode aNode in aNodeList[0].ChildNodes)
                {
                    // Each child must carry t, n and v attributes; a missing one makes .Value
                    // throw, and ReadCallback logs that.
                    ReadField[count++] = aNode.Attributes["t"].Value;
                    ReadField[count++] = aNode.Attributes["n"].Value;
                    ReadField[count++] = aNode.Attributes["v"].Value;
                }
            }
            // count now points just past the last triple, so End lands there; with no GET element,
            // ReadField starts with End.
            ReadField[count] = kFieldListEnd;

            // find the WHERE part of the message
            aNodeList = aMsg.GetElementsByTagName("WHR");
            count = 0;
            if ((aNodeList != null) && (aNodeList.Count > 0))
            {
                foreach (XmlNode aNode in aNodeList[0].ChildNodes)
                {
                    WhereString[count++] = aNode.Attributes["t"].Value;
                    WhereString[count++] = aNode.Attributes["n"].Value;
                    WhereString[count++] = aNode.Attributes["v"].Value;
                }
            }
            WhereString[count] = kFieldListEnd;

            SqlDataBaseInterface dbInter = SqlDataBaseInterface.Instance;

            dbInter.GetSqlRecord(TableName, WhereString, ReadField, Results);
            return CreateReturnMsg(Results, ReadField);
        }

        /// <summary>
        /// Shared by every GetSQLDataQuery call and reused each time; GetSqlQuery fills it with
        /// values that CreateQueryReturnMsg reads in order, recCnt times fieldCnt of them.
        /// </summary>
        private static string[] QueryFields = new string[13000]; 

        private static string GetSQLDataQuery(XmlDocument aMsg)
        {
            XmlNodeList aNodeList;
            string sqlString = string.Empty;

            int recCnt = 0;
            int fieldCnt = 0;

            aNodeList = aMsg.GetElementsByTagName("QUERY");
            if ((aNodeList != null) && (aNodeList.Count > 0))
            {
                // The query text is taken from the first QUERY element as it is and passed to
                // GetSqlQuery.
                sqlString = aNodeList[0].InnerText;
            }

            SqlDataBaseInterface dbInter = SqlDataBaseInterface.Instance;

            // A return of 0 or less from GetSqlQuery gives the fixed dsl reply instead of data.
            if (dbInter.GetSqlQuery(sqlString, QueryFields, ref recCnt, ref fieldCnt) > 0)
            {
                // The last row id is read right after the query and goes out as the d attribute of
                // RES.
                int inLastRowID = dbInter.GetLastRowID();

                return CreateQueryReturnMsg(QueryFields, recCnt, fieldCnt, inLastRowID);
            }
            else
            {
                return "<SRP aid=\"kw\"><KWH v=\"2\" op=\"lg\"><RES a=\"dsl\"/></KWH></SRP>";
            }

        }

        private static string DoRunSql(XmlDocument aMsg)
        {
            XmlNodeList aNodeList;
            string sqlString = string.Empty;
 
            aNodeList = aMsg.GetElementsByTagName("SQLMSG");
            if ((aNodeList != null) && (aNodeList.Count > 0))
            {
                sqlString = aNodeList[0].InnerText;
            }

            SqlDataBaseInterface dbInter = SqlDataBaseInterface.Instance;

            // RunSql's integer result goes back to the client as the d attribute of RES.
            int data = dbInter.RunSql(sqlString);

            return CreateAllowReturnMsg(data);
        }
        /// <summary>
        /// Builds SRP aid=kw holding KWH v=1, which contains RES a=alw and a DATA element whose
        /// count is the number of leading non-null entries in results, plus one item per result.
        /// </summary>
        private static string CreateReturnMsg(string[] results, string[] getfield)
        {
            XmlAttribute	attribute=null;
            XmlElement		root=null, nextNode;

                XmlDocument aReturnMsgDoc = new XmlDocument();

                root = aReturnMsgDoc.CreateElement("SRP");

                attribute = aReturnMsgDoc.CreateAttribute("aid");
                attribute.Value = "kw";
                root.Attributes.Append(attribute);

                aReturnMsgDoc.AppendChild(root);

                root = aReturnMsgDoc.CreateElement("KWH");
                attribute = aReturnMsgDoc.CreateAttribute("v");
                attribute.Value = NeoMgrVersion;
                root.Attributes.Append(attribute);

                aReturnMsgDoc.DocumentElement.AppendChild(root);

                nextNode = root;
                root = aReturnMsgDoc.CreateElement("RES");
                attribute = aReturnMsgDoc.CreateAttribute("a");
                attribute.Value = "alw";
                root.Attributes.Append(attribute);
                nextNode.AppendChild(root);
                 
                root = aReturnMsgDoc.CreateElement("DATA");
                attribute = aReturnMsgDoc.CreateAttribute("count");

                if (results == null)
                {
                    attribute.Value = "0";
                    root.Attributes.Append(attribute);
                }  
                else
                {            
                    int i = 0;
			        // Counting stops at the first null, so results needs a null after its last
			        // value; unfilled slots of a new string array are null.
			        while (results[i] != null)
				        ++i;
                    attribute.Value = i.ToString();
                }

                root.Attributes.Append(attribute);
                nextNode.AppendChild(root);

                nextNode = root;

                int count = 0;
                int getcount = 0;
                // Each item takes t and n from the matching triple of getfield and v from results:
                // item 0 uses getfield[0] and [1], getcount then jumps to 3, so item 1 uses
                // getfield[3] and [4]; the v entry of each triple is skipped.
                while (results[count] != null)
                {
                    root = aReturnMsgDoc.CreateElement("item");                    

                    attribute = aReturnMsgDoc.CreateAttribute("t");
                    attribute.Value = getfield[getcount++];
                    root.Attributes.Append(attribute);

                    attribute = aReturnMsgDoc.CreateAttribute("n");
                    attribute.Value = getfield[getcount];
                    root.Attributes.Append(attribute);
                     
                    getcount += 2;

                    attribute = aReturnMsgDoc.CreateAttribute("v");
                    attribute.Value = results[count];
                    root.Attributes.Append(attribute);

                    nextNode.AppendChild(root);
                    count++;
                }

                return aReturnMsgDoc.OuterXml;

        }


        
// xml formatted query response
        private static string CreateQueryReturnMsg(string[] results, int recCnt, int fieldCnt, int inLastRowID)
        {
            // Builds the query reply: KWH v=2 holding RES a=alw with the last row id as d, and one
            // DATA element carrying rc and fc counts.
            XmlAttribute attribute = null;
            XmlElement root = null, nextNode;

            XmlDocument aReturnMsgDoc = new XmlDocument();

            root = aReturnMsgDoc.CreateElement("SRP");

            attribute = aReturnMsgDoc.CreateAttribute("aid");
            attribute.Value = "kw";
            root.Attributes.Append(attribute);

            aReturnMsgDoc.AppendChild(root);

            root = aReturnMsgDoc.CreateElement("KWH");
            attribute = aReturnMsgDoc.CreateAttribute("v");
            attribute.Value = "2";
            root.Attributes.Append(attribute);

            aReturnMsgDoc.DocumentElement.AppendChild(root);

            nextNode = root;
            root = aReturnMsgDoc.CreateElement("RES");
            attribute = aReturnMsgDoc.CreateAttribute("a");
            attribute.Value = "alw";
            root.Attributes.Append(attribute);

            attribute = aReturnMsgDoc.CreateAttribute("d");
            attribute.Value = inLastRowID.ToString();
            root.Attributes.Append(attribute);

            nextNode.AppendChild(root);

            root = aReturnMsgDoc.CreateElement("DATA");
            attribute = aReturnMsgDoc.CreateAttribute("rc");
            attribute.Value = recCnt.ToString();
            root.Attributes.Append(attribute);
            nextNode.AppendChild(root);

            attribute = aReturnMsgDoc.CreateAttribute("fc");
            attribute.Value = fieldCnt.ToString();
            root.Attributes.Append(attribute);
            // Appending the same DATA element again still leaves one DATA child, because an
            // XmlNode already in the tree is moved, not copied.
            nextNode.AppendChild(root);

            int recAct = 0;
            int count = 0;
            XmlElement fld;
            // Values are flat and row-major: for rc=2 and fc=3, six field elements read results[0]
            // to results[5], all placed directly under DATA with no grouping per record; a recCnt
            // of 0 leaves DATA empty.
            while (recAct < recCnt)
            {
                for (int fieldIndex = 0; fieldIndex < fieldCnt; fieldIndex++)
                {
                    fld = aReturnMsgDoc.CreateElement("field");

                    attribute = aReturnMsgDoc.CreateAttribute("v");
                    attribute.Value = results[count++];
                    fld.Attributes.Append(attribute);

                    root.AppendChild(fld);
                }
                recAct++;
                nextNode.AppendChild(root);
            }

            return aReturnMsgDoc.OuterXml;
        }

         

         

        /// <summary>
        /// Reply for rnsql: KWH v=1 holding RES a=alw, whose d attribute carries RunSql's return
        /// value.
        /// </summary>
        private static string CreateAllowReturnMsg(int data)
        {
            XmlAttribute attribute = null;
            XmlElement root = null, nextNode;

            XmlDocument aReturnMsgDoc = new XmlDocument();

            root = aReturnMsgDoc.CreateElement("SRP");

            attribute = aReturnMsgDoc.CreateAttribute("aid");
            attribute.Value = "kw";
            root.Attributes.Append(attribute);

            aReturnMsgDoc.AppendChild(root);

            root = aReturnMsgDoc.CreateElement("KWH");
            attribute = aReturnMsgDoc.CreateAttribute("v");
            attribute.Value = NeoMgrVersion;
            root.Attributes.Append(attribute);

            aReturnMsgDoc.DocumentElement.AppendChild(root);

            nextNode = root;

            root = aReturnMsgDoc.CreateElement("RES");
            attribute = aReturnMsgDoc.CreateAttribute("a");
            attribute.Value = "alw";
            root.Attributes.Append(attribute);
            nextNode.AppendChild(root);

            attribute = aReturnMsgDoc.CreateAttribute("d");
            attribute.Value = data.ToString();
            root.Attributes.Append(attribute);
            nextNode.AppendChild(root);

            return aReturnMsgDoc.OuterXml;
        }
    }
}
