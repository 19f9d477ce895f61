/*
 * Tests ServiceHandler end to end with the test playing the device server. A listener on
 * localhost:50060 accepts the handler's connection and answers its registration. The test then
 * writes device requests as raw HTTP and reads the HTTP answers. The database is reset for each
 * test, so ann (pw1, id 1) and bob (pw2, id 2) can log in. Saved lessons are checked through
 * TestDatabase.Rows, which joins columns with commas and rows with semicolons.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KeyWordsGateway.Tests
{
    /// <summary>
    /// ServiceHandler as the program joins it, with the test as the device server on localhost:50060.
    /// </summary>
    public class ServiceHandlerTests : IDisposable
    {
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 50060);
        private readonly ServiceHandler mHandler = new ServiceHandler();
        private Socket mGateway;

        public ServiceHandlerTests()
        {
            TestDatabase.Reset();
            // Lets each test bind port 50060 again right after the previous test closed its
            // sockets on it.
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
        }

        public void Dispose()
        {
            // xUnit calls Dispose after every test, each with its own instance. The handler
            // disconnects before the listener stops.
            mHandler.Disconnect();
            if (mGateway != null)
            {
                mGateway.Close();
            }
            mListener.Stop();
        }

        /// <summary>
        /// Connects the handler, answering its registration with the status line given.
        /// </summary>
        private string Register(string statusLine = "HTTP/1.1 200 OK")
        {
            // Accepting and answering run on a task so they can proceed while Connect is called on
            // this thread.
            Task<string> registration = Task.Run(delegate
            {
                mGateway = mListener.AcceptSocket();
                mGateway.ReceiveTimeout = 10000;
                string received = ReadMessage();
                // The reply has no body, so Content-Length 0 ends it; its status line decides
                // whether the registration succeeds.
                mGateway.Send(Encoding.ASCII.GetBytes(statusLine + "\r\nContent-Length: 0\r\n\r\n"));
                return received;
            });
            mHandler.Connect();
            // Result waits for the task and returns the registration request as received, headers
            // included.
            return registration.Result;
        }

        private static string Request(string address, string resource, string body)
        {
            // The Request-ID is address plus resource, such as dev1/login, so each answer shows
            // which request it belongs to. Content-Length counts UTF-8 bytes.
            return string.Format("POST {0} HTTP/1.1\r\nDevice-Address: {1}\r\nRequest-ID: {2}\r\nContent-Length: {3}\r\n\r\n{4}",
                resource, address, address + resource, Encoding.UTF8.GetByteCount(body), body);
        }

        private void Write(string text)
        {
            mGateway.Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Reads one whole HTTP message; its bodies here are ASCII.
        /// </summary>
        private string ReadMessage()
        {
            byte[] buffer = new byte[65536];
            string text = "";
            int end;
            // Reads until the blank line has come and the text after it is as long as
            // Content-Length. With the blank line at 100 in 150 characters, 46 follow, so a
            // Content-Length of 60 reads on. Characters stand for bytes only because the bodies
            // are ASCII.
            while ((end = text.IndexOf("\r\n\r\n")) < 0 ||
                text.Length - end - 4 < int.Parse(Regex.Match(text, @"Content-Length: (\d+)").Groups[1].Value))
            {
                int read = mGateway.Receive(buffer);
                // A receive of 0 bytes means the handler closed the connection. The 10-second
                // ReceiveTimeout set in Register turns silence into a failure.
                Assert.True(read > 0, "The gateway closed the connection");
                text += Encoding.UTF8.GetString(buffer, 0, read);
            }
            return text;
        }

        private string Ask(string address, string resource, string body)
        {
            Write(Request(address, resource, body));
            return ReadMessage();
        }

        private string Login(string address, string userName, string password)
        {
            return Ask(address, "/login", "<data><username>" + userName + "</username><password>" + password + "</password></data>");
        }

        /// <summary>
        /// A KeyWords data file as ILessonTransfer reads it: each lesson's record is 25 bytes from offset
        /// 238 and the passed list is at 364. Each lesson: index, practice flags (a bit each), WPM goal,
        /// errors goal, WPM, errors.
        /// </summary>
        private static string DataFile(params int[][] lessons)
        {
            // A worked case: lesson 3's record starts at 238 + 75 = 313. Its practice flags fill
            // bytes 315 to 320, and its goals and scores fill bytes 334 to 337.
            byte[] file = new byte[763];
            file[0] = 1; // the firmware version
            // The passed list is a count at 364, then one lesson index per byte from 365.
            file[364] = (byte)lessons.Length;
            for (int i = 0; i < lessons.Length; i++)
            {
                int[] lesson = lessons[i];
                file[365 + i] = (byte)lesson[0];
                int record = 238 + 25 * lesson[0];
                for (int practice = 0; practice < 6; practice++)
                {
                    // Each bit of lesson[1] becomes a byte of 0 or 1, so 0x05 marks practices one
                    // and three.
                    file[record + 2 + practice] = (byte)((lesson[1] >> practice) & 1);
                }
                file[record + 21] = (byte)lesson[2];
                file[record + 22] = (byte)lesson[3];
                file[record + 23] = (byte)lesson[4];
                file[record + 24] = (byte)lesson[5];
            }
            // Every value stays under 128, so ASCII encoding leaves each byte as it is.
            return Encoding.ASCII.GetString(file);
        }

        private const string kLessonColumns = "select studentID, lessonID, goalWPM, goalErrors, actualWPM, actualErrors, passed, " +
            "practice1Completed, practice2Completed, practice3Completed, practice4Completed, practice5Completed, practice6Completed, " +
            "sortOrder from StudentLesson order by lessonID";

        [Fact]
        public void Login_AnswersTheStudentsId_OrThePromptForAWrongPassword()
        {
            // The registration carries the application's ID, name and number.
            Assert.Contains("Application-ID: keywords\r\nApplication-Name: Keywords Wireless\r\nApplication-Number: 67", Register());

            string answer = Login("dev1", "bob", "pw2");
            Assert.StartsWith("HTTP/1.1 200 OK\r\nDevice-Address: dev1\r\nRequest-ID: dev1/login\r\nRequest-URL: /login\r\n", answer);
            // A good login answers 200 with the student's id as token, which is 2 for bob.
            Assert.EndsWith("<data><status code=\"200\">OK</status><token>2</token></data>", answer);

            answer = Login("dev1", "bob", "pw1");
            Assert.Contains("<status code=\"401\">", answer);
            Assert.Contains("<prompt>Wrong username or password</prompt>", answer);

            // A header given twice.
            Write(Request("dev2", "/login", "<data><username>ann</username><password>pw1</password></data>")
                .Replace("Device-Address", "Cookie: a=1\r\nCookie: b=2\r\nDevice-Address"));
            // Repeated Cookie headers must not stop the request from being read; ann's token is 1.
            Assert.EndsWith("<token>1</token></data>", ReadMessage());
        }

        [Fact]
        public void Upload_SavesEachPassedLesson_AndMarksTheStudent()
        {
            Register();
            Login("dev1", "ann", "pw1");

            Assert.EndsWith("<data><status code=\"200\">OK</status></data>", Ask("dev1", "/lessons",
                DataFile(new[] { 0, 0x05, 20, 5, 25, 3 }, new[] { 3, 0x3F, 30, 2, 10, 4 })));

            // Index 0 saves as lessonID 1 and index 3 as lessonID 4. passed is 1 only for the
            // first lesson: 25 WPM against a goal of 20, and 3 errors against 5. Practices follow
            // the flag bits, and sortOrder is the lesson's place in the passed list.
            Assert.Equal("1,1,20,5,25,3,1,1,0,1,0,0,0,0;1,4,30,2,10,4,0,1,1,1,1,1,1,1", TestDatabase.Rows(kLessonColumns));
            // ann's latest lesson becomes 4 and she is marked updated; bob's columns stay empty.
            Assert.Equal("1,4,1;2,,", TestDatabase.Rows("select studentID, latestLessonID, isUpdated from Student order by studentID"));
        }

        [Fact]
        public void Upload_GoesToThatDevicesStudent_AndWithoutLoginGetsThePrompt()
        {
            // A distinctive id for bob later shows whose session an upload was saved under.
            SqlDataBaseInterface.Instance.RunSql("update Student set studentID = 40000 where username = 'bob'");
            Register();
            Login("dev1", "ann", "pw1");
            Login("dev2", "bob", "pw2");
            string file = DataFile(new[] { 2, 0, 20, 5, 25, 3 });

            // dev3 never logged in, so it gets the login prompt and nothing is saved.
            string answer = Ask("dev3", "/lessons", file);
            Assert.Contains("<status code=\"401\">", answer);
            Assert.Contains("<prompt>Log in to send your lessons</prompt>", answer);
            Assert.Equal("", TestDatabase.Rows(kLessonColumns));

            // A file too short to hold the lessons is answered, and nothing is saved.
            Assert.Contains("Request-ID: dev1/lessons", Ask("dev1", "/lessons", file.Substring(0, 100)));
            Assert.Equal("", TestDatabase.Rows(kLessonColumns));

            // dev2 is bob's device, so the lesson is saved under 40000 and not under ann's id from
            // dev1.
            Ask("dev2", "/lessons", file);
            Assert.Equal("40000", TestDatabase.Rows("select studentID from StudentLesson"));
        }

        [Fact]
        public void PassedNeedsBothGoals_AndASecondUploadUpdatesTheSameRows()
        {
            const string kScores = "select studentLessonID, lessonID, actualWPM, passed from StudentLesson order by lessonID";
            Register();
            Login("dev1", "ann", "pw1");

            // The goals met exactly; too slow; too many errors; no words at all against a goal of 0.
            Ask("dev1", "/lessons", DataFile(new[] { 0, 0, 20, 5, 20, 5 }, new[] { 1, 0, 20, 5, 19, 0 },
                new[] { 2, 0, 20, 5, 30, 6 }, new[] { 3, 0, 0, 5, 0, 0 }));
            // Only the lesson that meets both goals exactly passes. A goal of 0 with no words
            // still does not pass.
            Assert.Equal("1,1,20,1;2,2,19,0;3,3,30,0;4,4,0,0", TestDatabase.Rows(kScores));

            Ask("dev1", "/lessons", DataFile(new[] { 0, 0, 20, 5, 20, 5 }, new[] { 1, 0, 20, 5, 25, 0 },
                new[] { 2, 0, 20, 5, 30, 6 }, new[] { 3, 0, 0, 5, 0, 0 }));
            // The studentLessonID values 1 to 4 stay the same, so the second upload updates the
            // rows. Lesson 2 now reaches 25 WPM and passes.
            Assert.Equal("1,1,20,1;2,2,25,1;3,3,30,0;4,4,0,0", TestDatabase.Rows(kScores));
        }

        [Fact]
        public void ARefusedRegistration_ThrowsWithTheServersMessage()
        {
            Exception refused = Assert.Throws<Exception>(() => Register("HTTP/1.1 403 Forbidden"));
            // The message joins a fixed text with the server's status message.
            Assert.Equal("Could not connect: Forbidden", refused.Message);
            Assert.False(mHandler.IsServerConnected());
        }

        [Fact]
        public void ARequestSplitAcrossTwoReads_IsAnswered()
        {
            Register();
            string request = Request("dev1", "/login", "<data><username>ann</username><password>pw1</password></data>");

            // The last 20 bytes follow after a pause, which makes them likely to arrive in a
            // second read; one whole answer is still expected.
            Write(request.Substring(0, request.Length - 20));
            Thread.Sleep(200);
            Write(request.Substring(request.Length - 20));

            Assert.EndsWith("<token>1</token></data>", ReadMessage());
        }

        [Fact]
        public void ARequestThatFails_DoesNotHoldUpTheOnesQueuedBehindIt()
        {
            Register();
            Login("dev1", "ann", "pw1");

            // A data file whose passed list holds more lessons than there are throws.
            Write(Request("dev1", "/lessons", new string('x', 763)) +
                Request("dev2", "/login", "<data><username>bob</username><password>pw2</password></data>"));

            // Both requests went in one write. Every byte of the first body is 'x', so the count
            // at 364 promises far more lessons than the file holds. dev2's answer must still come
            // back.
            Assert.Contains("Request-ID: dev2/login", ReadMessage());
        }

        [Fact]
        public void ADroppedConnection_IsReported()
        {
            ManualResetEvent dropped = new ManualResetEvent(false);
            mHandler.DroppedServerConnection += delegate { dropped.Set(); };
            Register();
            Assert.True(mHandler.IsServerConnected());

            // Closing the server side is what the handler must notice on its own and report within
            // 10 seconds.
            mGateway.Close();

            Assert.True(dropped.WaitOne(10000));
            Assert.False(mHandler.IsServerConnected());
        }
    }
}
