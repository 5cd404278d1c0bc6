using Newtonsoft.Json.Linq;
using uclbrt;

namespace client_qrmaster
{
    // 身份证读卡器本地服务
    static class CVRUtil
    {
        // 读身份证：成功返回true；服务无响应 err_no 为1，否则为服务返回的code
        public static bool getIdcardInfo(ref JObject info, ref int err_no)
        {
            JObject reply = Common.GetJson("http://127.0.0.1:19196/readcard");
            if (reply == null)
            {
                err_no = 1;
                return false;
            }
            if ((int)reply["code"] != 0)
            {
                err_no = (int)reply["code"];
                return false;
            }
            info = (JObject)reply["data"];
            return true;
        }
    }
}
