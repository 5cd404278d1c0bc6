/*
 * Writes the proRFL.txt state file directly, then sends v9card_encrypt, v9card_decrypt and
 * get_rf_sender_info and checks each report's error number and how the file changed. The first
 * line names the card kind and a value, the second holds the card's fields. The tests expect
 * encryption to put the first line's value into the second line's first field, and decryption to
 * put 00 back.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    // The V9 issuer through proRFL.dll; its stand-in keeps its state in proRFL.txt (stubs/).
    public class V9IssuerTests
    {
        [Fact]
        public void EncryptAndDecryptAnM1Card()
        {
            File.WriteAllText("proRFL.txt", "M1 1A\n00 05 C123\n");

            JObject report = Dispatch.Command("v9card_encrypt", "{\"brandId\":26}");
            Assert.Equal("report_v9card_encrypt", (string)report["type"]);
            Assert.Equal(0, (int)report["errorNo"]);
            Assert.Contains("1A 05 C123", File.ReadAllText("proRFL.txt"));
            // Encrypting a card that is already encrypted gives error 6.
            Assert.Equal(6, (int)Dispatch.Command("v9card_encrypt", "{\"brandId\":26}")["errorNo"]);

            report = Dispatch.Command("v9card_decrypt", "{\"brandId\":27}");
            Assert.Equal("report_v9card_decrypt", (string)report["type"]);
            // Decrypting with brand 27 instead of the 26 used to encrypt gives error 7, and the
            // following decrypt with 26 still succeeds.
            Assert.Equal(7, (int)report["errorNo"]);
            report = Dispatch.Command("v9card_decrypt", "{\"brandId\":26}");
            Assert.Equal(0, (int)report["errorNo"]);
            Assert.False((bool)report["error"]);
            Assert.Contains("00 05 C123", File.ReadAllText("proRFL.txt"));
        }

        [Fact]
        public void T57IssuerEncryptsThroughItsOwnCall()
        {
            File.WriteAllText("proRFL.txt", "T57 1A\n00 05 C123\n");
            Assert.Equal(0, (int)Dispatch.Command("v9card_encrypt", "{\"brandId\":26}")["errorNo"]);
            Assert.Contains("1A 05 C123", File.ReadAllText("proRFL.txt"));
        }

        /// <summary>
        /// Error codes by case: brandId 0 or 256 gives 1, no state file gives 2, and a state
        /// without the card line gives 5.
        /// </summary>
        [Theory]
        [InlineData("M1 1A\n00 05 C123\n", 0, 1)]
        [InlineData("M1 1A\n00 05 C123\n", 256, 1)]
        [InlineData(null, 26, 2)]
        [InlineData("M1 1A\n", 26, 5)]
        public void FailuresAreReportedByCode(string state, int brand, int code)
        {
            File.Delete("proRFL.txt");
            if (state != null)
            {
                File.WriteAllText("proRFL.txt", state);
            }
            JObject report = Dispatch.Command("v9card_decrypt", "{\"brandId\":" + brand + "}");
            Assert.Equal("report_v9card_decrypt", (string)report["type"]);
            Assert.True((bool)report["error"]);
            Assert.Equal(code, (int)report["errorNo"]);
        }

        [Fact]
        public void NoBrandIsRefusedWithoutAReport()
        {
            File.WriteAllText("proRFL.txt", "M1 1A\n00 05 C123\n");
            // Without a brandId, Process returns false and nothing reaches the dispatch connection
            // within a second.
            Assert.False(Dispatch.Process("{\"cmd\":\"v9card_encrypt\",\"args\":{}}"));
            Assert.Null(Dispatch.Report(1000));
        }

        [Fact]
        public void SenderInfoReadsBrandAgencyAndHotelSign()
        {
            File.WriteAllText("proRFL.txt", "M1 1A\n00 05 C123\n");
            JObject report = Dispatch.Command("get_rf_sender_info", "{\"webId\":\"w1\",\"communityId\":\"c1\"}");
            Assert.Equal("report_rf_sender_info", (string)report["type"]);
            Assert.Equal(26, (int)report["brandNo"]);
            Assert.Equal(5, (int)report["agencyNo"]);
            Assert.Equal(291, (int)report["hotelSign"]);
            Assert.False((bool)report["error"]);

            // With only the first line, the report is an error with -1 for brandNo and hotelSign.
            File.WriteAllText("proRFL.txt", "M1 1A\n");
            report = Dispatch.Command("get_rf_sender_info", "{\"webId\":\"w1\",\"communityId\":\"c1\"}");
            Assert.True((bool)report["error"]);
            Assert.Equal(-1, (int)report["brandNo"]);
            Assert.Equal(-1, (int)report["hotelSign"]);
        }
    }
}
