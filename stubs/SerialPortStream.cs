// Stand-in for RJCP's SerialPortStream (package not served here): the members that
// BluetoothComHelp calls, handed on to System.IO.Ports.SerialPort.
using System.IO.Ports;

namespace RJCP.IO.Ports
{
    public enum StopBits
    {
        One = 1,
    }

    public enum Parity
    {
        None = 0,
    }

    public class SerialPortStream
    {
        private readonly SerialPort _port;

        public SerialPortStream(string port)
        {
            _port = new SerialPort(port);
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public string PortName
        {
            get { return _port.PortName; }
        }

        public int BaudRate
        {
            set { _port.BaudRate = value; }
        }

        public int DataBits
        {
            set { _port.DataBits = value; }
        }

        public StopBits StopBits
        {
            set { _port.StopBits = (System.IO.Ports.StopBits)value; }
        }

        public Parity Parity
        {
            set { _port.Parity = (System.IO.Ports.Parity)value; }
        }

        public int WriteTimeout
        {
            set { _port.WriteTimeout = value; }
        }

        public int BytesToRead
        {
            get { return _port.BytesToRead; }
        }

        // Opens the port as it is, without changing its settings.
        public void OpenDirect()
        {
            // SerialPort.Open applies the set or default line settings; RJCP's OpenDirect leaves
            // the port's own settings unchanged.
            _port.Open();
        }

        public void Write(string text)
        {
            _port.Write(text);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _port.Read(buffer, offset, count);
        }

        public void Close()
        {
            _port.Close();
        }
    }
}
