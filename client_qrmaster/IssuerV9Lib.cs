using System.Runtime.InteropServices;

namespace client_qrmaster
{
    // V9发卡器接口 proRFL.dll，usbType 1 为USB，返回0为成功
    static class IssuerV9Lib
    {
        [DllImport("proRFL.dll", EntryPoint = "initializeUSB")]
        public static extern int InitializeUSB(int usbType);
        [DllImport("proRFL.dll")]
        public static extern int IniCard(int usbType, int flag, byte[] result);
        [DllImport("proRFL.dll")]
        public static extern int ReadCard(int usbType, byte[] result);
        [DllImport("proRFL.dll")]
        public static extern int M1Encrypt(int usbType, int brand);
        [DllImport("proRFL.dll")]
        public static extern int M1Decrypt(int usbType, int brand);
        [DllImport("proRFL.dll")]
        public static extern int T57Encrypt(int usbType, int brand);
        [DllImport("proRFL.dll")]
        public static extern int T57Decrypt(int usbType, int brand);

        // 品牌号为一个字节，0 表示未加密
        public static bool isBrandSupport(int brand)
        {
            return brand >= 1 && brand <= 255;
        }
    }
}
