// Stand-ins for the IEV957M1 and IEQRM1 USB card issuers (COM drivers for Windows): the card on
// the reader is the file IEV957M1.card / IEQRM1.card in the working folder. No file: the issuer
// is not plugged in. Empty file: no card. A blank card reads |T15|.
using System.IO;

namespace IEV957M1
{
    public class IEV957M1CLSClass
    {
        private readonly IEQRM1.CardFile _card = new IEQRM1.CardFile("IEV957M1.card");

        public int OpenUSB57M1 => _card.Open();
        public string ReadCard57M1 => _card.Read();
        public int EraseCard57M1 => _card.Write("|T15|");
        public int CloseUSB57M1 => 0;

        public int get_WriteCard57M1(string data)
        {
            return _card.Write(data);
        }

        public int get_Buzzer57M1(int time)
        {
            return 0;
        }
    }
}

namespace IEQRM1
{
    public class IEQRM1CLSClass
    {
        private readonly CardFile _card = new CardFile("IEQRM1.card");

        public int OpenUSBQRM1 => _card.Open();
        public string ReadCardQRM1 => _card.Read();
        public int EraseCardQRM1 => _card.Write("|T15|");
        public int CloseUSBQRM1 => 0;

        public int get_WriteCardQRM1(string data)
        {
            return _card.Write(data);
        }

        public int get_BuzzerQRM1(int time)
        {
            return 0;
        }

        public string get_ReadCardQRM1_New(string arg)
        {
            string card = _card.Read();
            return card == "" ? "#1|" : "#0|" + card;
        }
    }

    // The reader's card as a file: 0 = done, 1 = no issuer or no card.
    internal class CardFile
    {
        private readonly string _path;

        public CardFile(string path)
        {
            _path = path;
        }

        public int Open()
        {
            return File.Exists(_path) ? 0 : 1;
        }

        public string Read()
        {
            return File.Exists(_path) ? File.ReadAllText(_path) : "";
        }

        public int Write(string data)
        {
            if (Read() == "")
            {
                return 1;
            }
            File.WriteAllText(_path, data);
            return 0;
        }
    }
}
