/*
 * Keeps one shared link to a card reader over a serial port, either wired, where the probe answers
 * with the reader's MAC, or through a bridge driven by AT commands. Connect tries every port, last
 * good one first: first the wired probe, then the bridge discovery and connect sequence. A
 * background thread polls the open port, splits the text into CR LF lines and passes each line to
 * Message. Message reads the line according to `_command`, sets `_resultStatus` and signals
 * `_mre`, which the sending thread waits on with `_timeOut`. The card methods split hex data into
 * framed packets and collect the reply in `_combinedMsg`, which the check methods then validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RJCP.IO.Ports;
using System.IO;

namespace client_qrmaster
{
    class BluetoothComHelp
    {
        /// <summary>
        /// Created on the first read of Instance and then reused, so the port and link state are
        /// shared by every caller.
        /// </summary>
        private static BluetoothComHelp _instance;

        /// <summary>
        /// The port that is open now; CloseCom closes it and sets it to null. It is also the lock
        /// object shared by DataReceived, SendData and CloseCom.
        /// </summary>
        private SerialPortStream _comDevice;

        /// <summary>
        /// Keeps the DataReceived loop running; CloseCom clears it and then waits for the thread to
        /// stop.
        /// </summary>
        private bool _continueReceive;
        /// <summary>
        /// Set by Message once a reply settles the current command. Senders Reset it before
        /// writing, so a signal left over from an earlier reply cannot end the new wait.
        /// </summary>
        private ManualResetEvent _mre;

        /// <summary>
        /// Text received since the last CR LF; DataReceived keeps only the unfinished tail here.
        /// </summary>
        private StringBuilder _receiveData;

        /// <summary>
        /// The command whose reply is awaited. Message picks its parsing rules by this value; the
        /// three card labels are never written to the port.
        /// </summary>
        private string _command;

        /// <summary>
        /// Compared as an exact string with the 12 hex digits in replies, so letter case must match
        /// the reader's output.
        /// </summary>
        private string _mac;
        /// <summary>
        /// Slot number from the discovery line whose address equals `_mac`; it becomes the digit in
        /// AT+CONN.
        /// </summary>
        private int _macIndex;
        /// <summary>
        /// 0 means success. 1 is set before each send and means no good reply yet. Packet checks
        /// add 21 short, 22 wrong start, 23 incomplete data, 24 bad checksum, and 3 to 9 for status
        /// bytes.
        /// </summary>
        private int _resultStatus;

        /// <summary>
        /// Each of these three fields is reset by CloseCom. `_connectedType` is 1 for a bridge link
        /// and 2 for a wired link; it picks the probe in CheckConnected and the packet pause in
        /// SendData.
        /// </summary>
        private bool _connectedStatus;
        private string _connectedMac;
        private int _connectedType;

        private Thread _receiveThread;

        /// <summary>
        /// Devices still expected in the discovery reply; each Device line lowers it, and reaching
        /// zero without a MAC match ends the discovery.
        /// </summary>
        private int _bluetoothCount;

        /// <summary>
        /// Milliseconds the sender waits on `_mre`; each command sets its own value before sending.
        /// </summary>
        private int _timeOut;

        /// <summary>
        /// Reply lines for a card command, joined with their CR LF restored, so binary packets
        /// split by CR LF bytes are rebuilt whole.
        /// </summary>
        private string _combinedMsg;

        private uclbrt.Config conf;

        /// <summary>
        /// Set when a port open fails with UnauthorizedAccessException and read through
        /// IsComOccupied; each Connect clears it.
        /// </summary>
        private bool _serialPortOccupied;

        private BluetoothComHelp()
        {
            // Created unsignaled, so the first wait blocks until Message calls Set.
            _mre = new ManualResetEvent(false);
            _receiveData = new StringBuilder();
            _connectedStatus = false;
            conf = uclbrt.Common.LoadConfig();
            // With no saved config, a default one is built and saved at once, so LastSerialName
            // can be read and written later.
            if (conf == null)
            {
                conf = new uclbrt.Config();
                conf.Init();

                uclbrt.Common.SaveConfig(conf);
            }
        }

        public static BluetoothComHelp Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BluetoothComHelp();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns true once a link to the given MAC is confirmed, over the wired probe or the
        /// bridge; on failure the port is closed and false is returned.
        /// </summary>
        public bool Connect(string mac)
        {
            _mac = mac;
            // An existing link is reused only if it is to this MAC and still answers the probe for
            // its type.
            if (_mac == _connectedMac && CheckConnected())
            {
                uclbrt.Common.Debug("Connection reuse");
                return true;
            }

            // A link to another reader is also dropped on the bridge with AT+DISCON. For this MAC
            // the probe has just failed, so AT+DISCON is skipped and it is dropped on this side.
            CloseCom(_mac != _connectedMac);
            // Cleared before any probe, so only a reply seen during this call can mark the link as
            // made.
            _connectedStatus = false;

            uclbrt.Common.Debug("LastSerialName: " + conf.LastSerialName);
            // The last port that worked is moved to the front. For ports COM3, COM5, COM7 with
            // COM5 saved, the order tried is COM5, COM3, COM7.
            List<string> serialList = SerialPortStream.GetPortNames().ToList();
            if (serialList.Contains(conf.LastSerialName))
            {
                serialList.Remove(conf.LastSerialName);
                serialList.Insert(0, conf.LastSerialName);
            }
            string[] serialNames = serialList.ToArray();

            // Cleared here so the flag reports only ports that refused to open during this call.
            this._serialPortOccupied = false;
            uclbrt.Common.Debug("Serial List: " + string.Join("|", serialNames));


            //try to connect by wired connection
            uclbrt.Common.Debug("Trying to connect to usb");
            // Wired pass: a port is kept only if the BT probe answers with this MAC. Otherwise it
            // is closed without AT+DISCON, because no bridge link was set up.
            foreach (string serialName in serialNames)
            {
                if (this.SerialOpen(serialName))
                {
                    this.SerialSetting();
                    this.SerialThreadStart(serialName);
                    if (!this.SerialWiredSendCommand())
                    { 
                        this.CloseCom(false);
                        continue;
                    }

                    this.SerialLastPortSave(serialName);
                    return true;
                }
            }

            //try to connect by bluetooth connection
            uclbrt.Common.Debug("Trying to connect to bluethooth");
            // Cleared before the bridge pass; Message sets it from each "Devices Found" line.
            _bluetoothCount = 0;
            foreach (string serialName in serialNames)
            {
                if (this.SerialOpen(serialName))
                {
                    this.SerialSetting();
                    this.SerialThreadStart(serialName);
                    if (!this.SerialBTSendCommand())
                    {
                        // CloseCom(true) sends AT+DISCON only when `_connectedType` is 1, so a
                        // bridge that half connected is released.
                        this.CloseCom(true);
                        continue;
                    }

                    // Only a link confirmed by "Connected" ends the search and stores the port.
                    if (_connectedStatus)
                    { 
                        this.SerialLastPortSave(serialName);
                        return true;
                    }
                }
            }

            uclbrt.Common.Debug("Connect Failure");
            // All ports failed, on both passes; the last port is closed and any bridge link
            // dropped.
            this.CloseCom(true);
            return false;
        }

        /// <summary>
        /// True when some port in the last Connect refused to open with an access error. Connect
        /// still tries the other ports.
        /// </summary>
        public bool IsComOccupied()
        {
            return this._serialPortOccupied;
        }

        private bool SerialOpen(string portName)
        {
            uclbrt.Common.Debug(portName);
            try
            {
                _comDevice = new SerialPortStream(portName);
                // The constructed stream is stored before opening, so on failure `_comDevice`
                // still refers to the unopened port.
                _comDevice.OpenDirect();
            }
            catch (UnauthorizedAccessException)
            {
                uclbrt.Common.Debug(String.Format("SerialPort \"{0}\" open failure", portName));
                uclbrt.Common.Debug("UnauthorizedAccessException");
                // An access error marks the port as occupied; other errors are only logged.
                this._serialPortOccupied = true;
                return false;
            }
            catch (Exception e)
            {
                uclbrt.Common.Debug(String.Format("SerialPort \"{0}\" open failure", portName));
                uclbrt.Common.Debug(e.ToString());
                return false;
            }
            return true;
        }

        private void SerialSetting()
        {
            try
            {
                // Fixed line settings: 115200 baud, 8 data bits, no parity, one stop bit, 1 s
                // write timeout. Errors are only logged and the port stays open.
                _comDevice.BaudRate = 115200;
                _comDevice.StopBits = StopBits.One;
                _comDevice.DataBits = 8;
                _comDevice.Parity = Parity.None;
                _comDevice.WriteTimeout = 1000;
            }
            catch (Exception e)
            {
                uclbrt.Common.Debug(String.Format("SerialPort SetCommState failure", _comDevice.PortName));
                uclbrt.Common.Debug(e.ToString());
            }
        }

        private void SerialThreadStart(string portName)
        {
            // Each opened port gets its own reader thread. It is a background thread, so it does
            // not keep the process alive, and CloseCom stops it.
            _continueReceive = true;
            _receiveThread = new Thread(new ThreadStart(DataReceived));
            _receiveThread.Name = "COM Receive for " + portName;
            _receiveThread.IsBackground = true;
            _receiveThread.Start();
        }

        private bool SerialWiredSendCommand()
        {
            //wired test: BT\r\n
            _command = "BT\r\n";
            // Succeeds only when Message sees "MAC:" followed by exactly `_mac` within 1 s; any
            // other MAC fails at once.
            _timeOut = 1000;
            if (!SendCMD())
            {
                return false;
            }

            return true;
        }

        private bool SerialBTSendCommand()
        {
            //connection test: AT\r\n
            _command = "AT\r\n";
            // If the bridge answers "Connected" to AT, the link already exists and discovery is
            // skipped. A plain "OK" only proves the bridge is there.
            _timeOut = 1000;
            if (!SendCMD())
            {
                return false;
            }            

            if (_connectedStatus)
            {
                return true;
            }

            //discover devices: AT+DISC?\r\n
            _command = "AT+DISC?\r\n";
            // Discovery waits 5 s per try and is tried three times in all, with 1 s pauses; after
            // the last failure the port is closed.
            _timeOut = 5000;
            if (!SendCMD())
            {
                Thread.Sleep(1000);
                if (!SendCMD())
                {
                    Thread.Sleep(1000);
                    if (!SendCMD())
                    {
                        CloseCom(true);
                        return false;
                    }
                }
            }

            //connect device: AT+CONN0\r\n
            _command = "AT+CONN" + _macIndex + "\r\n";
            _timeOut = 10000;
            if (!SendCMD())
            {
                CloseCom(true);
                return false;
            }
            // Short pause after connecting before the link is used.
            Thread.Sleep(100);
            return true;
        }

        private void SerialLastPortSave(string portName)
        {
            conf.LastSerialName = portName;
            uclbrt.Common.SaveConfig(conf);
        }

        private bool CheckConnected()
        {
            // With no link recorded there is nothing to probe, so no command is sent.
            if (!_connectedStatus)
            {
                uclbrt.Common.Debug("Check connected：no status");
                return false; 
            }

            // The probe matches how the link was made: AT for the bridge, BT for the wired reader.
            if (_connectedType == 1)
            {
                _command = "AT\r\n";
            }
            else if (_connectedType == 2)
            {
                _command = "BT\r\n";
            }
            else
            {
                uclbrt.Common.Debug("Check connected：no type");
                return false;
            }

            try 
            {
                _timeOut = 2000;
                // Cleared before the probe, so only a fresh "Connected" or matching MAC reply
                // counts. For type 1 a plain "OK" gives status 0 but still fails this check.
                _connectedStatus = false;
                if (!SendCMD() || !_connectedStatus)
                {
                    uclbrt.Common.Debug("Check connected：No");
                    return false;
                }
                uclbrt.Common.Debug("Check connected：YES");
                return true;
            }
            catch 
            {
                uclbrt.Common.Debug("Exception：check connected");
                return false;
            }
        }

        private bool SendCMD()
        {
            try
            {
                Console.Write(_command);
                // Status and event are reset before the write, so the wait ends only on a reply to
                // this command. Pending text is dropped so old fragments do not join the new
                // reply.
                _resultStatus = 1;
                _mre.Reset();
                _receiveData.Length = 0;
                _comDevice.Write(_command);

                // Fails on timeout, and also when Message signals without success, such as on a
                // wrong MAC. Both paths clear the buffer and pause 100 ms.
                if (!_mre.WaitOne(_timeOut) || _resultStatus != 0)
                {
                    _receiveData.Length = 0;
                    Thread.Sleep(100);
                    return false;
                }
                _receiveData.Length = 0;
                Thread.Sleep(100);
                return true;
            }
            catch (IOException)
            {
                uclbrt.Common.Debug("Serial IO Error");
                return false;
            }
            catch
            {
                uclbrt.Common.Debug("Exception：Send CMD");
                return false;
            }
        }

        private void DataReceived()
        {
            while (true)
            {
                if (!_continueReceive)
                {
                    break;
                }

                // Polls every 50 ms, plus 100 ms more when no bytes are waiting.
                Thread.Sleep(50);
                int n;
                byte[] bytes;
                try
                {
                    // The lock keeps these reads apart from packet writes in SendData and from
                    // Close in CloseCom.
                    lock (_comDevice)
                    {
                        n = _comDevice.BytesToRead;
                        if (n <= 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        bytes = new byte[n];
                        _comDevice.Read(bytes, 0, n);
                    }
                }
                catch
                {
                    uclbrt.Common.Debug("Exception：receive data");
                    // A read error closes the port from this thread; CloseCom does not wait on the
                    // calling thread, and the cleared flag ends the loop on the next pass.
                    CloseCom(true);
                    continue;
                }

                uclbrt.Common.Debug("Receive（Hex）：");
                foreach (byte bc in bytes)
                {
                    Console.Write("{0:X2} ", bc);
                }
                Console.Write("\r\n");

                // ISO-8859-1 maps each byte to one char of the same value, so binary packets
                // survive as text and GetBytes later returns the exact bytes.
                string str = Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, n);
                _receiveData.Append(str);

                // All parts except the last ended in CR LF and are handled. For "OK\r\nDev", "OK"
                // is handled and "Dev" is kept. A trailing CR LF leaves an empty tail, and no CR
                // LF leaves the whole text waiting.
                string[] msgList = Regex.Split(_receiveData.ToString(), "\r\n");
                if (msgList.Length > 1)
                {
                    for (int i = 0; i < msgList.Length - 1; i++)
                    {
                        Message(msgList[i]);
                    }
                    _receiveData = new StringBuilder();
                    _receiveData.Append(msgList[msgList.Length - 1]);
                }
            }
        }

        /// <summary>
        /// Handles one line for the command in _command. Packet replies may contain CR LF bytes and
        /// so arrive split over several lines. They are rejoined in _combinedMsg with the CR LF put
        /// back.
        /// </summary>
        private void Message(string data)
        {
            // Only lines made wholly of printable ASCII, bytes 32 to 126, are also logged as text.
            bool readable = true;
            uclbrt.Common.Debug("Message:");
            foreach (byte bc in Encoding.GetEncoding("iso-8859-1").GetBytes(data))
            {
                Console.Write("{0:X2} ", bc);
                if (bc < 32 || bc > 126)
                {
                    readable = false;
                }
            }
            Console.Write("\r\n");
            if (readable)
            {
                uclbrt.Common.Debug(data);
            }
            // Empty lines, such as between two CR LFs, are ignored.
            if (String.IsNullOrEmpty(data))
            {
                return;
            }

            if (_command == "BT\r\n")
            {
                // A MAC for another reader still signals `_mre`, but with status 1, so the probe
                // fails at once instead of waiting for the timeout.
                Match match = Regex.Match(data, @"MAC:([0-9a-fA-F]{12})");
                if (match.Success)
                {
                    if (_mac == match.Groups[1].Value)
                    {
                        _connectedStatus = true;
                        _connectedMac = _mac;
                        _connectedType = 2;
                        _resultStatus = 0;
                        _mre.Set();  
                        return;
                    }
                    else
                    {
                        uclbrt.Common.Debug("MAC error");
                        _mre.Set();      
                        return;
                    }
                }
            }

            if (_command == "AT\r\n")
            {
                // Any line ends the AT wait. A line ending in OK gives success, "Connected" also
                // records a bridge link, and any other line fails.
                if (Regex.IsMatch(data, ".*OK"))
                {
                    _resultStatus = 0;
                }
                if (data == "Connected")
                {
                    _connectedStatus = true;
                    _connectedMac = _mac;
                    _connectedType = 1;
                    _resultStatus = 0;
                }
                _mre.Set();
                return;
            }

            if (_command == "AT+DISC?\r\n")
            {
                // Only one digit is read, so counts from 0 to 9 match. A count of 0 ends discovery
                // at once with status 1.
                Match match = Regex.Match(data, @"Devices Found (\d)");
                if (match.Success)
                {
                    _bluetoothCount = int.Parse(match.Groups[1].Value);
                    if (_bluetoothCount == 0)
                    {
                        uclbrt.Common.Debug("Not discover devices");
                        _mre.Set();
                        return;
                    }
                }

                // Each listed device lowers the count. With "Devices Found 2" and two lines that
                // do not match, the count drops to 0 and discovery fails.
                Match matchDevice = Regex.Match(data, @"Device (\d) : 0x([0-9a-fA-F]{12})");
                if (matchDevice.Success)
                {
                    _bluetoothCount--;
                    if (_mac == matchDevice.Groups[2].Value)
                    {
                        _resultStatus = 0;
                        _macIndex = int.Parse(matchDevice.Groups[1].Value);
                        _mre.Set();
                        return;
                    }
                    else
                    {
                        if (_bluetoothCount <= 0)
                        {  
                            uclbrt.Common.Debug("Mac match failure");
                            _mre.Set();
                            return;
                        }
                    }
                }
            }

            // Only the exact line "Connected" completes an AT+CONN command; other lines are
            // ignored until the timeout.
            if (Regex.IsMatch(_command, @"AT\+CONN\d") && data == "Connected")
            {
                _connectedStatus = true;
                _connectedMac = _mac;
                _connectedType = 1;
                _resultStatus = 0;
                _mre.Set();
                return;
            }

            // The bridge's "Disconnect" reply clears the recorded link.
            if (_command == "AT+DISCON\r\n" && data == "Disconnect")
            {
                _connectedStatus = false;
                _connectedMac = "";
                _connectedType = 0;
                _resultStatus = 0;
                _mre.Set();
                return;
            }

            if (_command == "SEND_CARD_STRING")
            {
                // 21 (too short) and 23 (data incomplete) mean more lines are expected, so the
                // wait goes on; any other code is final.
                _combinedMsg = _combinedMsg + data + "\r\n";
                int result = this.checkCmdPackage(_combinedMsg);
                if (result == 21 || result == 23)
                {
                    return;
                }
                _resultStatus = result;
                _mre.Set();
                return;
            }

            if (_command == "READ_CARD_STRING")
            {
                _combinedMsg = _combinedMsg + data + "\r\n";
                int result = this.checkDataPackage(_combinedMsg);
                // A reply that does not start with FA AF is read as a command package instead,
                // such as a status reply. A handshake status carries no card data, so it stays 22.
                if (result == 22)
                {
                    result = this.checkCmdPackage(_combinedMsg);
                    if (result == 0)
                    {
                        result = 22;
                    }
                }
                if (result == 21 || result == 23)
                {
                    return;
                }
                _resultStatus = result;
                _mre.Set();
                return;
            }

            if (_command == "READ_CARD_RECORD")
            {
                // Same as the card read, except that the record check counts the length byte in
                // units of ten bytes.
                _combinedMsg = _combinedMsg + data + "\r\n";
                int result = this.checkRecordDataPackage(_combinedMsg);
                if (result == 22)
                {
                    result = this.checkCmdPackage(_combinedMsg);
                    if (result == 0)
                    {
                        result = 22;
                    }
                }
                if (result == 21 || result == 23)
                {
                    return;
                }
                _resultStatus = result;
                _mre.Set();
                return;
            }
        }

        /// <summary>
        /// Sends data in framed packets. With dataType 1 the text is hex, spaces are removed, and a
        /// trailing odd digit is dropped: "0A 1B 2" gives two bytes. Other values send the UTF-8
        /// bytes.
        /// </summary>
        public void SendData(string data, int dataType = 0)
        {
            int bufferSize = 13;

            byte[] bytes;
            if (dataType == 1)
            {
                //hex string
                data = data.Replace(" ", "");
                int length = data.Length/2;
                bytes = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    bytes[i] = Convert.ToByte(data.Substring(i * 2, 2), 16);
                }
            }
            else 
            {
                //normal string
                bytes = Encoding.UTF8.GetBytes(data);
            }
            
            try
            {
                int count = bytes.Count();
                // Splits the data into packets of at most 13 bytes. 30 bytes gives (30 + 12) / 13
                // = 3 packets of 13, 13 and 4 bytes.
                int countPackage = (count + bufferSize - 1) / bufferSize;
                for (int i = 1; i <= countPackage; i++)
                {
                    int len = bufferSize;
                    if ((i * bufferSize) > count)
                    {
                        len = count - (i - 1) * bufferSize;
                    }
                    byte[] bytesin = new byte[len];
                    Array.Copy(bytes, (i - 1) * bufferSize, bytesin, 0, len);
                    byte[] sbytes = getPackage(countPackage, i, bytesin);
                    lock (_comDevice)
                    {
                        _comDevice.Write(sbytes, 0, sbytes.Count());
                    }
                    uclbrt.Common.Debug("Write（Hex）：");
                    foreach (byte bc in sbytes)
                    {
                        Console.Write("{0:X2} ", bc);
                    }
                    Console.Write("\r\n");
                    // Pauses between packets: 100 ms for a wired link, 400 ms otherwise.
                    Thread.Sleep(_connectedType == 2 ? 100 : 400);
                }
            }
            catch
            {
                uclbrt.Common.Debug("Exception：send data");
                CloseCom();
            }
        }

        /// <summary>
        /// Packet layout: FB BF, total packets, 1-based index, data length, the data, then an XOR
        /// of all earlier bytes. Count and index are cast to byte, so only their low 8 bits are
        /// kept.
        /// </summary>
        private byte[] getPackage(int count, int index, byte[] data)
        {
            int lenData = data.Count();

            byte[] bytes = new byte[lenData + 6];
            bytes[0] = 0xFB;
            bytes[1] = 0xBF;
            bytes[2] = (byte)count;
            bytes[3] = (byte)index;
            bytes[4] = (byte)lenData;

            Array.Copy(data, 0, bytes, 5, lenData);

            byte check = bytes[0];
            // The loop reaches the last slot, but that slot is still 0, so XOR with it leaves the
            // sum unchanged.
            for (int i = 1; i < lenData + 6; i++)
            {
                check = (byte)(check ^ bytes[i]);
            }
            bytes[lenData + 5] = check;

            return bytes;
        }

        /// <summary>
        /// Checks a status reply: at least 9 bytes, starting BB DD. The last two bytes are the CR
        /// LF added by Message, so the check byte is third from the end.
        /// </summary>
        private int checkCmdPackage(string data)
        {
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int count = bytes.Count();

            if (count < 9)
            {
                return 21;
            }

            if (bytes[0] != 0xBB || bytes[1] != 0xDD)
            {
                return 22;
            }

            byte check = bytes[0];
            // XOR of every byte before the check byte.
            for (int i = 1; i < count - 3; i++)
            {
                check = (byte)(check ^ bytes[i]);
            }
            if (check != bytes[count - 3])
            {
                return 24;
            }

            // The fourth byte is the status; any value not listed gives 3.
            switch (bytes[3])
            {
                case 0x0E:
                    //handshake
                    return 0;
                case 0xEE:
                    //link left
                    return 4;
                case 0x0B:
                    //always right
                    return 5;
                case 0x0C:
                    //upload again
                    return 6;
                case 0x0D:
                    //data error
                    return 7;
                case 0x0F:
                    //timeout
                    return 8;
                case 0xFF:
                    //command error
                    return 9;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Checks a card data reply: FA AF, a length byte, the data, a check byte and CR LF, so
        /// lenData + 6 bytes in all. With length 4 at least 10 bytes are needed; fewer gives 23.
        /// </summary>
        private int checkDataPackage(string data)
        {
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int count = bytes.Count();

            if (count < 6)
            {
                uclbrt.Common.Debug("Package length error");
                return 21;
            }

            if (bytes[0] != 0xFA || bytes[1] != 0xAF)
            {
                uclbrt.Common.Debug("Package start error");
                return 22;
            }

            int lenData = bytes[2];
            if (count < lenData + 6)
            {
                uclbrt.Common.Debug("Data length error");
                return 23;
            }
            
            byte check = bytes[0];
            for (int i = 1; i < count - 3; i++)
            {
                check = (byte)(check ^ bytes[i]);
            }
            if (check != bytes[count - 3])
            {
                uclbrt.Common.Debug("Package check error");
                return 24;
            }

            return 0;
        }

        /// <summary>
        /// Like checkDataPackage, but the length byte counts tens of bytes: 3 means 30 data bytes
        /// and at least 36 bytes in all.
        /// </summary>
        private int checkRecordDataPackage(string data)
        {
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            int count = bytes.Count();

            if (count < 6)
            {
                uclbrt.Common.Debug("Package length error");
                return 21;
            }

            if (bytes[0] != 0xFA || bytes[1] != 0xAF)
            {
                uclbrt.Common.Debug("Package start error");
                return 22;
            }

            int lenData = bytes[2] * 10;
            if (count < lenData + 6)
            {
                uclbrt.Common.Debug("Data length error");
                return 23;
            }

            byte check = bytes[0];
            for (int i = 1; i < count - 3; i++)
            {
                check = (byte)(check ^ bytes[i]);
            }
            if (check != bytes[count - 3])
            {
                uclbrt.Common.Debug("Package check error");
                return 24;
            }

            return 0;
        }

        #region export
        public int SendCardString(string data, ref string verifyString)
        {
            // The label routes reply lines to the packet rules in Message; the label itself is not
            // written to the port.
            _command = "SEND_CARD_STRING";
            uclbrt.Common.Debug(_command);
            _timeOut = 10000;

            _resultStatus = 1;

            _mre.Reset();
            _receiveData.Length = 0;

            _combinedMsg = "";
            verifyString = "";

            SendData(data, 1);
            // The result is read whether or not the event was set; on timeout `_resultStatus` is
            // still 1.
            _mre.WaitOne(_timeOut);

            _receiveData.Length = 0;
            Thread.Sleep(100);

            if (_resultStatus == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_combinedMsg);
                int headerLength = 9;

                if (bytes.Count() >= headerLength)
                {
                    // The ninth byte holds a length n. The n - 1 bytes from index 10 are returned
                    // as uppercase hex: with n = 5, bytes 10 to 13 give 8 hex digits. If n is 1 or
                    // less, or the reply is too short, the string stays empty.
                    int n = bytes[8];
                    if ((n > 1) && (bytes.Count() >= headerLength + n))
                    {
                        byte[] bytesin = new byte[n - 1];
                        Array.Copy(bytes, headerLength + 1, bytesin, 0, n - 1);
                        foreach (byte bc in bytesin)
                        {
                            verifyString = verifyString + string.Format("{0:X2}", bc);
                        }
                    }
                }
            }

            uclbrt.Common.Debug("VERIFY：" + verifyString);
            return _resultStatus;
        }

        public int GetCardString(string data, ref string cardString)
        {
            _command = "READ_CARD_STRING";
            uclbrt.Common.Debug(_command);
            _timeOut = 10000;

            _resultStatus = 1;

            _mre.Reset();
            _receiveData.Length = 0;

            _combinedMsg = "";
            cardString = "";

            SendData(data, 1);
            _mre.WaitOne(_timeOut);

            _receiveData.Length = 0;
            Thread.Sleep(100);

            // Status 0 is reached only through a valid FA AF package, because a BB DD handshake
            // reply is turned into 22. So the length byte and data are present.
            if (_resultStatus == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_combinedMsg);

                int count = bytes[2];
                byte[] bytesin = new byte[count];
                // The data starts after FA AF and the length byte; each byte becomes two uppercase
                // hex digits.
                Array.Copy(bytes, 3, bytesin, 0, count);
                foreach (byte bc in bytesin)
                {
                    cardString = cardString + string.Format("{0:X2}", bc);
                }
            }
        
            uclbrt.Common.Debug("CARD：" + cardString);
            return _resultStatus;
        }

        public int GetRecordString(string data, ref string cardString)
        {
            _command = "READ_CARD_RECORD";
            uclbrt.Common.Debug(_command);
            _timeOut = 10000;

            _resultStatus = 1;

            _mre.Reset();
            _receiveData.Length = 0;

            _combinedMsg = "";
            cardString = "";

            SendData(data, 1);
            _mre.WaitOne(_timeOut);

            _receiveData.Length = 0;
            Thread.Sleep(100);

            if (_resultStatus == 0)
            {
                byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(_combinedMsg);

                // Same as the card read, but the length byte counts tens of bytes.
                int count = bytes[2] * 10;
                byte[] bytesin = new byte[count];
                Array.Copy(bytes, 3, bytesin, 0, count);
                foreach (byte bc in bytesin)
                {
                    cardString = cardString + string.Format("{0:X2}", bc);
                }
            }

            uclbrt.Common.Debug("RECORD：" + cardString);
            return _resultStatus;
        }
        #endregion

        #region close
        /// <summary>
        /// With closeBle on a bridge link, AT+DISCON is sent first, while the reader thread can
        /// still receive the reply. Then the thread is stopped and the port closed. The link state
        /// is reset even when no port is open.
        /// </summary>
        public void CloseCom(bool closeBle = true)
        {
            uclbrt.Common.Debug("CloseCom");
            if (_comDevice != null)
            {
                if (closeBle)
                {
                    uclbrt.Common.Debug("Break bluetooth：" + _comDevice.PortName + "->" + _connectedMac);
                    if (_connectedType == 1)
                    {
                        _command = "AT+DISCON\r\n";
                        _timeOut = 1000;
                        this.SendCMD();
                    }
                }

                _continueReceive = false;
                if (_receiveThread != null)
                {
                    // The wait is skipped when called from the reader thread, which cannot wait
                    // for itself to stop.
                    if (Thread.CurrentThread.ManagedThreadId != _receiveThread.ManagedThreadId)
                    {

                        while ((_receiveThread.ThreadState & ThreadState.Stopped) == 0)
                        {
                            Thread.Sleep(100);
                        }

                    }
                }
                try 
                {
                    // Locked so a read in progress on the reader thread finishes before the port
                    // is closed.
                    lock (_comDevice)
                    {
                        _comDevice.Close();
                    }
                }
                catch 
                {
                        uclbrt.Common.Debug("Exception：close com");
                }
                _comDevice = null;
            }
            _connectedStatus = false;
            _connectedMac = "";
            _connectedType = 0;
        }
        #endregion
    }
}
