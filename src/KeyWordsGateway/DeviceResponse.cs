/*
 * Builds the raw HTTP response text sent back to a device. ConsumerRequest first copies the
 * request's ID, address and resource. Each Build method then starts a fresh header from those
 * values, appends an XML body with its Content-Length, and returns the whole message as a string.
 * The HTTP status line is always 200 OK, and the outcome the device sees (200, 401, 409) is
 * carried in the status element inside the XML body. Some bodies are fixed templates escaped with
 * SecurityElement.Escape, and others are written with an XmlWriter into a separate buffer. mSB is
 * rebuilt by every Build call, so one instance builds one response at a time.
 */
using System;
using System.Text;
using System.Security;
using System.Xml;


namespace KeyWordsGateway
{
	public class DeviceResponse
	{
		public string mRequestID;
		public string mRequestURL;
		public string mDeviceAddress;
		public string mStatusCode;
		public string mStatusMessage;

		/// <summary>
		/// Holds the message being built; BuildStandardHeader replaces it on every Build call, and
		/// it is read back as the result once FinishMessage has run.
		/// </summary>
		private StringBuilder mSB;
		/// <summary>
		/// Created lazily by GetXmlWriter and reused for every later writer from this instance.
		/// </summary>
		XmlWriterSettings mXmlSettings;

		/// <summary>
		/// Must run before any Build method, because BuildStandardHeader copies these three values
		/// into the header lines; until then they are null and the header values come out empty.
		/// </summary>
		public void ConsumerRequest(DeviceRequest inRequest) {
			mRequestID = inRequest.mRequestID;
			mDeviceAddress = inRequest.mDeviceAddress;
			mRequestURL = inRequest.mResource;
		}

		public string BuildAuthenticationPrompt(string inPrompt) {
			return BuildAuthenticationPrompt("NEO Share\rRP Login", inPrompt);
		}

		public string BuildAuthenticationPrompt(string inLogoText, string inPrompt) {
			BuildStandardHeader();
				// Both arguments pass through SecurityElement.Escape so that characters such as <
				// or & cannot break the fixed XML template; the prompt fills {0} and the logo text
				// fills servicetext.
				string xml =
string.Format("<data><status code=\"401\"></status><authenticate admin=\"false\"><application id=\"\" name=\"\"/>\r\n" +
					"<prompt>{0}</prompt>\r\n" +
						"<servicetext>{1}</servicetext>\r\n" +
					"<icon resource=\"1\"/>\r\n" +

					"<usernametext>Username</usernametext>\r\n" +
					"<passwordtext>Password</passwordtext>\r\n" +
					"</authenticate>\r\n" +
					"</data>", SecurityElement.Escape(inPrompt), SecurityElement.Escape(inLogoText));
			FinishMessage(xml);
			return mSB.ToString();

		}

		public string BuildAuthOKResponse(string inToken) {
            BuildStandardHeader();
            // The token is escaped before it is spliced into the element text, so markup
            // characters in it stay literal.
            string xml = "<data><status code=\"200\">OK</status><token>" + SecurityElement.Escape(inToken) + "</token></data>"; 

            FinishMessage(xml);
            return mSB.ToString();

		}

		public string BuildOKResponse() {
            BuildStandardHeader();
            string xml = "<data><status code=\"200\">OK</status></data>";

            FinishMessage(xml);
            return mSB.ToString();

        }

		/// <summary>
		/// The item ids nameafile and pickafile identify the two choices; nameafile is also the
		/// activity id that BuildNameFilePromptWithError uses.
		/// </summary>
		public string BuildNewOrExistingQuestion() {
			BuildStandardHeader();
			string xml =
				
				"<data><status code=\"409\"/><activity id=\"pickaction\">\r\n" +
				"<title>Send Options</title><application id=\"\" name=\"\"/>\r\n" +
				"<actions>\r\n" +
				"<respond>\r\n" +
				"<question type=\"list\">\r\n" +
				"        <items>\r\n" +
				"                <item id=\"nameafile\"><name>Save as new Google Doc</name></item>\r\n" +
				"                <item id=\"pickafile\"><name>Replace an existing Google Doc</name></item>\r\n" +
				"        </items>\r\n" +
				"</question>\r\n" +
				"</respond>\r\n" +
				"</actions>\r\n" +
				"</activity>\r\n" +
				"</data>";
			FinishMessage(xml);
			return mSB.ToString();

		}

		public string BuildNameFilePrompt() {
			return BuildNameFilePromptWithError(null);
		}

		/// <summary>
		/// A null or empty pre-prompt leaves {0} empty. Otherwise the escaped text is placed
		/// directly in front of the fixed instruction with no separator, so "Name taken. " yields
		/// "Name taken. Type a file name and press enter to send.".
		/// </summary>
		public string BuildNameFilePromptWithError(string inPrePrompt) {
			BuildStandardHeader();
			string errorText = "";
			if (!string.IsNullOrEmpty(inPrePrompt)) {
				errorText = SecurityElement.Escape(inPrePrompt);
			}
				string xml = 
string.Format("<data><status code=\"409\"/><activity id=\"nameafile\">\r\n" +
				"<title>Send File</title><application id=\"\" name=\"\"/>\r\n" +
				"<actions>\r\n" +
				"<respond>\r\n" +
				"<prompt>{0}Type a file name and press enter to send.</prompt>\r\n" +
				"<question type=\"single\" max_length=\"40\" >\r\n" +
				"</question>\r\n" +
				"</respond>\r\n" +
				"</actions>\r\n" +
				"</activity>\r\n", errorText) + "</data>";

			FinishMessage(xml);
			return mSB.ToString();

		}

