using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using uclbrt;

namespace client_qrmaster
{
    // 调度服务器连接：每行一条JSON指令，每行一条上报
    class SocketHelp
    {
        // 单例
        private static SocketHelp _instance = null;
        // 当前连接的写入流，未连接时为null
        private StreamWriter _writer;
        private readonly object _lock = new object();

        public static SocketHelp Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SocketHelp();
                }
                return _instance;
            }
        }

        // 启动后台连接线程
        public void Start()
        {
            // Background thread, so the endless reconnect loop never keeps the process alive after
            // the main form closes.
            new Thread(Run) { IsBackground = true }.Start();
        }

        // 连接、读取指令；断开或失败后5秒重连。配置在程序启动时已建好
        private void Run()
        {
            // Read once per thread; host or port changes take effect only after restart.
            Config conf = Common.LoadConfig();
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient(conf.SocketHost, conf.SocketPort))
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                        // Published under the lock so Report sees either a complete writer or
                        // null.
                        lock (_lock)
                        {
                            // No BOM, so the first line sent has no byte-order mark in front;
                            // AutoFlush sends each report at once.
                            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                        }
                        Common.LogWrite("socket connected", true);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // A bad line is logged and skipped so it does not drop the connection.
                            try
                            {
                                MessageProcess.Instance.Process(JObject.Parse(line));
                            }
                            catch (Exception ex)
                            {
                                Common.LogWrite(ex.ToString(), true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.LogWrite("socket error: " + ex.Message, true);
                }
                // Reached after a normal close or any error, so Report drops data instead of
                // writing to a closed stream.
                lock (_lock)
                {
                    _writer = null;
                }
                Thread.Sleep(5000);
            }
        }

        // 上报
        public void Report(JObject data)
        {
            // Serialises writes so concurrent reports do not interleave within a line.
            lock (_lock)
            {
                if (_writer == null)
                {
                    // Reports are not queued while disconnected; they are only logged.
                    Common.LogWrite("not connected, report dropped: " + JsonConvert.SerializeObject(data), true);
                    return;
                }
                try
                {
                    _writer.WriteLine(JsonConvert.SerializeObject(data));
                }
                catch (Exception ex)
                {
                    Common.LogWrite(ex.ToString(), true);
                }
            }
        }
    }
}
