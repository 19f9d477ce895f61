namespace KeyWordsGateway
{
    /// <summary>
    /// One device's session: the student who logged in from it, and the answers to its requests.
    /// </summary>
    class DeviceSession
    {
        private const string kServiceName = "Keywords Wireless";

        private string mDeviceAddress;
        private string mStudentUserName;
        private bool mBusy;

        public DeviceSession(string inDeviceAddress)
        {
            mDeviceAddress = inDeviceAddress;
        }

        public bool Busy()
        {
            return mBusy;
        }

        /// <summary>
        /// A login checks the student's username and password; a lesson upload saves the logged-in
        /// student's KeyWords data file. Anything else, or an upload before a login, gets the login
        /// prompt.
        /// </summary>
        public string HandleRequest(DeviceRequest inRequest)
        {
            mBusy = true;
            try
            {
                DeviceResponse response = new DeviceResponse();
                response.ConsumerRequest(inRequest);

                if (inRequest.mResource == DeviceRequest.kLoginResource)
                {
                    KeyWordsStudent student = new KeyWordsStudent(inRequest.mUserName, inRequest.mPassword);
                    if (student.GetStudentByUserNameAndPW() == 1)
                    {
                        mStudentUserName = inRequest.mUserName;
                        return response.BuildAuthOKResponse(student.idString);
                    }
                    return response.BuildAuthenticationPrompt(kServiceName, "Wrong username or password");
                }

                if (inRequest.mResource == DeviceRequest.kLessonsResource && mStudentUserName != null)
                {
                    ILessonTransfer transfer = new ILessonTransfer();
                    if (transfer.LessonSend(mStudentUserName, ILessonTransfer.StrToByteArray(inRequest.mBody)))
                    {
                        return response.BuildOKResponse();
                    }
                    return response.BuildMessageWithExitResponse(kServiceName, "Student not found");
                }

                return response.BuildAuthenticationPrompt(kServiceName, "Log in to send your lessons");
            }
            finally
            {
                mBusy = false;
            }
        }
    }
}
