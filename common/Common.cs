using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace uclbrt
{
    // 公共方法
    public static class Common
    {
        /// <summary>
        /// Relative, so it resolves against the working directory, not the executable's folder.
        /// </summary>
        private const string ConfigFile = "config.json";
        private static readonly object _log_lock = new object();

        // 读取配置，文件不存在或无法读取时返回null
        public static Config LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigFile))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigFile));
            }
            catch
            {
                // Malformed JSON also gives null, and Program then overwrites the file with
                // defaults.
                return null;
            }
        }

        // 保存配置
        public static void SaveConfig(Config conf)
        {
            File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(conf, Formatting.Indented));
        }

        // 写日志
        public static void LogWrite(string msg, bool withTime)
        {
            // Serializes appends from threads of this process only.
            lock (_log_lock)
            {
                File.AppendAllText("log.txt", (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") : "") + msg + Environment.NewLine);
            }
        }

        // 控制台调试信息
        public static void Debug(string msg)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + msg);
        }

        // HTTP GET，返回JSON对象，失败返回null
        public static JObject GetJson(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Five seconds for the response and for each read of the body.
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // A body that is not a JSON object makes Parse throw, which ends in null.
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
