/*
 * Checks the read_idcard command against a fake reader service. ReadWith serves a chosen JSON body
 * on the reader's local address while the command goes out through Dispatch. The tests then read
 * the report's type, card data and error number.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    // The ID card read through the reader's local service on 127.0.0.1:19196.
    public class IdCardTests
    {
        private const string Read = "{\"cmd\":\"read_idcard\",\"args\":{\"webId\":\"w1\"}}";

        private static JObject ReadWith(string answer)
        {
            using (new LocalHttp("http://127.0.0.1:19196/", path => Encoding.UTF8.GetBytes(answer)))
            {
                return Dispatch.Command(Read);
            }
        }

        [Fact]
        public void CardDataComesBackInTheReport()
        {
            JObject report = ReadWith("{\"code\":0,\"data\":{\"name\":\"Li Lei\",\"number\":\"110101199001011234\"}}");
            Assert.Equal("report_read_idcard", (string)report["type"]);
            Assert.Equal("Li Lei", (string)report["cardData"]["name"]);
            Assert.False((bool)report["error"]);
        }

        [Fact]
        public void ServiceCodeOrNoServiceIsTheErrorNumber()
        {
            JObject report = ReadWith("{\"code\":2}");
            Assert.Equal(2, (int)report["errorNo"]);
            Assert.Equal(JTokenType.Null, report["cardData"].Type);

            // The server in ReadWith is disposed once its report is back, so nothing listens here
            // any more, and the report gives error number 1.
            Assert.Equal(1, (int)Dispatch.Command(Read)["errorNo"]);
        }
    }
}
