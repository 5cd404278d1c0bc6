/*
 * Sends three lines to the dispatch connection in order: a virtual card, an unknown command and a
 * line that is not JSON. It then sends a read whose report must still carry the virtual card data.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    // A command line from the dispatch server through SocketHelp and Process, its report back.
    public class SocketTests
    {
        [Fact]
        public void CommandLineGetsItsReportAndBadLinesAreSkipped()
        {
            Dispatch.Send("{\"cmd\":\"virtual_card\",\"args\":{\"issuer\":\"t57m1\",\"cardData\":\"ABC123\"}}");
            Dispatch.Send("{\"cmd\":\"no_such_cmd\",\"args\":{}}");
            Dispatch.Send("not json");
            JObject report = Dispatch.Command("{\"cmd\":\"read_rfcard_t57m1\",\"args\":{\"webId\":\"w1\"}}");
            // Sets the virtual card data back to empty, as UsbIssuerTests' constructor does, so it
            // does not carry into later reads.
            Dispatch.Process("{\"cmd\":\"virtual_card\",\"args\":{\"issuer\":\"t57m1\",\"cardData\":\"\"}}");

            Assert.Equal("report_read_card", (string)report["type"]);
            Assert.Equal("w1", (string)report["webId"]);
            Assert.Equal("ABC123", (string)report["cardData"]);
            Assert.False((bool)report["error"]);
        }
    }
}
