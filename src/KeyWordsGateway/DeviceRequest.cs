using System;
using System.Xml;
using ValvaLix;

namespace KeyWordsGateway
{
    /// <summary>
    /// A device's request as the device server relays it. A login's XML body gives mUserName
    /// (data/username) and mPassword (data/password); a body that can't be read so sets mParseError.
    /// </summary>
    public class DeviceRequest
    {
        public const string kLoginResource = "/login";
        public const string kLessonsResource = "/lessons";

        public string mDeviceAddress;
        public string mRequestID;
        public string mResource;
        public string mBody;
        public string mUserName;
        public string mPassword;
        public string mParseError;

        public DeviceRequest(HTTPMessage inMessage)
        {
            mDeviceAddress = inMessage.GetHeaderValue("Device-Address", "");
            mRequestID = inMessage.GetHeaderValue("Request-ID", "");
            mResource = inMessage.mRequestResource;
            mBody = inMessage.mBody;

            if (mResource == kLoginResource)
            {
                try
                {
                    XmlDocument login = new XmlDocument();
                    login.XmlResolver = null;
                    login.LoadXml(mBody);
                    mUserName = login.SelectSingleNode("/data/username").InnerText;
                    mPassword = login.SelectSingleNode("/data/password").InnerText;
                }
                catch (Exception ex)
                {
                    mParseError = "Login body: " + ex.Message;
                }
            }
        }
    }
}