		/// <summary>
		/// The settings turn on indentation and omit the XML declaration, so WriteStartDocument in
		/// the callers emits nothing before the data element.
		/// </summary>
		private XmlWriter GetXmlWriter(StringBuilder inSB) {
			if (mXmlSettings == null) {
				mXmlSettings = new XmlWriterSettings();
				mXmlSettings.Encoding = Encoding.UTF8;
				mXmlSettings.Indent = true;
				mXmlSettings.OmitXmlDeclaration = true;
			}
			return XmlWriter.Create(inSB, mXmlSettings);
		}

		/// <summary>
		/// Title and prompt are written through XmlWriter, which escapes them itself, unlike the
		/// template-based builders.
		/// </summary>
		public string BuildMessageWithExitResponse(string inTitle, string inPrompt) {
			BuildStandardHeader();
			StringBuilder sb;
			XmlWriter xw;
			sb = new StringBuilder();
			xw = GetXmlWriter(sb);
			xw.WriteStartDocument();
			xw.WriteStartElement("data");
				xw.WriteStartElement("status");
					xw.WriteAttributeString("code", "409");
				xw.WriteEndElement();
				xw.WriteStartElement("activity");
					xw.WriteAttributeString("id", "");
					xw.WriteElementString("title", inTitle);
					xw.WriteStartElement("application");
						xw.WriteAttributeString("id", "");
					xw.WriteEndElement();
					xw.WriteStartElement("actions");
						xw.WriteStartElement("message");
							xw.WriteAttributeString("exit", "true");
								xw.WriteElementString("prompt", inPrompt);
								xw.WriteElementString("response", "Press esc to exit");
		
			// WriteEndDocument closes every element still open (message, actions, activity, data),
			// so no explicit end calls are needed for them.
			xw.WriteEndDocument();
			// Flush pushes the writer's buffered output into sb before sb is read.
			xw.Flush();
      FinishMessage(sb.ToString()); 

      return mSB.ToString();
    }

		/// <summary>
		/// The status code is the caller's string and goes as-is into the code attribute; the body
		/// element is written only when inFileBody has text.
		/// </summary>
		public string BuildFileResponse(string inFilename, string inFileID, string inStatusCode, string inFileBody) {
			BuildStandardHeader();
			StringBuilder sb;
			XmlWriter xw;
			sb = new StringBuilder();
			xw = GetXmlWriter(sb);
			xw.WriteStartDocument();
				xw.WriteStartElement("data");
					xw.WriteStartElement("status");
						xw.WriteAttributeString("code", inStatusCode);
					xw.WriteEndElement();
					xw.WriteStartElement("neofile");
						xw.WriteAttributeString("id", inFileID);
						xw.WriteStartElement("name");
							xw.WriteString(inFilename);
						xw.WriteEndElement();
						
						if (!string.IsNullOrEmpty(inFileBody)) {
							xw.WriteElementString("body", inFileBody);
						}
				
			// Closes the still-open neofile and data elements before the flush.
			xw.WriteEndDocument();
			xw.Flush();
            FinishMessage(sb.ToString()); 

            return mSB.ToString();

        }

		/// <summary>
		/// Starts a new buffer each time, discarding any earlier message; the last header line has
		/// no trailing CRLF because FinishMessage supplies it.
		/// </summary>
		private void BuildStandardHeader() {
			mSB = new StringBuilder("HTTP/1.1 200 OK");
			mSB.Append("\r\nDevice-Address: ");
			mSB.Append(mDeviceAddress);
			mSB.Append("\r\nRequest-ID: ");
			mSB.Append(mRequestID);
			mSB.Append("\r\nRequest-URL: ");
			mSB.Append(mRequestURL);
		}

		private void FinishMessage(String inBody) {
			if (mSB == null) {
				return;
			}
			if (!string.IsNullOrEmpty(inBody)) {
				// Content-Length counts UTF-8 bytes, not characters: the body "<data>é</data>" has
				// 14 characters but gives 15.
				mSB.AppendFormat("\r\nContent-Length: {0:d}\r\n\r\n", Encoding.UTF8.GetByteCount(inBody));
				mSB.Append(inBody);
			}
			else {
				// A null or empty body ends the header block with a blank line and no
				// Content-Length header.
				mSB.Append("\r\n\r\n");
			}
		}

		/// <summary>
		/// Sends the payload verbatim, without escaping it or wrapping it in XML.
		/// </summary>
		public string BuildPayloadResponse(string inPayload) {
			BuildStandardHeader();
			FinishMessage(inPayload);
			return mSB.ToString();
		}
	}
}
