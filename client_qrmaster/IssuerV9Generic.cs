using System;
using System.Text;

namespace client_qrmaster
{
    // V9发卡器，卡片的加密状态在读卡数据第6-7位（"00"为未加密）
    abstract class IssuerV9Generic
    {
        // 读卡数据
        private string _card = "";

        // 读卡
        public bool readCard()
        {
            byte[] rec = new byte[128];
            int ret = IssuerV9Lib.ReadCard(1, rec);
            int length = Array.IndexOf(rec, (byte)0);
            _card = Encoding.ASCII.GetString(rec, 0, length < 0 ? rec.Length : length);
            return ret == 0;
        }

        public bool IsNoCard()
        {
            return _card.Length < 14;
        }

        public bool IsCardVerified()
        {
            return _card.Substring(6, 2) != "00";
        }

        public bool IsCardUnEncrypted()
        {
            return _card.Substring(6, 2) == "00";
        }

        public abstract bool CardEncrypt(int brand);

        public abstract bool CardDecrypt(int brand);
    }

    // M1卡发卡器
    class IssuerV9M1 : IssuerV9Generic
    {
        public override bool CardEncrypt(int brand)
        {
            return IssuerV9Lib.M1Encrypt(1, brand) == 0;
        }

        public override bool CardDecrypt(int brand)
        {
            return IssuerV9Lib.M1Decrypt(1, brand) == 0;
        }
    }

    // T57卡发卡器
    class IssuerV9T57 : IssuerV9Generic
    {
        public override bool CardEncrypt(int brand)
        {
            return IssuerV9Lib.T57Encrypt(1, brand) == 0;
        }

        public override bool CardDecrypt(int brand)
        {
            return IssuerV9Lib.T57Decrypt(1, brand) == 0;
        }
    }
}
