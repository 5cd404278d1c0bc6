using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using uclbrt;

namespace client_qrmaster
{
    // 显示消息
    public delegate void ShowInfo_Handler(string key, string msg);
    // 显示打印预览，返回是否已打印
    public delegate bool ShowPrintPreview_Handler(PrintDocument print);
    // 震动窗口
    public delegate void ShakePrintPreview_Handler();
    // 打印排版，返回高度
    public delegate int PrintTypesetting_Handler(Graphics g, JObject args, bool is_prepare);
    // 写卡
    public delegate int IssueRFCard_Handler(string card);

    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Common.LogWrite("client start", true);

            Config conf = Common.LoadConfig();
            // A null result means no saved config exists; a default one is initialised and saved
            // here, before anything else reads it, because the socket thread loads it again
            // without a null check.
            if (conf == null)
            {
                Common.LogWrite("new config", true);
                conf = new Config();
                conf.Init();
                Common.SaveConfig(conf);
            }
            //设置语言包资源
            Lang.SetResource(new System.Resources.ResourceManager("client_qrmaster.Lang", System.Reflection.Assembly.GetExecutingAssembly()));
            Lang.SetLang(conf.Language);

            MessageProcess.Instance.UserIdentity = conf.UserIdentity;

            // Both calls must come before the first form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
