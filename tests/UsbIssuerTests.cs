/*
 * Runs issue, read and clear commands for both USB issuers through Dispatch, with each reader's
 * card held in a card file in the working folder. A missing file means no reader and an empty file
 * means no card. Reports and the OnInfo keys in Dispatch.Infos are checked after each command. A
 * virtual card set by virtual_card replaces the t57m1 card until one issue uses it.
 */
using System.IO;
using client_qrmaster;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    // The USB issuers 57M1 and QRM1; the card on each reader is its card file (stubs/).
    public class UsbIssuerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the t57m1 virtual
        /// card emptied.
        /// </summary>
        public UsbIssuerTests()
        {
            Dispatch.Process("{\"cmd\":\"virtual_card\",\"args\":{\"issuer\":\"t57m1\",\"cardData\":\"\"}}");
        }

        private static string CardFile(string issuer)
        {
            return issuer == "t57m1" ? "IEV957M1.card" : "IEQRM1.card";
        }

        [Theory]
        [InlineData("t57m1")]
        [InlineData("qrm1")]
        public void IssueReadAndClearACard(string issuer)
        {
            File.WriteAllText(CardFile(issuer), "|OLD|");

            JObject issued = Dispatch.Command("issue_rfcard_" + issuer, "{\"serialNum\":\"s1\",\"communityId\":\"c1\",\"cardData\":\"|NEW|\"}");
            Assert.Equal("report_issue_rf", (string)issued["type"]);
            Assert.Equal("|OLD|", (string)issued["oldCardData"]);
            Assert.Equal("|NEW|", (string)issued["cardData"]);
            Assert.False((bool)issued["error"]);
            Assert.Equal("|NEW|", File.ReadAllText(CardFile(issuer)));
            // Exactly one OnInfo key, since Command replaced Infos just before sending.
            Assert.Equal(new[] { "issue_write_success" }, Dispatch.Infos);

            JObject read = Dispatch.Command("read_rfcard_" + issuer, "{\"webId\":\"w1\"}");
            Assert.Equal("report_read_card", (string)read["type"]);
            Assert.Equal("|NEW|", (string)read["cardData"]);
            Assert.False((bool)read["error"]);

            JObject cleared = Dispatch.Command("clear_rfcard_" + issuer, "{}");
            Assert.Equal("report_clear_card", (string)cleared["type"]);
            Assert.False((bool)cleared["error"]);
            // Clearing leaves |T15| in the card file rather than an empty file.
            Assert.Equal("|T15|", File.ReadAllText(CardFile(issuer)));
        }

        // No card file: not plugged in (10000, told through OnInfo); an empty one: no card
        // (10001, and with apiFlag the report alone tells it).
        [Theory]
        [InlineData("issue_rfcard_t57m1")]
        [InlineData("read_rfcard_t57m1")]
        [InlineData("clear_rfcard_t57m1")]
        [InlineData("issue_rfcard_qrm1")]
        [InlineData("read_rfcard_qrm1")]
        [InlineData("clear_rfcard_qrm1")]
        public void MissingIssuerOrCardIsReported(string cmd)
        {
            // The issuer is the text after the last underscore, e.g. issue_rfcard_qrm1 gives qrm1
            // and so IEQRM1.card.
            string card = CardFile(cmd.Substring(cmd.LastIndexOf('_') + 1));
            string args = "{\"webId\":\"w1\",\"cardData\":\"|NEW|\"";
            File.Delete(card);
            JObject report = Dispatch.Command(cmd, args + "}");
            Assert.True((bool)report["error"]);
            Assert.Equal(new[] { "issue_error_not_connect" }, Dispatch.Infos);

                        // An empty card file gives error 10001; with apiFlag set the report echoes
                        // it and no OnInfo key is raised.
                        File.WriteAllText(card, "");
            report = Dispatch.Command(cmd, args + ",\"apiFlag\":\"a1\"}");
            Assert.True((bool)report["error"]);
            Assert.Equal(10001, (int)report["errorNo"]);
            Assert.Equal("a1", (string)report["apiFlag"]);
            Assert.Empty(Dispatch.Infos);
        }

        [Fact]
        public void FailedWriteIsReportedOnce()
        {
            File.WriteAllText("IEV957M1.card", "|OLD|");
            // Calls issue_rfcard_t57m1 directly with a write delegate returning 1. The method then
            // returns false and sends one report with 10002 and one issue_write_error key.
            Assert.False(MessageProcess.Instance.issue_rfcard_t57m1(card => 1, JObject.Parse("{\"cardData\":\"|NEW|\"}")));
            Assert.Equal(10002, (int)Dispatch.Report()["errorNo"]);
            Assert.Equal(new[] { "issue_write_error" }, Dispatch.Infos);
        }

        [Fact]
        public void VirtualCardIsUsedOnceByAGoodIssue()
        {
            Dispatch.Process("{\"cmd\":\"virtual_card\",\"args\":{\"issuer\":\"t57m1\",\"cardData\":\"|V1|\"}}");
            File.Delete("IEV957M1.card");
            // With the reader file gone the issue fails with 10000, yet the read still returns the
            // virtual card.
            Assert.Equal(10000, (int)Dispatch.Command("issue_rfcard_t57m1", "{\"cardData\":\"|NEW|\"}")["errorNo"]);
            Assert.Equal("|V1|", (string)Dispatch.Command("read_rfcard_t57m1", "{\"webId\":\"w1\"}")["cardData"]);

            File.WriteAllText("IEV957M1.card", "|OLD|");
            JObject issued = Dispatch.Command("issue_rfcard_t57m1", "{\"cardData\":\"|NEW|\"}");
            // Once the reader is back, the issue writes the virtual card data instead of the
            // requested |NEW| and reports an empty oldCardData.
            Assert.Equal("", (string)issued["oldCardData"]);
            Assert.Equal("|V1|", (string)issued["cardData"]);
            Assert.Equal("|V1|", File.ReadAllText("IEV957M1.card"));

            File.WriteAllText("IEV957M1.card", "|OTHER|");
            // That issue used up the virtual card, so reads see the card file again.
            Assert.Equal("|OTHER|", (string)Dispatch.Command("read_rfcard_t57m1", "{\"webId\":\"w1\"}")["cardData"]);
        }
    }
}
