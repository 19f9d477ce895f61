/*
 * Tests the database gateway over real TCP connections on localhost:50067. Each test sends
 * SRP-wrapped KWH requests and reads one framed answer: a 25-byte KWDATA header whose length
 * counts itself, then the reply XML. One gateway listens for the whole class, and the database is
 * reset before every test. The cases cover getting a record, queries and inserts, raw SQL, faulty
 * requests, a request split across writes, stopping the listener and the HTTP path used for device
 * requests.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValvaLix;
using Xunit;

namespace KeyWordsGateway.Tests
{
    /// <summary>
    /// The gateway that the tests talk to, on localhost:50067.
    /// </summary>
    public class GatewayFixture
    {
        /// <summary>
        /// xUnit builds one fixture for the class, so every test shares this gateway and its port.
        /// </summary>
        internal readonly DatabaseGateway Gateway = new DatabaseGateway();

        public GatewayFixture()
        {
            Gateway.StartListening();
        }
    }

    public class DatabaseGatewayTests : IClassFixture<GatewayFixture>
    {
        private const string kGetAnn = "<SRP aid=\"kw\"><KWH v=\"1\" op=\"gt\"><TBL>Student</TBL><GET><item t=\"SqlInt\" n=\"studentID\" v=\"-1\"/>" +
            "<item t=\"SqlString\" n=\"firstName\" v=\"\"/></GET><WHR><item t=\"SqlString\" n=\"username\" v=\"ann\"/></WHR></KWH></SRP>";
        private const string kQueryStudents = "<SRP aid=\"kw\"><KWH v=\"2\" op=\"gtqu\"><QUERY>select username, firstName from Student order by studentID</QUERY></KWH></SRP>";

        private readonly DatabaseGateway mGateway;

        public DatabaseGatewayTests(GatewayFixture fixture)
        {
            mGateway = fixture.Gateway;
            // Runs before each test, since xUnit makes a new instance per test. Changes such as
            // the insert of cat or the rename to Zoë are gone for the next test.
            TestDatabase.Reset();
        }

        /// <summary>
        /// Sends one request on the client's connection and reads back its framed answer.
        /// </summary>
        private static string Ask(TcpClient client, string request)
        {
            NetworkStream stream = client.GetStream();
            byte[] data = Encoding.UTF8.GetBytes(request);
            stream.Write(data, 0, data.Length);
            // The header is "KWDATA/1.0 Length: ", four digits and two carriage returns, 25 bytes
            // in all. The digits at offset 19 give the whole frame length, header included, so
            // 0125 leaves 100 body bytes to read.
            string header = Encoding.ASCII.GetString(Read(stream, 25));
            Assert.Matches(@"^KWDATA/1\.0 Length: \d{4}\r\r$", header);
            return Encoding.UTF8.GetString(Read(stream, int.Parse(header.Substring(19, 4)) - 25));
        }

        /// <summary>
        /// Loops because one Read can return fewer bytes than asked. A return of 0 means the
        /// gateway closed the connection and fails the test instead of looping forever.
        /// </summary>
        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = stream.Read(data, done, count - done);
                Assert.True(read > 0, "The gateway closed the connection");
                done += read;
            }
            return data;
        }

        private static TcpClient Connect()
        {
            TcpClient client = new TcpClient("localhost", 50067);
            // Makes a missing answer fail after 10 seconds instead of hanging the run.
            client.ReceiveTimeout = 10000;
            return client;
        }

        [Fact]
        public void Get_ReturnsTheRecordsFields_OrCountZero()
        {
            using (TcpClient client = Connect())
            {
                // Two requested fields give count 2, in request order, each echoed with its type
                // and value.
                Assert.Equal("<SRP aid=\"kw\"><KWH v=\"1\"><RES a=\"alw\" /><DATA count=\"2\"><item t=\"SqlInt\" n=\"studentID\" v=\"1\" />" +
                    "<item t=\"SqlString\" n=\"firstName\" v=\"Ann\" /></DATA></KWH></SRP>", Ask(client, kGetAnn));
                // A WHR that matches no student answers count 0 with no items.
                Assert.Contains("<DATA count=\"0\" />", Ask(client, kGetAnn.Replace("v=\"ann\"", "v=\"nobody\"")));

                // A non-ASCII name checks that text survives UTF-8 both ways through the gateway.
                SqlDataBaseInterface.Instance.RunSql("update Student set firstName = 'Zoë' where username = 'ann'");
                Assert.Contains("<item t=\"SqlString\" n=\"firstName\" v=\"Zoë\" />", Ask(client, kGetAnn));

                // Four fields and no WHR section; four conditions.
                Assert.Contains("<DATA count=\"4\">", Ask(client, kGetAnn.Replace("<item t=\"SqlString\" n=\"firstName\" v=\"\"/>",
                    "<item t=\"SqlString\" n=\"firstName\" v=\"\"/><item t=\"SqlString\" n=\"lastName\" v=\"\"/><item t=\"SqlInt\" n=\"rpID\" v=\"-1\"/>")
                    .Replace("<WHR><item t=\"SqlString\" n=\"username\" v=\"ann\"/></WHR>", "")));
                // All four conditions hold for ann after the update, so her record still comes
                // back.
                Assert.Contains("<DATA count=\"2\">", Ask(client, kGetAnn.Replace("</WHR>", "<item t=\"SqlString\" n=\"password\" v=\"pw1\"/>" +
                    "<item t=\"SqlInt\" n=\"studentID\" v=\"1\"/><item t=\"SqlString\" n=\"firstName\" v=\"Zoë\"/></WHR>")));
            }
        }

        [Fact]
        public void Query_ReturnsTheRows_AndAnInsertsNewId()
        {
            using (TcpClient client = Connect())
            {
                // Rows come flattened in order, ann's two fields and then bob's; rc counts rows
                // and fc counts fields per row.
                Assert.Contains("<DATA rc=\"2\" fc=\"2\"><field v=\"ann\" /><field v=\"Ann\" /><field v=\"bob\" /><field v=\"Bob\" /></DATA>",
                    Ask(client, kQueryStudents));
                // An insert sent through the query op answers the new studentID, 3, in d.
                Assert.Contains("<RES a=\"alw\" d=\"3\" />", Ask(client,
                    "<SRP aid=\"kw\"><KWH v=\"2\" op=\"gtqu\"><QUERY>insert into Student (username) values ('cat')</QUERY></KWH></SRP>"));
            }
            // Read straight from the database after the connection closes, so the insert is
            // checked apart from the gateway's answer.
            Assert.Equal("3,cat", TestDatabase.Rows("select studentID, username from Student where studentID > 2"));
        }

        [Fact]
        public void RunSql_ReturnsTheRowsChanged()
        {
            using (TcpClient client = Connect())
            {
                // d carries the count of rows changed, here both students.
                Assert.Equal("<SRP aid=\"kw\"><KWH v=\"1\"><RES a=\"alw\" d=\"2\" /></KWH></SRP>", Ask(client,
                    "<SRP aid=\"kw\"><KWH v=\"1\" op=\"rnsql\"><SQLMSG>update Student set isChecked = 1</SQLMSG></KWH></SRP>"));
            }
        }

        [Fact]
        public void FaultyRequests_AreAnswered_AndSoIsTheNext()
        {
            using (TcpClient client = Connect())
            {
                // A query the database rejects is still answered, with rc -1 and fc 0.
                Assert.Contains("<DATA rc=\"-1\" fc=\"0\" />", Ask(client, kQueryStudents.Replace("select", "selct")));
                Assert.Contains("<RES a=\"alw\" d=\"-1\" />", Ask(client,
                    "<SRP aid=\"kw\"><KWH v=\"1\" op=\"rnsql\"><SQLMSG>update Nowhere set x = 1</SQLMSG></KWH></SRP>"));
                // Unbalanced XML gets a frame with an empty body, whose header says 0025.
                Assert.Equal("", Ask(client, "<SRP><KWH op=\"gt\"></SRP>"));
                // The same connection still answers a good request after the three faulty ones.
                Assert.Contains("<DATA rc=\"2\" fc=\"2\">", Ask(client, kQueryStudents));
            }
        }

        [Fact]
        public void ARequestSplitAcrossTwoWrites_IsAnsweredOnce()
        {
            using (TcpClient client = Connect())
            {
                Assert.Contains("<DATA rc=\"2\" fc=\"2\">", Ask(client, kQueryStudents));
                byte[] data = Encoding.UTF8.GetBytes(kQueryStudents);
                // Forty bytes cut the request mid-XML, and the pause lets them arrive on their
                // own. If that fragment were answered, its answer would be read in place of the
                // expected rows.
                client.GetStream().Write(data, 0, 40);
                Thread.Sleep(200);
                Assert.Contains("<DATA rc=\"2\" fc=\"2\">", Ask(client, kQueryStudents.Substring(40)));
            }
        }

        [Fact]
        public void StopListening_FreesThePort()
        {
            // A new connection must then fail. The finally restarts the listener because the other
            // tests share this gateway.
            mGateway.StopListening();
            try
            {
                Assert.Throws<SocketException>(() => new TcpClient("localhost", 50067));
            }
            finally
            {
                mGateway.StartListening();
            }
        }

        [Fact]
        public void ProcessMessage_AnswersTheRequestOverHttp()
        {
            HTTPMessage request = new HTTPMessage();
            // kGetAnn is ASCII, so its character count is also its byte count for Content-Length.
            request.ConsumeMessage("POST /kw HTTP/1.1\r\nDevice-Address: dev1\r\nRequest-ID: 7\r\nContent-Length: " + kGetAnn.Length + "\r\n\r\n" + kGetAnn);

            // Called directly, with no socket, to check the HTTP answer built for a device-server
            // request.
            string answer = DatabaseGateway.ProcessMessage(request);

            string body = answer.Substring(answer.IndexOf("\r\n\r\n") + 4);
            Assert.StartsWith("<SRP aid=\"kw\"><KWH v=\"1\"><RES a=\"alw\" /><DATA count=\"2\">", body);
            // The answer echoes Device-Address, Request-ID and the resource. body.Length equals
            // the UTF-8 Content-Length here only because the reply is ASCII.
            Assert.Equal("HTTP/1.1 200 OK\r\nDevice-Address: dev1\r\nRequest-ID: 7\r\nRequest-URL: /kw\r\nContent-Length: " + body.Length + "\r\n\r\n" + body, answer);
        }
    }
}
