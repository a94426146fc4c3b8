/*
 * Checks the remote-control JSON and HTTP helpers against a freshly created DeviceController with
 * no devices.
 */
using Renrilin;
using Renrilin.HTTPRemoteControl;
using Xunit;

namespace TuneRelay.Tests
{
    public class RemoteJsonTests
    {
        [Fact]
        public void TheRemoteReadsMasterStateAndParsesFlatCommands()
        {
            DeviceController.CreateInstance();
            Assert.Equal("{\"IsEnabled\":true,\"Status\":\"Disconnected\",\"Volume\":100}", JSONUtils.GetMasterInfo());
            Assert.Equal("[]", JSONUtils.GetDevices());

            var command = JSONUtils.GetCommandDictionary("{\"VOLUME\":\"20\",\"STATUS\":\"CONNECT\"}");
            Assert.Equal("20", command["VOLUME"]);
            Assert.Equal("CONNECT", command["STATUS"]);
            // Only flat string-to-string objects are accepted; a nested object and non-JSON text
            // both give null.
            Assert.Null(JSONUtils.GetCommandDictionary("{\"VOLUME\":{\"LEVEL\":\"20\"}}"));
            Assert.Null(JSONUtils.GetCommandDictionary("VOLUME=20"));
        }

        [Fact]
        public void TheRemoteParsesARequestAndRefusesAnEmptyOne()
        {
            // Method and resource come back upper-cased, and the body is cut to Content-Length: 4
            // of the 6 bytes.
            var request = HTTPRequest.CreateHTTPRequestObject("put /master HTTP/1.0\r\nContent-Length: 4\r\n\r\nabcdef");
            Assert.Equal("PUT", request.Method);
            Assert.Equal("/MASTER", request.Resource);
            Assert.Equal("abcd", request.Body);
            Assert.Null(HTTPRequest.CreateHTTPRequestObject(""));
        }
    }
}
