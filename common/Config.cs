namespace uclbrt
{
    // 配置信息，保存在运行目录的config.json
    public class Config
    {
        // 语言
        public string Language;
        // 上次连接成功的串口
        public string LastSerialName;
        // 调度服务器
        public string SocketHost;
        public int SocketPort;
        // 当前用户标识
        public string UserIdentity;

        // 默认值
        public void Init()
        {
            // A loaded config.json skips Init, so any field it lacks stays null or 0.
            Language = "zh-CN";
            LastSerialName = "";
            SocketHost = "127.0.0.1";
            SocketPort = 9501;
            UserIdentity = "";
        }
    }
}
