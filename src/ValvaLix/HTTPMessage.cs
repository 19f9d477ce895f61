/*
 * Parses one HTTP message from the front of a text buffer into a start line, case-insensitive
 * headers and a body sized by Content-Length. Any text beyond that message is returned, so the
 * caller can feed it back for the next message. Only POST requests and HTTP responses are
 * accepted; other start lines throw. When the body has not fully arrived, the object is reset and
 * the whole input is handed back as leftover.
 */
using System;
using System.Text;

namespace ValvaLix
{
	public class HTTPMessage
	{
		public enum eMessageType { unknown, request, response };
		private const string kCRLF = "\r\n";

		public System.Collections.Generic.Dictionary<string, string> mHeaders;

		public string mBody;
		/// <summary>
		/// Becomes true once at least one well-formed header line has been parsed; Init resets it.
		/// </summary>
		public bool mValidMessage;
		public DateTime mTimeOfEntry;

		public eMessageType mMsgType;

		public string mRequestResource;
		public string mResponseStatusCode;
		public string mResponseStatusMessage;

		int mContentByteLen;
		int mContentCharLen;
		public int mInsertSequence;
        public string mRawMessage;

		public bool ValidMessage
		{
			get { return mValidMessage; }
		}

		public HTTPMessage() {
			Init();
		}

		public string GetHeaderValue(string inKey, string inDefault) {
			string result;
			if (mHeaders.TryGetValue(inKey, out result)) {
				return result;
			}
			return inDefault;
		}


		private void Init() {
			mValidMessage = false;
			mRequestResource = "";
			mResponseStatusCode = "";
			mResponseStatusMessage = "";
			mMsgType = eMessageType.unknown;
			mHeaders = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); 
		}



		//returns left-overs
		public string ConsumeMessage(string inMessage) {
          Encoding enc = Encoding.UTF8;
					 
			mTimeOfEntry = System.DateTime.Now;
			Init();
			string leftOver = "";
            mRawMessage = inMessage; 

        // The blank line separating headers from body must be present, otherwise ArgumentException
        // is thrown and nothing is consumed.
        int idx = inMessage.IndexOf(HTTPMessage.kCRLF + HTTPMessage.kCRLF);
        if (idx == -1)
        {
            throw new ArgumentException("Message is not HTTP complete.");
        }
         else
        {
          
            String sHeader = mRawMessage.Substring(0,idx);
            // Splitting on '\r' leaves a leading '\n' on each later line; Trim on the key and
            // value removes it.
            String[] areas = sHeader.Split('\r');
            if (areas.Length < 1)
            {
                throw new ArgumentException("Message does not have a complete HTTP header");
            }
            // "POST /x HTTP/1.1" gives a request with resource /x; "HTTP/1.1 404 Not Found" gives
            // code 404 and message "Not Found".
            String[] lines = areas[0].Split(' ');
            if (lines[0] == "POST")
            {
                mMsgType = eMessageType.request;
                mRequestResource = lines[1];
            }
            else if (lines[0].StartsWith("HTTP"))
            {
                mMsgType = eMessageType.response;

                mResponseStatusCode = lines[1];
                mResponseStatusMessage = String.Join(" ", lines, 2, lines.Length - 2).Trim();
            }

            if (mMsgType == HTTPMessage.eMessageType.unknown)
            {
                throw new Exception("HTTP Message has unknown header.");
            }

            int contentLength = 0;

            //process a complete header

            for (int i = 1; i < areas.Length; i++)
            {
                String line = areas[i];
                int colonPos = line.IndexOf(':');
                // Lines with no colon, a leading colon, or nothing after the colon are skipped; a
                // repeated header keeps its last value.
                if (colonPos > 0 && colonPos < line.Length - 1)
                {
                    String key = line.Substring(0, colonPos).Trim();
                    String value = line.Substring(colonPos + 1).Trim();
                    
                    mHeaders[key] = value;
                    if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-numeric Content-Length makes int.Parse throw.
                        contentLength = int.Parse(value);
                        //consume content body
                        mContentByteLen = contentLength;
                    }

                    mValidMessage = true;
                }
            }

            if (contentLength > 0)
            {
                
                String bodyText = inMessage.Substring(idx + 4);
                int byteCount = enc.GetByteCount(bodyText);
                
                // When the rest of the input is exactly Content-Length bytes, all of it becomes
                // the body and nothing is left over.
                if (byteCount == mContentByteLen)
                {
                    mBody = bodyText;
                    mContentCharLen = mBody.Length;
                }
                else if (byteCount > mContentByteLen)
                {
                    // Extra bytes follow the body: with Content-Length 5 and remaining text
                    // "helloPOST /x", the body is "hello" and "POST /x" is returned as leftover.
                    int iTotalLen = enc.GetByteCount(inMessage);
                    byte[] buffer = enc.GetBytes(inMessage);
                    int pos = idx + 4;
                    if ((pos + mContentByteLen) < iTotalLen)
                    {
                        mBody = enc.GetString(buffer, pos, mContentByteLen);
                    }
                    pos = pos + mContentByteLen;
                    if (pos < iTotalLen)
                    {
                        leftOver = enc.GetString(buffer, pos, (iTotalLen - pos));
                    }
                }
                else
                {
                    //not fully formed, put it back.
                    Init();
                    // Too few body bytes: Init clears the parse and the whole input is returned,
                    // so the caller can append more data and retry.
                    leftOver = inMessage;
                }
            }
            else //no content, but still get extra message
            {
                //start after this message
                int pos = sHeader.Length + 4;
                // With no body, anything after the blank line is returned as the start of the next
                // message.
                int iTotalLen = enc.GetByteCount(inMessage);
                if (iTotalLen > pos)
                {

                    byte[] buffer = enc.GetBytes(inMessage);
                    leftOver = enc.GetString(buffer, pos, (iTotalLen - pos));
                }

            }
        }
        return leftOver;
		}

		/// <summary>
		/// Set only when the body matched Content-Length exactly.
		/// </summary>
		public int GetContentCharLength() {
			return mContentCharLen;
		}

		public int GetContentByteLength() {
			return mContentByteLen;
		}
	}
} 
