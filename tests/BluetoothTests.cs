using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using client_qrmaster;
using Newtonsoft.Json.Linq;
using uclbrt;
using Xunit;

namespace tests
{
    // The card sender on a serial port: stubs/btreader.py on a pty linked as a port Mono lists
    // (the test host runs with bin/libptyshim.so preloaded, see README).
    public class BluetoothTests
    {
        private const string Port = "/dev/ttyUSB9";
        private const string Mac = "A1B2C3D4E5F6";

        // Starts the sender in a mode (wired or bridge), holding the card 0102030405060708.
        private sealed class Sender : IDisposable
        {
            private readonly Process _process;

            public Sender(string mode, string mac = Mac)
            {
                string script = Path.Combine(Path.GetDirectoryName(typeof(Sender).Assembly.Location), "..", "stubs", "btreader.py");
                // Removes a link left from before, so the wait below passes only once this sender
                // has made its own.
                File.Delete(Port);
                _process = Process.Start(new ProcessStartInfo("python3", string.Join(" ", script, Port, mac, mode, "0102030405060708")) { UseShellExecute = false });
                Assert.True(Workdir.WaitFor(() => File.Exists(Port)));
            }

            public void Dispose()
            {
                // Killing and waiting before the delete frees the port for the next test's sender.
                _process.Kill();
                _process.WaitForExit();
                File.Delete(Port);
            }
        }

        private static JObject Command(string cmd, string args)
        {
            // Args are spliced into the JSON as given, so they must be valid JSON members without
            // the braces.
            return Dispatch.Command(cmd, "{\"mac\":\"" + Mac + "\"," + args + "}");
        }

        private static JObject Issue(string card)
        {
            // Issue("11 22") reports cardData 1122: the spaces and the leading 02 are not in it.
            return Command("issue_bluetooth_card", "\"readCommand\":\"01\",\"cardData\":\"02 " + card + "\",\"serialNum\":\"s1\",\"communityId\":\"c1\"");
        }

        [Fact]
        public void IssueWritesTheCardOverTheWiredPort()
        {
            using (new Sender("wired"))
            {
                JObject report = Issue("11 22 33 44 55 66 77 88");
                Assert.Equal("report_issue_bluetooth", (string)report["type"]);
                Assert.Equal("0102030405060708", (string)report["oldCardData"]);
                Assert.Equal("1122334455667788", (string)report["verifyData"]);
                Assert.Equal("1122334455667788", (string)report["cardData"]);
                Assert.False((bool)report["error"]);
                // The port that answered is saved as LastSerialName.
                Assert.Equal(Port, Common.LoadConfig().LastSerialName);
            }
        }

        [Fact]
        public void ReadReturnsCardAndVerifyData()
        {
            using (new Sender("wired"))
            {
                JObject report = Command("read_btcard", "\"webId\":\"w1\",\"deviceCommand\":\"01\",\"verifyReadCmd\":\"05\"");
                Assert.Equal("report_read_card", (string)report["type"]);
                Assert.Equal("0102030405060708", (string)report["cardData"]);
                Assert.Equal("0102030405060708", (string)report["verifyData"]);
                Assert.False((bool)report["error"]);
            }
        }

        [Fact]
        public void RecordsHoldOneEntryAWrite()
        {
            using (new Sender("wired"))
            {
                Issue("AA");
                Issue("BB CC");
                JObject report = Command("read_rfrecord", "\"webId\":\"w1\",\"communityId\":\"c1\",\"readCardCommand\":\"01\",\"readRecordCommand\":\"03\"");
                Assert.Equal("report_read_rfrecord", (string)report["type"]);
                Assert.Equal("BBCC", (string)report["cardData"]);
                // Each record is padded with zeros to 20 hex digits: AA gives AA plus 18 zeros,
                // BBCC plus 16.
                Assert.Equal("AA000000000000000000" + "BBCC0000000000000000", (string)report["recordData"]);
            }
        }

        [Fact]
        public void ClearWithApiFlagReportsNumberZero()
        {
            using (new Sender("wired"))
            {
                JObject report = Command("clear_btcard", "\"deviceCommand\":\"04\",\"apiFlag\":\"a1\"");
                Assert.Equal("report_clear_card", (string)report["type"]);
                Assert.False((bool)report["error"]);
                Assert.Equal(0, (int)report["errorNo"]);
                // With apiFlag set, no OnInfo message is raised.
                Assert.Empty(Dispatch.Infos);
            }
        }

        [Theory]
        [InlineData("bind_sender", "report_bind_sender", "sender_bind_success")]
        [InlineData("bind_encipher", "report_bind_encipher", "encipher_bind_success")]
        [InlineData("encipher_encrypt", "report_encipher_encrypt", "encipher_encrypt_success")]
        public void BindAndEncipherSendTheirCommand(string cmd, string type, string info)
        {
            using (new Sender("wired"))
            {
                JObject report = Command(cmd, "\"cardString\":\"07 01\"");
                Assert.Equal(type, (string)report["type"]);
                Assert.Equal(Mac, (string)report["mac"]);
                // The message may come apart from the report, so the test polls for it.
                Assert.True(Workdir.WaitFor(() => Dispatch.Infos.Contains(info)));
            }
        }

        [Fact]
        public void BridgeIssueGoesThroughDiscoveryAndConnect()
        {
            using (new Sender("bridge"))
            {
                JObject report = Issue("11 22");
                Assert.Equal("1122", (string)report["cardData"]);
                Assert.False((bool)report["error"]);
            }
        }

        [Fact]
        public void BridgeLinkedToAnotherReaderIsNotReused()
        {
            Workdir.Enter();
            using (new Sender("bridge"))
            {
                // A bridge linked to Mac stays bound to it; another MAC does not get it.
                Assert.True(BluetoothComHelp.Instance.Connect(Mac));
                Assert.False(BluetoothComHelp.Instance.Connect("0000000000AA"));
            }
        }

        // A status frame is no card data: the read fails with 22 (package start error).
        [Fact]
        public void ReadAnsweredByAStatusFrameFails()
        {
            using (new Sender("wired"))
            {
                JObject report = Command("read_btcard", "\"webId\":\"w1\",\"deviceCommand\":\"05\",\"verifyReadCmd\":\"05\",\"apiFlag\":\"a1\"");
                Assert.True((bool)report["error"]);
                Assert.Equal(22022, (int)report["errorNo"]);
            }
        }

        [Fact]
        public void MacThatNoPortAnswersIsNotConnected()
        {
            using (new Sender("wired", "FFFFFFFFFFFF"))
            {
                Assert.Equal(20000, (int)Command("read_btcard", "\"webId\":\"w1\",\"apiFlag\":\"a1\"")["errorNo"]);
                // Process gives false and no report follows within a second.
                Assert.False(Dispatch.Process("{\"cmd\":\"issue_bluetooth_card\",\"args\":{\"mac\":\"" + Mac + "\"}}"));
                Assert.Null(Dispatch.Report(1000));
            }
        }
    }
}
