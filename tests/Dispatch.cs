using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using client_qrmaster;
using Newtonsoft.Json.Linq;
using uclbrt;

namespace tests
{
    // The dispatch server's end: a TcpListener on the configured port that the client's
    // SocketHelp connects to, as the program starts it.
    static class Dispatch
    {
        private static readonly StreamWriter _writer;
        private static readonly BlockingCollection<string> _reports = new BlockingCollection<string>();

        // The keys of the OnInfo messages raised since the last command.
        public static ConcurrentQueue<string> Infos { get; private set; } = new ConcurrentQueue<string>();

        static Dispatch()
        {
            Workdir.Enter();
            Config conf = new Config();
            conf.Init();
            conf.SocketPort = Workdir.FreePort();
            Common.SaveConfig(conf);

            TcpListener listener = new TcpListener(IPAddress.Loopback, conf.SocketPort);
            listener.Start();
            MessageProcess.Instance.OnInfo += (key, msg) => Infos.Enqueue(key);
            SocketHelp.Instance.Start();
            TcpClient client = listener.AcceptTcpClient();
            listener.Stop();
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    _reports.Add(line);
                }
            }) { IsBackground = true }.Start();
        }

        public static void Send(string line)
        {
            _writer.WriteLine(line);
        }

        // The next report line, null when none comes within the time.
        public static JObject Report(int milliseconds = 60000)
        {
            string line;
            return _reports.TryTake(out line, milliseconds) ? JObject.Parse(line) : null;
        }

        private static void Reset()
        {
            string old;
            while (_reports.TryTake(out old))
            {
            }
            Infos = new ConcurrentQueue<string>();
        }

        // Sends a command line, after dropping reports and messages left over, and waits for its report.
        public static JObject Command(string line)
        {
            Reset();
            Send(line);
            return Report();
        }

        public static JObject Command(string cmd, string args)
        {
            return Command("{\"cmd\":\"" + cmd + "\",\"args\":" + args + "}");
        }

        // Runs a command through Process as SocketHelp does, returning Process's result.
        public static bool Process(string line)
        {
            Reset();
            return MessageProcess.Instance.Process(JObject.Parse(line));
        }
    }
}
