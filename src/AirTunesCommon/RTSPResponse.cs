/*
 * Builds RTSP reply text. An instance starts as 200 OK with a header collection preloaded with
 * CSeq and fixed server headers, and ConvertToString renders it. Two static helpers give fixed 500
 * and 453 error replies for a given CSeq.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace AirTunesCommon
{
    class RTSPResponse
    {
        public int ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public NameValueCollection Headers { get; set; }
        public string ProtocolVersion { get; set; }
        public int CSeq { get; set; }


        public RTSPResponse(int a_cseq)
        {
            CSeq = a_cseq;
            Headers = new NameValueCollection();
            // CSeq is copied into the headers once here, so setting the CSeq property later leaves
            // the header unchanged.
            Headers.Add("CSeq", CSeq.ToString()); //RTP client expects this. Its already in request headers.
            Headers.Add("Server", "AirTunes/130.14");
            Headers.Add("Audio-Jack-Status", "connected; type=analog");
            ProtocolVersion = "1.0";
            ResponseCode = 200;
            ResponseDescription = "OK";
        }

        public string ConvertToString()
        {
            StringBuilder response = new StringBuilder();
            // Renders a status line such as "RTSP/1.0 200 OK" ending in CRLF.
            response.Append("RTSP/" + this.ProtocolVersion + " " + ResponseCode + " " + ResponseDescription + "\r\n");
            // Enumerating a NameValueCollection yields its keys; a key added more than once
            // renders once, its values joined by commas.
            foreach(var key in Headers)
            {
                response.Append(key + ": " + Headers[(string)key] + "\r\n");
            }
            // The blank line closes the header block.
            response.Append("\r\n"); //end of rtsp response            

            return response.ToString();
        }

        public static string InternalServerError(int a_Cseq)
        {
            StringWriter errorResponse = new StringWriter();
            // WriteLine ends lines with Environment.NewLine, which is CRLF on Windows.
            errorResponse.WriteLine("RTSP/1.0 500 Internal Server Error");
            errorResponse.WriteLine("CSeq: " + a_Cseq);
            errorResponse.WriteLine("");
            return errorResponse.ToString();
        }

        public static string IsBusyError(int a_Cseq)
        {
            StringWriter errorResponse = new StringWriter();
            errorResponse.WriteLine("RTSP/1.0 453 Not Enough Bandwidth");
            errorResponse.WriteLine("CSeq: " + a_Cseq);
            errorResponse.WriteLine("");
            return errorResponse.ToString();
        }

    }
}
