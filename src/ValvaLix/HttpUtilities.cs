using System.Text;

namespace ValvaLix
{
    /// <summary>
    /// Builds the parts of an HTTP answer to a device server request.
    /// </summary>
    public class HttpUtilities
    {
        /// <summary>
        /// The status line and the request's Device-Address, Request-ID and Request-URL.
        /// </summary>
        public static string BuildResponseHeader(HTTPMessage inRequest)
        {
            StringBuilder header = new StringBuilder("HTTP/1.1 200 OK");
            header.Append("\r\nDevice-Address: ").Append(inRequest.GetHeaderValue("Device-Address", ""));
            header.Append("\r\nRequest-ID: ").Append(inRequest.GetHeaderValue("Request-ID", ""));
            header.Append("\r\nRequest-URL: ").Append(inRequest.mRequestResource);
            return header.ToString();
        }

        /// <summary>
        /// The body's length in UTF-8 bytes, the blank line and the body.
        /// </summary>
        public static string BuildContentFooter(string inBody)
        {
            return string.Format("\r\nContent-Length: {0:d}\r\n\r\n", Encoding.UTF8.GetByteCount(inBody)) + inBody;
        }
    }
}
