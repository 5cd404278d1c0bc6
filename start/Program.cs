/*
 * Launcher that loads or creates the saved config, sets the UI language and registers two native
 * COM DLLs. It then picks the first client executable found in the working directory, checks a
 * remote version document for it, and either runs a downloaded installer or starts the client.
 * Update and Download share the static UpdateForm: Update shows it modally, its Shown event starts
 * the download thread, and that thread closes it through Invoke so ShowDialog returns. Exceptions
 * not caught elsewhere are appended to crash.log.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Text;
using uclbrt;

namespace start
{
    static class Program
    {
        /// <summary>
        /// Holds the loaded or newly initialised settings; in this file only Language is read from
        /// it.
        /// </summary>
        static Config conf = null;
        /// <summary>
        /// DllRegisterServer returns an HRESULT, so a negative value means registration failed and
        /// Main exits.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("IEV957M1.dll", EntryPoint = "DllRegisterServer")]
        public static extern int IEV957M1_RegisterServer();
        [System.Runtime.InteropServices.DllImport("IEQRM1.dll", EntryPoint = "DllRegisterServer")]
        public static extern int IEQRM1_RegisterServer();

        /// <summary>
        /// Assigned by Update before the download thread starts; the thread uses it to close the
        /// dialog.
        /// </summary>
        static UpdateForm uf = null;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //绑定全局异常处理事件（UI线程异常）
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            //绑定全局异常处理事件（非UI线程异常、UI线程异常都可处理）
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);


            Common.LogWrite("start", true);

            // Must run before Lang.SetLang, which reads conf.Language; a null result means no
            // saved config, so defaults are created with Init and written back.
            conf = Common.LoadConfig();
            if (conf==null)
            {
                Common.LogWrite("new config", true);
                conf = new Config();
                conf.Init();
                Common.SaveConfig(conf);
            }
            //设置语言包资源
            Lang.SetResource(new System.Resources.ResourceManager("start.Lang", System.Reflection.Assembly.GetExecutingAssembly()));

            //加载上次保存语言配置
            Lang.SetLang(conf.Language);

            // Both DLLs must register before any client is launched; the language resource is
            // already set, so the failure message is localized.
            if (IEV957M1_RegisterServer() < 0)
            {
                MessageBox.Show(Lang.GetString("register_error_IEV957M1"));
                return;
            }
            if (IEQRM1_RegisterServer() < 0)
            {
                MessageBox.Show(Lang.GetString("register_error_IEQRM1"));
                return;
            }

            // Clients are checked in this order, and only the first existing executable is updated
            // and started; each branch passes its own version URL, process name and the version
            // bundled with this launcher.
            if (System.IO.File.Exists("client_qrmaster.exe"))
            {
                // A false result means an installer was started, so the client itself is not
                // launched.
                if (!Update("https://updates.vendor.example/Home/WindowsClient/version","client_qrmaster","1.0.4.6"))
                {
                    Common.LogWrite("exit start", true);
                    return;
                }
                try
                {
                    System.Diagnostics.Process.Start("client_qrmaster.exe");
                }
                catch (Exception ex)
                {
                    Common.LogWrite("client_qrmaster start failed: " + ex.Message, true);
                }
                return;
            }
            else if (System.IO.File.Exists("client_tordenex.exe"))
            {
                if (!Update("https://www.partner.example/Home/WindowsClient/version", "client_tordenex", "1.0.3.0"))
                {
                    Common.LogWrite("exit start", true);
                    return;
                }
                try
                {
                    System.Diagnostics.Process.Start("client_tordenex.exe");
                }
                catch (Exception ex)
                {
                    Common.LogWrite("client_tordenex start failed: " + ex.Message, true);
                }
                return;
            }
            else if (System.IO.File.Exists("client_agent.exe"))
            {
                if (!Update("https://updates.vendor.example/Home/WindowsClient/agentVersion", "client_agent", "1.0.2.3"))
                {
                    Common.LogWrite("exit start", true);
                    return;
                }
                try
                {
                    System.Diagnostics.Process.Start("client_agent.exe");
                }
                catch (Exception ex)
                {
                    Common.LogWrite("client_agent start failed: " + ex.Message, true);
                }
                return;
            }
            else
            {
                MessageBox.Show(Lang.GetString("main_program_notfound"));
            }
        }

        /// <summary>
        /// Returns true when the caller should go on and start the client: empty source, no version
        /// document, installed version not older, installer missing or hash mismatch, or any
        /// exception. Returns false only after an installer was started. The JSON must hold
        /// new.version, new.token and new.url; token is compared with the lowercase MD5 hex of the
        /// installer.
        /// </summary>
        private static bool Update(string source,string processName,string currentVersion)
        {
            if (String.IsNullOrEmpty(source)) return true;
            try
            {
                var versionInfo = Common.GetJson(source);
                if (versionInfo==null)return true;


                Common.LogWrite("version:" + currentVersion + ":" + versionInfo["new"]["version"].ToString(), true);
                if (new Version(currentVersion) >= new Version(versionInfo["new"]["version"].ToString())) return true;

                //立即杀死进程
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                // Every running process with the client's name is killed before an installer is
                // looked for or downloaded.
                foreach (var p in processes)
                {
                    p.Kill();
                }


                // The installer is stored as Update/<token>.exe; a copy already present with a
                // matching MD5 is run without downloading again.
                string fileName = System.IO.Path.Combine("Update", versionInfo["new"]["token"].ToString()+".exe");
                if (System.IO.File.Exists(fileName))
                {
                    if (versionInfo["new"]["token"].ToString().ToLower() == GetFileMD5(fileName))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(fileName);
                            return false;
                        }
                        catch
                        {
                            // If the cached installer cannot be started, the client is launched as
                            // usual.
                            return true;
                        }
                    }
                }
           
                DownloadInfo di = new DownloadInfo();
                di.token = versionInfo["new"]["token"].ToString();
                di.url = versionInfo["new"]["url"].ToString();
                // A background thread does not keep the process alive. Starting it from Shown
                // means the form's handle exists before the thread calls Invoke on it.
                System.Threading.Thread t = new System.Threading.Thread(Download);
                t.IsBackground = true;

                uf = new UpdateForm();
                uf.Shown += (sender, e) => t.Start(di);
                // Blocks until Download closes the form, whether the download succeeded or failed.
                uf.ShowDialog();

                // The hash is checked again after downloading; a partial or failed file does not
                // match, and Update falls through to return true.
                if (System.IO.File.Exists(fileName))
                {
                    if (versionInfo["new"]["token"].ToString().ToLower() == GetFileMD5(fileName))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(fileName);
                            return false;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {

            }
            return true;
        }

        /// <summary>
        /// Runs on the background thread with a boxed DownloadInfo. Creates the Update folder when
        /// missing, requests the URL with a new Guid as query string, and streams the body into
        /// Update/&lt;token&gt;.exe in 1 KB chunks. Errors are only logged; the form is closed in
        /// every case after the catch.
        /// </summary>
        private static void Download(object p)
        {
            DownloadInfo di = (DownloadInfo)p;
            try
            {
                if (!System.IO.Directory.Exists("Update")) System.IO.Directory.CreateDirectory("Update");
                using System.IO.Stream responseStream = WebRequest.Create(di.url + "?" + Guid.NewGuid().ToString()).GetResponse().GetResponseStream();
                //创建本地文件读取流，写入文件的路径以及文件名
                using System.IO.Stream stream = new System.IO.FileStream(System.IO.Path.Combine("Update", di.token + ".exe"), System.IO.FileMode.Create);
                byte[] bArr = new byte[1024];
                int size = responseStream.Read(bArr, 0, bArr.Length);
                while (size > 0)
                {
                    stream.Write(bArr, 0, size);
                    size = responseStream.Read(bArr, 0, bArr.Length);
                }
            }
            catch (Exception ex)
            {
                Common.LogWrite("download failed: " + ex.Message, true);
            }

            Common.LogWrite("complete download", true);

            // The form belongs to the UI thread, so Close is marshalled there through Invoke.
            uf.Invoke(new Action_Handler(uf.Close));
        }

        /// <summary>
        /// Delegate type used to pass uf.Close to Invoke.
        /// </summary>
        public delegate void Action_Handler();

        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex characters, or an empty string if opening or
        /// hashing throws.
        /// </summary>
        private static string GetFileMD5(string fileName)
        {
            try
            {
                System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(file);
                file.Close();
                StringBuilder result = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, e.g. 0x0A becomes 0a, matching
                    // the ToLower applied to the token.
                    result.Append(retVal[i].ToString("x2"));
                }
                return result.ToString();
            }
            catch
            {
                return "";
            }
            
        }

        /// <summary>
        /// UI线程未捕获异常处理事件（UI主线程）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            WriteLog(e.Exception);
        }

        /// <summary>
        /// 非UI线程未捕获异常处理事件(例如自己创建的一个子线程)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so it is cast with as before logging.
            WriteLog(e.ExceptionObject as Exception, "TD");
        }

        /// <summary>
        /// 记录日志文件
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="from">异常发生时所在线程</param>
        private static void WriteLog(Exception ex, string from = "UI")
        {
            // Opens crash.log in append mode; each entry ends with a blank line.
            System.IO.StreamWriter logWriter = new System.IO.StreamWriter("crash.log", true);
            logWriter.WriteLine("出现时间：" + DateTime.Now.ToString());
            logWriter.WriteLine("来源线程：" + from);
            logWriter.WriteLine("异常信息：" + ex.Message);
            logWriter.WriteLine("异常对象：" + ex.Source);
            logWriter.WriteLine("调用堆栈：\n" + ex.StackTrace.Trim());
            logWriter.WriteLine();
            logWriter.Close();
        }
    }

    /// <summary>
    /// Passed to Download as the thread start argument; url is fetched and token names the saved
    /// file.
    /// </summary>
    struct DownloadInfo {
        public string url;
        public string token;
    }
}
