using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Threading;
using uclbrt;
using Xunit;

// The programs keep singletons and files in their working folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Every test runs in one fresh working folder, as the programs run in bin/, with the
    // client's language resources set as its Main sets them.
    static class Workdir
    {
        static Workdir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qrmaster-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Lang.SetResource(new ResourceManager("client_qrmaster.Lang", typeof(client_qrmaster.MessageProcess).Assembly));
            Lang.SetLang("zh-CN");
        }

        public static void Enter()
        {
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Waits until the condition holds or the seconds pass.
        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    // A local HTTP server: answer(path) gives the body of each GET.
    class LocalHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalHttp(string prefix, Func<string, byte[]> answer)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = _listener.GetContext();
                        byte[] body = answer(context.Request.Url.AbsolutePath);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
