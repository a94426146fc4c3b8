/*
 * Parses a raw HTTP request string into an HTTPRequest. The request line is split into method,
 * resource and protocol, the header lines become an upper-cased name/value collection, and the
 * rest becomes the body. Parsing returns null on a malformed request line, on a header line
 * without a colon, or when reading the body fails.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;

namespace Renrilin.HTTPRemoteControl
{
    class HTTPRequest
    {
        public string Body { get; set; }
        public string Method { get; set; }
        public string Resource { get ; set; }
        public NameValueCollection Headers { get; set; }
        public string ProtocolVersion { get; set; }

        public static HTTPRequest CreateHTTPRequestObject(string rawRequest)
        {
            HTTPRequest result = new HTTPRequest();

            StringReader sr = new StringReader(rawRequest);

            int contentlen = 0;

            //validate and split the first line of the request
            string firstLine = (sr.ReadLine() ?? "").ToUpper();
            // Exactly three space-separated parts are required: "GET /a HTTP/1.1" gives three,
            // while a doubled space or a missing protocol gives a different count and null.
            string[] firstLineArray = firstLine.Split(' ');
            if(firstLineArray.Length != 3)
            {
                return null; // invalid request
            }

            // Method, resource and protocol are upper-cased, so callers must compare them against
            // upper-case text such as "GET".
            result.Method = firstLineArray[0].ToUpper();
            result.Resource = firstLineArray[1].ToUpper();
            result.ProtocolVersion = firstLineArray[2].ToUpper();
            result.Headers = new NameValueCollection();

            string s;
            while ((s = sr.ReadLine()) != null)
            {
                //empty line ends the headers and begins the body
                if(s.Equals("")) // headers finished
                {
                    break;
                }

                int separatorIndex = s.IndexOf(':');
                if (separatorIndex == -1)
                {
                    Trace.WriteLine("HTTPUtils: Invalid Header Line");
                    return null;// invalid Header Line
                }

                string headerKey = s.Substring(0, separatorIndex);

                int i = separatorIndex + 1;
                // Only spaces are skipped, so a tab after the colon stays in the value.
                while (i < s.Length && s[i] == ' ')
                {
                    i++; // strip any spaces
                }

                string headerValue = s.Substring(i, s.Length - i);

                // The indexer replaces any existing value, so a repeated header name keeps only
                // its last value.
                result.Headers[headerKey.ToUpper()] = headerValue.ToUpper(); // & resource type should not be case-sensitive
            }

            // Content-Length is honoured only for methods starting with PUT or POST. An unparsable
            // value leaves contentlen at 0, and the body is then not truncated.
            if((result.Method.StartsWith("PUT") || result.Method.StartsWith("POST")) && result.Headers["CONTENT-LENGTH"] != null) // content-length detection
            {
                Boolean contentLenIsValid = Int32.TryParse(result.Headers["CONTENT-LENGTH"], out contentlen);
                if (!contentLenIsValid)
                {
                    contentlen = 0;
                }
            }

            try
            {
                result.Body = sr.ReadToEnd().Replace("\0", string.Empty);

                // The body is not upper-cased, and NUL characters are removed before it is cut to
                // length. For example, body "abcdef" with Content-Length 4 gives "abcd".
                if(contentlen > 0)
                {
                    if (result.Body.Length > contentlen)
                    {
                        result.Body = result.Body.Substring(0, contentlen);
                    }
                }
            }
            catch(Exception)
            {
                Trace.WriteLine("HTTPUtils: Unable to read the body");
                return null;
            }
            return result;
        }

    }
}
