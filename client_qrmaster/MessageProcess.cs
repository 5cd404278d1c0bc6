/*
 * Takes JSON commands from the server and runs them. Print commands go to a local queue and a
 * receipt printer; the other commands drive RF card encoders, Bluetooth card encoders, V9 card
 * encryption, ID card reading and reader-info lookup. One shared instance, reached through
 * Instance, keeps a SQLite connection open for the print queue. Print commands are saved as rows
 * with status 0, then printed at once or handed to the preview window. Each printed row is then
 * set to status 1 or 2, and Clear sets pending rows to 3. Card handlers open a device, read, write
 * or erase, and send a result object to the server on a background thread; those that check
 * apiFlag skip the on-screen OnInfo message and put the outcome in errorNo.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using IEQRM1;
using IEV957M1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using uclbrt;

namespace client_qrmaster
{
    // 消息处理类
    class MessageProcess
    {
        // 单例
        private static MessageProcess _instance = null;
        // 打印队列数据库
        private SQLiteConnection _conn;
        // 57m1
        private IEV957M1CLSClass _t57m1;
        // QRM1
        private IEQRM1CLSClass _qrm1;
        // 当前用户标识
        private string _user_identity;
        // 取消标记
        private bool _cancel;
        //虚拟卡片数据
        private String virtual_card_t57m1 = "";
        /// <summary>
        /// Set by the virtual_card command with issuer qrm1. While it is non-empty,
        /// read_rfcard_qrm1 reports it as the card without touching the device; a later
        /// virtual_card command with empty cardData turns it off.
        /// </summary>
        private String virtual_card_qrm1 = "";
        private String virtual_card_bt = "";

        // 语言
        public string Language;

        /// <summary>
        /// Native proRFL.dll entry points, used only by get_rf_sender_info. Every call there passes
        /// 1 as usbType. The IntPtr result parameters are unmanaged buffers that the caller
        /// allocates, and the native side writes an ANSI string into them.
        /// </summary>
        [DllImport("proRFL.dll", EntryPoint = "GetDLLVersion")]
        private static extern int rf_GetDLLVersion(IntPtr  result);
        [DllImport("proRFL.dll", EntryPoint = "initializeUSB")]
        private static extern int rf_InitializeUSB(int usbType);
        [DllImport("proRFL.dll", EntryPoint = "Buzzer")]
        private static extern int rf_Buzzer(int usbType, int time);
        [DllImport("proRFL.dll", EntryPoint = "ReadCard")]
        private static extern int rf_ReadCard(int usbType, IntPtr result);
        [DllImport("proRFL.dll", EntryPoint = "IniCard")]
        private static extern int rf_IniCard(int usbType, int flag, IntPtr result);

        #region 事件
        // 显示消息
        public event ShowInfo_Handler OnInfo;
        // 显示打印预览
        public event ShowPrintPreview_Handler OnShowPrintPreview;
        // 震动窗口
        public event ShakePrintPreview_Handler OnShake;
        #endregion

        #region 属性
        // Instance
        public static MessageProcess Instance
        {
            get
            {
                // The instance is created lazily on first access. Its constructor opens or creates
                // the queue database, so the first call to Instance also touches the file system.
                if (_instance == null)
                {
                    _instance = new MessageProcess();
                }
                return _instance;
            }
        }

        // UserIdentity
        public string UserIdentity
        {
            set
            {
                _user_identity = value;
            }
        }
        #endregion

        // 构造函数
        private MessageProcess()
        {
            // The relative path resolves against the process's current directory. When the file is
            // missing, both the file and the msg table are created, so an existing file is assumed
            // to already hold the table.
            if (!System.IO.File.Exists("message.sqlite"))
            {
                SQLiteConnection.CreateFile("message.sqlite");
                _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", "message.sqlite"));
                _conn.Open();

                // status defaults to 0, which GetQueue and Print treat as pending; addtime
                // defaults to the local time at insert. SQLite does not enforce the varchar
                // lengths, so longer args text is still stored.
                SQLiteCommand cmd = new SQLiteCommand("create table msg ([id] integer PRIMARY KEY autoincrement NOT NULL,[user_identity] varchar(50) NOT NULL, [cmd] varchar(20) NOT NULL, [args] varchar(5000) NOT NULL DEFAULT '', [info] varchar(50) NOT NULL DEFAULT '', [status] int NOT NULL DEFAULT 0, [addtime] TimeStamp NOT NULL DEFAULT (datetime('now','localtime')))", _conn);
                cmd.ExecuteNonQuery();
            }
            else
            {
                _conn = new SQLiteConnection(string.Format("Data Source={0};Version=3;", "message.sqlite"));
                _conn.Open();
            }

            // 初始化卡操作类
            _t57m1 = new IEV957M1CLSClass();
            // Both encoder wrappers are created once and reused. Each card operation below opens
            // and closes the USB link itself rather than holding it open.
            _qrm1 = new IEQRM1CLSClass();

            _cancel = false;
        }

        // 保存到打印队列
        public void Save(JObject msg)
        {
            // 保存
            SQLiteCommand cmd = new SQLiteCommand("insert into msg (user_identity, cmd, args, info) values (@user_identity, @cmd, @args, '')", _conn);
            // A null identity is stored as an empty string. GetQueue binds its parameter the same
            // way, so rows saved before any identity is set match a later query made while the
            // identity is still null.
            cmd.Parameters.AddWithValue("@user_identity", _user_identity ?? "");
            cmd.Parameters.AddWithValue("@cmd", msg["cmd"].ToString());
            // The args token is stored as JSON text. Print later rebuilds it with JObject.Parse,
            // so a print job's args must be a JSON object for printing to succeed.
            cmd.Parameters.AddWithValue("@args", JsonConvert.SerializeObject(msg["args"]));
            cmd.ExecuteNonQuery();

            // 震动窗口
            if (msg["args"] is JObject)
            {
                JObject args = (JObject)msg["args"];
                // The shake is skipped only when args is an object whose preview property is
                // present and false. An absent preview, a true value or args that is not an object
                // all fall through to OnShake.
                if (args.Property("preview") != null)
                {
                    if (!(bool)args["preview"])
                    {
                        return;
                    }
                }
            }

            // 震动窗口
            if (OnShake != null)
            {
                OnShake();
            }
        }

        // 清除打印
        public void Clear()
        {
            // Every pending row is marked 3, across all users rather than only the current
            // identity. GetQueue and Print select status 0 only, so cleared rows drop out of both;
            // rows already at 1 or 2 keep their status.
            SQLiteCommand cmd = new SQLiteCommand(string.Format("update msg set status={0} where status=0", 3), _conn);
            cmd.ExecuteNonQuery();
        }

        // 处理服务器指令
        public bool Process(JObject msg)
        {
            // Every command here expects args to be a JSON object; the explicit cast throws if the
            // server sends another token type.
            JObject args = (JObject)msg["args"];
            switch (msg["cmd"].ToString())
            {
                case "print_qrmaster_room":
                case "print_qrmaster_master":
                    // The row is saved first so that it exists in the queue. LastInsertRowId is
                    // the id of the row just inserted on this connection, and Print loads that row
                    // and updates its status.
                    Save(msg);
                    // 不预览时立即打印
                    if (args.Property("preview") != null && !(bool)args["preview"])
                    {
                        return Print(_conn.LastInsertRowId);
                    }
                    return true;
                case "issue_rfcard_t57m1":
                    // The write step is passed in as a delegate over the COM wrapper's write call;
                    // the issue routine treats a non-zero return as a failed write.
                    return issue_rfcard_t57m1(card => _t57m1.get_WriteCard57M1(card), args);
                case "issue_rfcard_qrm1":
                    return issue_rfcard_qrm1(card => _qrm1.get_WriteCardQRM1(card), args);
                case "read_rfcard_t57m1":
                    return read_rfcard_t57m1(args);
                case "clear_rfcard_t57m1":
                    return clear_rfcard_t57m1(args);
                case "read_rfcard_qrm1":
                    return read_rfcard_qrm1(args);
                case "clear_rfcard_qrm1":
                    return clear_rfcard_qrm1(args);
                case "issue_bluetooth_card":
                    return issue_bluetooth_card(args);
                case "read_btcard":
                    return read_btcard(args);
                case "read_rfrecord":
                    return read_rfrecord(args);
                case "clear_btcard":
                    return clear_btcard(args);
                case "bind_sender":
                    return device_init("sender", args);
                case "bind_encipher":
                    return device_init("encipher", args);
                case "encipher_encrypt":
                    return encipher_encrypt(args);
                case "v9card_encrypt":
                    return v9card_encrypt(args);
                case "v9card_decrypt":
                    return v9card_decrypt(args);
                case "read_idcard":
                    return read_idcard(args);
                case "get_rf_sender_info":
                    return get_rf_sender_info(args);
                case "virtual_card":
                    // Only the t57m1 and qrm1 issuers are stored; any other issuer value is
                    // ignored but still returns true. Sending empty cardData switches virtual mode
                    // off, because the card routines compare these fields with an empty string.
                    if (args["issuer"].ToString() == "t57m1")
                    {
                        virtual_card_t57m1 = args["cardData"].ToString();
                    }
                    else if (args["issuer"].ToString() == "qrm1")
                    {
                        virtual_card_qrm1 = args["cardData"].ToString();
                    }
                    return true;
                default:
                    // Unknown commands are only logged, and false tells the caller nothing was
                    // done.
                    Common.Debug("unknown cmd: " + msg["cmd"]);
                    return false;
            }
        }

        // 当前用户的待打印队列（id, args, addtime），先到先列
        public DataTable GetQueue()
        {
            // Oldest jobs come first because ids autoincrement. Rows of other identities, and rows
            // already printed, failed or cleared, are excluded.
            SQLiteCommand cmd = new SQLiteCommand("select id, args, addtime from msg where status=0 and user_identity=@user_identity order by id", _conn);
            cmd.Parameters.AddWithValue("@user_identity", _user_identity ?? "");
            DataTable table = new DataTable();
            new SQLiteDataAdapter(cmd).Fill(table);
            return table;
        }

        // 打印队列中的一条：已打印状态为1，未打印为2
        public bool Print(long id)
        {
            // Only pending rows load, so each row prints at most once through this method. For an
            // id that is already printed, failed, cleared or missing, Print returns false and
            // writes nothing.
            SQLiteCommand cmd = new SQLiteCommand("select cmd, args from msg where id=@id and status=0", _conn);
            cmd.Parameters.AddWithValue("@id", id);
            string print_name;
            string args;
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    return false;
                }
                print_name = reader.GetString(0);
                args = reader.GetString(1);
            }

            bool printed = false;
            try
            {
                // Any stored command other than print_qrmaster_master gets the room layout.
                PrintTypesetting_Handler typesetting = print_qrmaster_room;
                if (print_name == "print_qrmaster_master")
                {
                    typesetting = print_qrmaster_master;
                }
                // Errors from parsing args, building the QR code or printing are caught and logged
                // here. printed then stays false, so the row is marked 2 below.
                printed = print_x58(typesetting, JObject.Parse(args), print_name);
            }
            catch (Exception ex)
            {
                Common.LogWrite(ex.ToString(), true);
            }

            // The status is written on both success and failure, so the row leaves the pending set
            // either way: 1 when printed, 2 otherwise.
            cmd = new SQLiteCommand("update msg set status=@status where id=@id", _conn);
            cmd.Parameters.AddWithValue("@status", printed ? 1 : 2);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            return printed;
        }

        #region 打印

        // X58打印
        public bool print_x58(PrintTypesetting_Handler typesetting, JObject args, string print_name)
        {
            // The layout runs twice: once against a measurement surface with is_prepare true to
            // get the height, then again while printing to draw. GraphicsUnit.Document is 1/300
            // inch, so dividing the returned height by 3 gives the hundredths of an inch that
            // PaperSize expects.
            PrintDocument print = new PrintDocument();
            print.DocumentName = print_name;
            Graphics g = print.PrinterSettings.CreateMeasurementGraphics();
            g.PageUnit = GraphicsUnit.Document;
            int ret_height = typesetting(g, args, true) / 3;
            g.Dispose();
            // A width of 200 hundredths is 2 inches, matching the 600-unit layout width. The
            // height has a floor of 225. Example: a room card with a 60-unit tips block measures
            // 72+270+4×48+60 = 594, and 594/3 = 198 is raised to 225; with a 300-unit tips block
            // it is 834/3 = 278.
            print.DefaultPageSettings.PaperSize = new PaperSize("Custum", 200, ret_height >= 225 ? ret_height : 225);
            print.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            print.OriginAtMargins = true;
            print.DefaultPageSettings.Landscape = false;
            // This handler runs when the page is rendered, for a real print or for a preview.
            // Setting the language first makes the Lang.GetString labels follow args["lang"]. It
            // never sets HasMorePages, so each job is one page.
            print.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                setWebLang(args);
                e.Graphics.PageUnit = GraphicsUnit.Document;
                typesetting(e.Graphics, args, false);
            };
            if (args.Property("copies") != null)
            {
                // Convert.ToInt16 throws for values outside the Int16 range; when called from
                // Print, that exception is caught and the row is marked 2.
                print.PrinterSettings.Copies = Convert.ToInt16(args["copies"]);
            }
            // An explicit preview of false prints straight to the default printer, unless _cancel
            // is set, in which case the method returns false without printing. A missing or true
            // preview goes to the preview handler instead.
            if (args.Property("preview") != null)
            {
                if (!(bool)args["preview"])
                {
                    if (_cancel)
                    {
                        return false;
                    }
                    print.Print();
                    return true;
                }
            }

            // Event
            if (OnShowPrintPreview != null)
            {
                // BeginInvoke runs the preview handler on a thread-pool thread and EndInvoke
                // blocks until it finishes, so the handler's return value becomes this method's
                // result. With no subscriber the method returns false.
                IAsyncResult ia = OnShowPrintPreview.BeginInvoke(print, null, null);
                return OnShowPrintPreview.EndInvoke(ia);
            }

            return false;
        }

        // 打印qrmaster房卡
        public int print_qrmaster_room(Graphics g, JObject args, bool is_prepare)
        {
            // Coordinates are in document units (1/300 inch). width 600 is 2 inches, and height is
            // a running y offset that each block advances by a fixed amount, except the tips
            // block.
            int width = 600;
            int height = 0;
            int font_height = 0;

            // format
            StringFormat format_center = new StringFormat();
            format_center.Alignment = StringAlignment.Center;
            format_center.LineAlignment = StringAlignment.Center;
            StringFormat format_rtrim = new StringFormat();
            // MeasureTrailingSpaces makes trailing spaces count in the drawn and measured width of
            // label lines.
            format_rtrim.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            // font
            Font font_title = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font_text_normal = new Font("微软雅黑", 6, FontStyle.Regular);
            Font font_text_italic = new Font("微软雅黑", 6, FontStyle.Bold | FontStyle.Italic);

            // 酒店名称
            font_height = 72;
            // In the measuring pass every draw is skipped and only height accumulates. The QR
            // bitmap is still built below, though, so malformed card_data already fails while
            // measuring.
            if (!is_prepare)
            {
                g.DrawString(args["hotel_name"].ToString(), font_title, Brushes.Black, new Rectangle(0, height, width, font_height), format_center);
            }
            height += font_height;

            // 卡数据
            Bitmap qrcode = get_qrcode(args["card_data"].ToString());
            if (!is_prepare)
            {
                // (600−252)/2 = 174 centres a 252-unit square. The whole bitmap is used as the
                // source rectangle, so the QR code is scaled to 252 units whatever its module
                // count.
                g.DrawImage(qrcode, new Rectangle((width - 252) / 2, height, 252, 252), 0, 0, qrcode.Width, qrcode.Height, GraphicsUnit.Pixel);
            }
            // Advancing 270 past a 252-unit image leaves an 18-unit gap before the first text
            // line.
            height += 270;

            // 房间业主
            string owner = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_owner"), args["owner"].ToString());
            if (!is_prepare)
            {
                g.DrawString(owner, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            // Each label line takes 48 units, 0.16 inch; the owner, room, start and end lines add
            // 192 together.
            height += 48;

            // 房间名称
            string room_name = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_room_name"), args["room_name"].ToString());
            if (!is_prepare)
            {
                g.DrawString(room_name, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;

            // 开始时间
            string start_time = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_start_time"), args["start_time"].ToString());
            if (!is_prepare)
            {
                g.DrawString(start_time, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;

            // 结束时间
            string end_time = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_room_end_time"), args["end_time"].ToString());
            if (!is_prepare)
            {
                g.DrawString(end_time, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;

            // 提示信息
            SizeF tips_size = g.MeasureString(args["tips"].ToString(), font_text_italic, new SizeF(width, width), format_center);
            if (!is_prepare)
            {
                g.DrawString(args["tips"].ToString(), font_text_italic, Brushes.Black, new RectangleF(0, height, width, tips_size.Height), format_center);
            }
            // Convert.ToInt32 rounds the float height to the nearest integer before it joins the
            // running total.
            height += Convert.ToInt32(tips_size.Height);
            // The bitmap, fonts and formats are freed on every call, because each print job calls
            // this method at least twice.
            qrcode.Dispose();
            font_title.Dispose();
            font_text_normal.Dispose();
            font_text_italic.Dispose();
            format_center.Dispose();
            format_rtrim.Dispose();

            // 返回
            return height;
        }

        // 打印QRMASTER万能卡
        public int print_qrmaster_master(Graphics g, JObject args, bool is_prepare)
        {
            // Same page geometry as the room layout, but the number of rows depends on card_type,
            // and the height has no measured text block.
            int width = 600;
            int height = 0;
            int font_height = 0;

            // format
            StringFormat format_center = new StringFormat();
            format_center.Alignment = StringAlignment.Center;
            format_center.LineAlignment = StringAlignment.Center;
            StringFormat format_rtrim = new StringFormat();
            format_rtrim.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            // font
            Font font_title = new Font("微软雅黑", 8, FontStyle.Bold);
            Font font_text_normal = new Font("微软雅黑", 6, FontStyle.Regular);

            // 酒店名称
            font_height = 72;
            if (!is_prepare)
            {
                g.DrawString(args["hotel_name"].ToString(), font_title, Brushes.Black, new Rectangle(0, height, width, font_height), format_center);
            }
            height += font_height;

            // 卡数据
            Bitmap qrcode = get_qrcode(args["card_data"].ToString());
            if (!is_prepare)
            {
                g.DrawImage(qrcode, new Rectangle((width - 252) / 2, height, 252, 252), 0, 0, qrcode.Width, qrcode.Height, GraphicsUnit.Pixel);
            }
            height += 270;

            // 房间业主
            string owner = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_owner"), args["owner"].ToString());
            if (!is_prepare)
            {
                g.DrawString(owner, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;

            // 卡片类型
            string card_type = "";
            // card_type is matched as a string here. A value outside 0–6 leaves the type text
            // empty, so only the label and any lost suffix print.
            switch (args["card_type"].ToString())
            {
                case "0":
                    card_type = Lang.GetString("print_qrmaster_master_card_auth");
                    break;
                case "1":
                    card_type = Lang.GetString("print_qrmaster_master_card_master");
                    break;
                case "2":
                    card_type = Lang.GetString("print_qrmaster_master_card_build");
                    break;
                case "3":
                    card_type = Lang.GetString("print_qrmaster_master_card_floor");
                    break;
                case "4":
                    card_type = Lang.GetString("print_qrmaster_master_card_checkout");
                    break;
                case "5":
                    card_type = Lang.GetString("print_qrmaster_master_card_emergency");
                    break;
                case "6":
                    card_type = Lang.GetString("print_qrmaster_master_card_clean");
                    break;
            }
            // A true lost flag appends the localised lost marker in parentheses after the card
            // type name.
            if ((bool)args["lost"])
            {
                card_type += " (" + Lang.GetString("print_qrmaster_master_lost") + ")";
            }
            card_type = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_card_type"), card_type);
            if (!is_prepare)
            {
                g.DrawString(card_type, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;

            // 有效期
            if (Array.IndexOf(new int[] { 1, 2, 3, 4 }, (int)args["card_type"]) >= 0)
            {
                string time_periods = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_time_periods"), args["time_periods"].ToString());
                if (!is_prepare)
                {
                    g.DrawString(time_periods, font_text_normal, Brushes.Black, 0, height, format_rtrim);
                }
                height += 48;
            }
            if (Array.IndexOf(new int[] { 1, 2, 3, 4, 5, 6 }, (int)args["card_type"]) >= 0)
            {
                string end_date = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_end_date"), args["end_date"].ToString());
                if (!is_prepare)
                {
                    g.DrawString(end_date, font_text_normal, Brushes.Black, 0, height, format_rtrim);
                }
                height += 48;
            }

            // 备注
            string remark = string.Format("{0}: {1}", Lang.GetString("print_qrmaster_master_remark"), args["remark"].ToString());
            if (!is_prepare)
            {
                g.DrawString(remark, font_text_normal, Brushes.Black, 0, height, format_rtrim);
            }
            height += 48;
            qrcode.Dispose();
            font_title.Dispose();
            font_text_normal.Dispose();
            format_center.Dispose();
            format_rtrim.Dispose();

            // 返回
            return height;
        }
        #endregion

        #region 57m1 & qrm1
        // 发卡57m1
        public bool issue_rfcard_t57m1(IssueRFCard_Handler write_card, JObject args)
        {
            // In virtual mode the stored data replaces the requested cardData and the pre-read
            // below is skipped. The stored data is cleared only after a successful issue, so a
            // failed attempt keeps it for the next one.
            if (virtual_card_t57m1 != "") {
                args["cardData"] = virtual_card_t57m1;
            }
            // 参数
            string read_card_first = "";
            string read_card_second = "";
            // Only the presence of apiFlag matters here; its value is copied into the report
            // unchanged.
            bool apiFlag = false;
            if (args.Property("apiFlag") != null)
            {
                apiFlag = true;
            }

            // 过程
            int err = 0;
            // 开通信接口
            if (err == 0 && _t57m1.OpenUSB57M1 != 0)
            {
                // 10000 means the USB link did not open. The device is then not closed below, and
                // no other step runs.
                err = 10000;
                if (!apiFlag)
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_not_connect", "");
                    }
                }
            }
            if (err == 0 && virtual_card_t57m1 == "") {
                // 读卡
                read_card_first = _t57m1.ReadCard57M1;
                if (string.IsNullOrEmpty(read_card_first))
                {
                    err = 10001;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_unknown_card", "");
                        }
                    }
                }
            }

            if (err == 0)
            {
                // 发卡
                if (write_card(args["cardData"].ToString()) != 0)
                {
                    err = 10002;
                }
                // If the first read-back is empty, one retry follows after 500 ms. The combined
                // check below then also counts an empty read-back, or one containing "|T15|", as a
                // write failure.
                read_card_second = _t57m1.ReadCard57M1;
                if (String.IsNullOrEmpty(read_card_second))
                {
                    Thread.Sleep(500);
                    read_card_second = _t57m1.ReadCard57M1;
                }
                // A failed write, or a read-back that is empty or contains "|T15|", counts as a
                // failed write.
                if (err != 0 || string.IsNullOrEmpty(read_card_second) || read_card_second.IndexOf("|T15|") != -1)
                {
                    err = 10002;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_write_error", "");
                        }
                    }
                }
            }

            // A successful issue consumes the virtual card, so the next issue reads the physical
            // card again.
            if (err == 0) {
                if (virtual_card_t57m1.Length > 0)
                {
                    virtual_card_t57m1 = "";
                }
            }

            // 蜂鸣
            if (err == 0)
            {
                // 蜂鸣
                _t57m1.get_Buzzer57M1(20);
                if (!apiFlag)
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_write_success", "");
                    }
                }
            }

            // 关闭设备
            if (err != 10000)
            {
                // The link is closed whenever it was opened, that is for every code except 10000.
                // The return value is discarded.
                int c = _t57m1.CloseUSB57M1;
            }

            // 上报发卡情况
            JObject data = new JObject();
            // The report carries the old data, the read-back data and errorNo: 0 for success,
            // 10000 when no link, 10001 when no card, 10002 for a write failure. It is sent on a
            // background thread so socket I/O does not hold up this command, and IsBackground
            // stops that thread from keeping the process alive.
            data["type"] = "report_issue_rf";
            data["serialNum"] = args["serialNum"];
            data["communityId"] = args["communityId"];
            data["oldCardData"] = read_card_first;
            data["cardData"] = read_card_second;
            data["error"] = err != 0;
            data["errorNo"] = err;
            if (apiFlag) {
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            new Thread(report) { IsBackground = true }.Start(data);

            // 返回
            if (err != 0)
            {
                return false;
            }
            return true;
        }

        // 发卡qrm1
        public bool issue_rfcard_qrm1(IssueRFCard_Handler write_card, JObject args)
        {
            // 参数
            string read_card_first = "";
            // This is the same issue flow as t57m1 without virtual-card support. Reads go through
            // qrm1ReadCard, which retries once when the COM call throws and returns empty on a
            // second failure.
            string read_card_second = "";
            bool apiFlag = false;
            if (args.Property("apiFlag") != null)
            {
                apiFlag = true;
            }

            // 过程
            int err = 0;
            // 开通信接口
            if (err == 0 && _qrm1.OpenUSBQRM1 != 0)
            {
                err = 10000;
                if (!apiFlag)
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_not_connect", "");
                    }
                }
            }

            if (err == 0)
            {
                // 读卡
                read_card_first = qrm1ReadCard();
                if (string.IsNullOrEmpty(read_card_first))
                {
                    err = 10001;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_unknown_card", "");
                        }
                    }
                }
            }

            if (err == 0)
            {
                // 发卡
                if (write_card(args["cardData"].ToString()) != 0)
                {
                    // The write-failure message is raised here. The read-back check below runs
                    // only while err is still 0, so a failure produces one message rather than
                    // two.
                    err = 10002;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_write_error", "");
                        }
                    }
                }
                read_card_second = qrm1ReadCard();
                if (string.IsNullOrEmpty(read_card_second))
                {
                    Thread.Sleep(500);
                    read_card_second = qrm1ReadCard();
                }
                if (err == 0 && (string.IsNullOrEmpty(read_card_second) || read_card_second.IndexOf("|T15|") != -1))
                {
                    err = 10002;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_write_error", "");
                        }
                    }
                }
            }

            // 蜂鸣
            if (err == 0)
            {
                // 蜂鸣
                _qrm1.get_BuzzerQRM1(20);
                if (!apiFlag)
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_write_success", "");
                    }
                }
            }

            // 关闭设备
            if (err != 10000)
            {
                int c = _qrm1.CloseUSBQRM1;
            }

            // 上报发卡情况
            JObject data = new JObject();
            data["type"] = "report_issue_rf";
            data["serialNum"] = args["serialNum"];
            data["communityId"] = args["communityId"];
            data["oldCardData"] = read_card_first;
            data["cardData"] = read_card_second;
            data["error"] = err != 0;
            data["errorNo"] = err;
            if (apiFlag)
            {
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            new Thread(report) { IsBackground = true }.Start(data);

            // 返回
            if (err != 0)
            {
                return false;
            }
            return true;
        }
        #endregion

        #region bluetooth
        // 发卡蓝牙
        private bool issue_bluetooth_card(JObject args)
        {
            // 参数
            string read_card_first = "";
            string read_card_second = "";
            string read_card_three = "";
            // Bluetooth error codes are built from the helper's code n: 20000 when the connection
            // fails, 22000+n for a read, 21000+n for a write, 23000+n for the verify write.
            // Example: a read failing with 21 gives 22021 and the message "Package length error".
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            int err_id_error = 0;
            bool apiFlag = false;
            if (args.Property("apiFlag") != null)
            {
                apiFlag = true;
            }

            // 过程
            int err = 0;
            // 连接设备
            if (err == 0 && !bt_com.Connect(args["mac"].ToString()))
            {
                err = 20000;
                if (!apiFlag)
                {
                    if (OnInfo != null)
                    {
                        OnInfo("sender_connect_error", "");
                    }
                }
                // A failed connection returns at once, so no report is sent and CloseCom is not
                // called on this path.
                return false;
            }

            // 读取卡片数据
            if (err == 0)
            {
                // The first read captures the card's prior contents for oldCardData, using the
                // device command the server supplies.
                err_id_error = bt_com.GetCardString(args["readCommand"].ToString(), ref read_card_first);
                if (err_id_error != 0)
                {
                    err = 22000 + err_id_error;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("sender_read_error", getErrorMsg(err_id_error));
                        }
                    }
                }
            }

            // 写入卡片数据
            if (err == 0)
            {
                err_id_error = bt_com.SendCardString(args["cardData"].ToString(), ref read_card_second);
                if (err_id_error != 0)
                {
                    err = 21000 + err_id_error;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_write_error", getErrorMsg(err_id_error));
                        }
                    }
                }
            }

            // 双写写入数据
            if (err == 0 && args.Property("verifyWriteCmd") != null)
            {
                // The optional verify write reuses read_card_second, so verifyData holds the reply
                // to the last write command that ran.
                err_id_error = bt_com.SendCardString(args["verifyWriteCmd"].ToString(), ref read_card_second);
                if (err_id_error != 0)
                {
                    err = 23000 + err_id_error;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_write_error", getErrorMsg(err_id_error));
                        }
                    }
                }
            }

            // 读取卡片数据
            if (err == 0)
            {
                // The final read with the same command gives the card's new contents, which are
                // reported as cardData.
                err_id_error = bt_com.GetCardString(args["readCommand"].ToString(), ref read_card_three);
                if (err_id_error != 0)
                {
                    err = 22000 + err_id_error;
                    if (!apiFlag)
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("sender_read_error", getErrorMsg(err_id_error));
                        }
                    }
                }
            }

            // 成功
            if (err == 0 && !apiFlag)
            {
                if (OnInfo != null)
                {
                    OnInfo("issue_write_success", "");
                }
            }

            // 关闭设备
            if (err == 0)
            {
                // The port is closed here only when every step succeeded.
                bt_com.CloseCom(true);
                Common.Debug("close serial after issue_bluetooth_card");
            }

            // 上报操作结果
            JObject msg = new JObject();
            // The report includes the reader's mac, so the server can tell which Bluetooth encoder
            // handled the request.
            msg["type"] = "report_issue_bluetooth";
            msg["serialNum"] = args["serialNum"].ToString();
            msg["communityId"] = args["communityId"].ToString();
            msg["mac"] = args["mac"].ToString();
            msg["oldCardData"] = read_card_first;
            msg["verifyData"] = read_card_second;
            msg["cardData"] = read_card_three;
            msg["error"] = err != 0;
            msg["errorNo"] = err;
            if (apiFlag)
            {
                msg["apiFlag"] = args["apiFlag"].ToString();
            }
            new Thread(report) { IsBackground = true }.Start(msg);

            // 返回
            if (err != 0)
            {
                return false;
            }
            return true;
        }

        // 设备初始化
        private bool device_init(string type, JObject args)
        {
            // type is "sender" or "encipher" from Process and builds the OnInfo keys, such as
            // sender_bind_error. This routine does not check apiFlag, so messages are always
            // raised.
            Common.Debug(args.ToString());
            // 连接
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            if (!bt_com.Connect(args["mac"].ToString()))
            {
                if (OnInfo != null)
                {
                    OnInfo(type + "_connect_error", "");
                }
                return false;
            }

            // 发送绑定指令
            string read_card_first = "";
            int err_id_error = bt_com.SendCardString(args["cardString"].ToString(), ref read_card_first);
            if (err_id_error != 0)
            {
                // On a failed bind the port is closed before the error is shown. On success it is
                // closed both before and after the report thread starts.
                bt_com.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo(type + "_bind_error", getErrorMsg(err_id_error));
                }
                return false;
            }
            bt_com.CloseCom(true);

            // 绑定成功
            JObject data = new JObject();
            data["type"] = "report_bind_" + type;
            data["mac"] = args["mac"].ToString();
            new Thread(report) { IsBackground = true }.Start(data);
            bt_com.CloseCom(true);

            // 提示绑定成功
            if (OnInfo != null)
            {
                OnInfo(type + "_bind_success", "");
            }
            return true;
        }

        // 本地加密
        private bool encipher_encrypt(JObject args)
        {
            // Same connect–send–report flow as device_init, with fixed encipher message keys; the
            // device reply in read_card_first is not reported.
            Common.Debug(args.ToString());
            // 连接
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            if (!bt_com.Connect(args["mac"].ToString()))
            {
                if (OnInfo != null)
                {
                    OnInfo("encipher_connect_error", "");
                }
                return false;
            }

            // 发送加密指令
            string read_card_first = "";
            int err_id_error = bt_com.SendCardString(args["cardString"].ToString(), ref read_card_first);
            if (err_id_error != 0)
            {
                bt_com.CloseCom(true);
                if (OnInfo != null)
                {
                    OnInfo("encipher_encrypt_error", getErrorMsg(err_id_error));
                }
                return false;
            }

            // 加密成功
            JObject data = new JObject();
            data["type"] = "report_encipher_encrypt";
            data["mac"] = args["mac"].ToString();
            new Thread(report) { IsBackground = true }.Start(data);
            bt_com.CloseCom(true);

            // 提示加密成功
            if (OnInfo != null)
            {
                OnInfo("encipher_encrypt_success", "");
            }
            return true;
        }

        // 读取蓝牙读写器卡片
        private bool read_btcard(JObject args)
        {
            // 回传数据
            JObject data = new JObject();
            // The result starts as a failure (error true, errorNo 1) and is overwritten only on
            // full success. With apiFlag, errorNo is replaced by 20000 or 22000+n; without it,
            // errorNo stays 1 and OnInfo shows the reason.
            data["type"] = "report_read_card";
            data["webId"] = args["webId"].ToString();
            data["isCancel"] = args["isCancel"];
            data["mac"] = args["mac"].ToString();
            bool apiFlag = false;
            if (args.Property("apiFlag") != null)
            {
                apiFlag = true;
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            data["cardData"] = "";
            data["verifyData"] = "";
            data["error"] = true;
            data["errorNo"] = 1;


            // 过程
            bool suc = false;
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            if (bt_com.Connect(args["mac"].ToString()))
            {
                // 读取卡片
                string card_num = "";
                // Reading takes two exchanges: deviceCommand fetches the card data, then
                // verifyReadCmd is sent and its reply becomes verifyData. Both must succeed for
                // suc to be true.
                int err_id_err = bt_com.GetCardString(args["deviceCommand"].ToString(), ref card_num);
                if (err_id_err == 0)
                {
                    data["cardData"] = card_num;

                    // 检验数据
                    string card_verify = "";
                    err_id_err = bt_com.SendCardString(args["verifyReadCmd"].ToString(), ref card_verify);
                    if (err_id_err == 0)
                    {
                        data["verifyData"] = card_verify;
                        data["error"] = false;
                        data["errorNo"] = 0;
                        suc = true;
                    }
                    else
                    {
                        if (apiFlag)
                        {
                            // A failed verify read is coded 22000+n, the same range as a failed
                            // card read, so errorNo alone does not tell the two apart.
                            data["errorNo"] = 22000 + err_id_err;
                        }
                        else
                        {
                            if (OnInfo != null)
                            {
                                OnInfo("sender_read_error", getErrorMsg(err_id_err));
                            }
                        }
                    }
                }
                else
                {
                    if (apiFlag)
                    {
                        data["errorNo"] = 22000 + err_id_err;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("sender_read_error", getErrorMsg(err_id_err));
                        }
                    }
                }
                // 断开设备
                bt_com.CloseCom(true);
                Common.Debug("close serial after read_btcard");
            }
            else
            {
                if (apiFlag)
                {
                    data["errorNo"] = 20000;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("sender_connect_error", "");
                    }
                }
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(data);
            return suc;
        }

        // 读取记录型RF卡
        private bool read_rfrecord(JObject args)
        {
            // 回传数据
            JObject data = new JObject();
            // The record report has no error fields, and apiFlag is not checked. A failure shows
            // up to the server as empty cardData or recordData, and locally as an OnInfo message.
            data["type"] = "report_read_rfrecord";
            data["webId"] = args["webId"].ToString();
            data["mac"] = args["mac"].ToString();
            data["communityId"] = args["communityId"].ToString();
            data["cardData"] = "";
            data["recordData"] = "";

            // 过程
            bool suc = false;
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            if (bt_com.Connect(args["mac"].ToString()))
            {
                // 读取卡片
                string card_num = "";
                int err_id_err = bt_com.GetCardString(args["readCardCommand"].ToString(), ref card_num);
                if (err_id_err == 0)
                {
                    data["cardData"] = card_num;

                    // 读取记录
                    string read_data = "";
                    // The record read runs only after the card read succeeded, so recordData is
                    // never filled without cardData.
                    err_id_err = bt_com.GetRecordString(args["readRecordCommand"].ToString(), ref read_data);
                    if (err_id_err == 0)
                    {
                        data["recordData"] = read_data;
                        suc = true;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("sender_read_error", getErrorMsg(err_id_err));
                        }
                    }
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("sender_read_error", getErrorMsg(err_id_err));
                    }
                }
                // 断开设备
                bt_com.CloseCom(true);
                Common.Debug("close serial after read_rfrecord");
            }
            else
            {
                if (OnInfo != null)
                {
                    OnInfo("sender_connect_error", "");
                }
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(data);
            return suc;
        }

        // 清除蓝牙读写器卡片
        private bool clear_btcard(JObject args)
        {
            // 回传数据
            JObject data = new JObject();
            data["type"] = "report_clear_card";
            bool apiFlag = false;
            if (args != null && args.Property("apiFlag") != null)
            {
                apiFlag = true;
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            // The result starts as a failure. A failed clear command becomes 21000+n and a failed
            // connection 20000, each only with apiFlag.
            data["error"] = true;
            data["errorNo"] = 1;

            // 过程
            bool suc = false;
            BluetoothComHelp bt_com = BluetoothComHelp.Instance;
            if (bt_com.Connect(args["mac"].ToString()))
            {
                // 清除卡片
                string card_num = "";
                // The clear is a single device command sent as a write; the device's reply in
                // card_num is not reported.
                int err_id_err = bt_com.SendCardString(args["deviceCommand"].ToString(), ref card_num);
                if (err_id_err == 0)
                {
                    data["error"] = false;
                    if (apiFlag)
                    {
                        data["errorNo"] = 0;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("clear_card_success", "");
                        }
                    }
                    suc = true;
                }
                else
                {
                    if (apiFlag)
                    {
                        // CloseCom runs below whether or not the connection succeeded.
                        data["errorNo"] = 21000 + err_id_err;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("clear_card_error", getErrorMsg(err_id_err));
                        }
                    }
                }
            }
            else
            {
                if (apiFlag)
                {
                    data["errorNo"] = 20000;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("sender_connect_error", "");
                    }
                }
            }

            // 断开设备
            bt_com.CloseCom(true);

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(data);
            return suc;
        }
        #endregion


        #region 57m1
        // 读取卡片数据
        public bool read_rfcard_t57m1(JObject data)
        {
            // In virtual mode the stored data is reported as a successful read without opening the
            // device, and it is not cleared, so every read returns it until it is replaced.
            if (virtual_card_t57m1 != "")
            {
                // 回传数据
                JObject data_res = new JObject();
                data_res["type"] = "report_read_card";
                data_res["webId"] = data["webId"].ToString();
                data_res["isCancel"] = data["isCancel"];
                if (data.Property("apiFlag") != null)
                {
                    data_res["apiFlag"] = data["apiFlag"].ToString();
                }
                if (OnInfo != null)
                {
                    OnInfo("onReadSuccessCard", "");
                }
                data_res["cardData"] = virtual_card_t57m1;
                data_res["error"] = false;
                data_res["errorNo"] = 0;
                new Thread(report) { IsBackground = true }.Start(data_res);
                return true;
            }
            else
            {
                // 回传数据
                JObject data_res = new JObject();
                data_res["type"] = "report_read_card";
                data_res["webId"] = data["webId"].ToString();
                data_res["isCancel"] = data["isCancel"];
                bool apiFlag = false;
                if (data.Property("apiFlag") != null)
                {
                    apiFlag = true;
                    data_res["apiFlag"] = data["apiFlag"].ToString();
                }
                data_res["cardData"] = "";
                data_res["error"] = true;
                data_res["errorNo"] = 1;
                data_res["mac"] = "";


                // 过程
                bool suc = false;
                // On success the reader beeps and the USB link is closed. The link is closed only
                // in that branch; a missing card leaves this method without the close call.
                if (_t57m1.OpenUSB57M1 == 0)
                {
                    // 读取卡片
                    string card_data = _t57m1.ReadCard57M1;
                    if (!string.IsNullOrEmpty(card_data))
                    {
                        // 发声
                        _t57m1.get_Buzzer57M1(20);
                        int c = _t57m1.CloseUSB57M1;

                        data_res["cardData"] = card_data;
                        data_res["error"] = false;
                        data_res["errorNo"] = 0;
                        suc = true;
                    }
                    else
                    {
                        if (apiFlag)
                        {
                            data_res["errorNo"] = 10001;
                        }
                        else
                        {
                            if (OnInfo != null)
                            {
                                OnInfo("issue_error_unknown_card", "");
                            }
                        }
                    }
                }
                else
                {
                    if (apiFlag)
                    {
                        data_res["errorNo"] = 10000;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_not_connect", "");
                        }
                    }
                }

                // 上报结果
                new Thread(report) { IsBackground = true }.Start(data_res);
                return suc;
            }

        }

        // 清除卡片
        public bool clear_rfcard_t57m1(JObject args)
        {
            // 回传数据
            JObject data = new JObject();
            data["type"] = "report_clear_card";
            bool apiFlag = false;
            if (args != null && args.Property("apiFlag") != null)
            {
                apiFlag = true;
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            data["error"] = true;
            data["errorNo"] = 1;

            // 过程
            bool suc = false;
            if (_t57m1.OpenUSB57M1 == 0)
            {
                // Success depends only on this pre-read finding a card. The EraseCard57M1 result
                // is stored in err and not consulted when the report is built.
                if (!string.IsNullOrEmpty(_t57m1.ReadCard57M1))
                {
                    // 清除
                    int err = _t57m1.EraseCard57M1;

                    // 发声
                    _t57m1.get_Buzzer57M1(20);

                    int c = _t57m1.CloseUSB57M1;

                    data["error"] = false;
                    if (apiFlag)
                    {
                        data["errorNo"] = 0;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("clear_card_success", "");
                        }
                    }
                    suc = true;
                }
                else
                {
                    if (apiFlag)
                    {
                        data["errorNo"] = 10001;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_unknown_card", "");
                        }
                    }
                }
            }
            else
            {
                if (apiFlag)
                {
                    data["errorNo"] = 10000;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_not_connect", "");
                    }
                }
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(data);
            return suc;
        }
        #endregion

        #region QRM1
        // 读取卡片数据
        public bool read_rfcard_qrm1(JObject data)
        {
            // Same as the t57m1 read, except that the USB link is closed after any successful
            // open, including when no card was read.
            if (virtual_card_qrm1 != "")
            {
                // 回传数据
                JObject data_res = new JObject();
                data_res["type"] = "report_read_card";
                data_res["webId"] = data["webId"].ToString();
                data_res["isCancel"] = data["isCancel"];
                if (data.Property("apiFlag") != null)
                {
                    data_res["apiFlag"] = data["apiFlag"].ToString();
                }
                if (OnInfo != null)
                {
                    OnInfo("onReadSuccessCard", "");
                }
                data_res["cardData"] = virtual_card_qrm1;
                data_res["error"] = false;
                data_res["errorNo"] = 0;
                new Thread(report) { IsBackground = true }.Start(data_res);
                return true;
            }
            else
            {
                // 回传数据
                JObject data_res = new JObject();
                data_res["type"] = "report_read_card";
                data_res["webId"] = data["webId"].ToString();
                data_res["isCancel"] = data["isCancel"];
                bool apiFlag = false;
                if (data.Property("apiFlag") != null)
                {
                    apiFlag = true;
                    data_res["apiFlag"] = data["apiFlag"].ToString();
                }
                data_res["cardData"] = "";
                data_res["error"] = true;
                data_res["errorNo"] = 1;
                data_res["mac"] = "";


                // 过程
                bool suc = false;
                if (_qrm1.OpenUSBQRM1 == 0)
                {
                    // 读取卡片
                    string card_data = qrm1ReadCard();
                    if (!string.IsNullOrEmpty(card_data))
                    {
                        // 发声
                        _qrm1.get_BuzzerQRM1(20);

                        data_res["cardData"] = card_data;
                        data_res["error"] = false;
                        data_res["errorNo"] = 0;
                        suc = true;
                    }
                    else
                    {
                        if (apiFlag)
                        {
                            data_res["errorNo"] = 10001;
                        }
                        else
                        {
                            if (OnInfo != null)
                            {
                                OnInfo("issue_error_unknown_card", "");
                            }
                        }
                    }
                    // This close sits outside the card check, so it runs after every successful
                    // open.
                    int c = _qrm1.CloseUSBQRM1;
                }
                else
                {
                    if (apiFlag)
                    {
                        data_res["errorNo"] = 10000;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_not_connect", "");
                        }
                    }
                }

                // 上报结果
                new Thread(report) { IsBackground = true }.Start(data_res);
                return suc;
            }

        }

        // 清除卡片
        public bool clear_rfcard_qrm1(JObject args)
        {
            // 回传数据
            JObject data = new JObject();
            data["type"] = "report_clear_card";
            bool apiFlag = false;
            if (args != null && args.Property("apiFlag") != null)
            {
                apiFlag = true;
                data["apiFlag"] = args["apiFlag"].ToString();
            }
            data["error"] = true;
            data["errorNo"] = 1;

            // 过程
            bool suc = false;
            if (_qrm1.OpenUSBQRM1 == 0)
            {
                // A card must be readable before the erase. As with t57m1, success is decided by
                // this read and not by the erase result.
                if (!string.IsNullOrEmpty(qrm1ReadCard())) {
                    // 清除
                    int err = _qrm1.EraseCardQRM1;

                    // 发声
                    _qrm1.get_BuzzerQRM1(20);
                    int c = _qrm1.CloseUSBQRM1;

                    data["error"] = false;
                    if (apiFlag)
                    {
                        data["errorNo"] = 0;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("clear_card_success", "");
                        }
                    }
                    suc = true;
                }
                else
                {
                    if (apiFlag)
                    {
                        data["errorNo"] = 10001;
                    }
                    else
                    {
                        if (OnInfo != null)
                        {
                            OnInfo("issue_error_unknown_card", "");
                        }
                    }
                }
            }
            else
            {
                if (apiFlag)
                {
                    data["errorNo"] = 10000;
                }
                else
                {
                    if (OnInfo != null)
                    {
                        OnInfo("issue_error_not_connect", "");
                    }
                }
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(data);
            return suc;
        }
        #endregion

        #region v9 encryption
        // V9卡加密
        private bool v9card_encrypt(JObject data)
        {
            // A missing brandId returns false without any report. After that, each failed step
            // reports one of codes 1–7 in order, and code 0 marks success.
            if (data["brandId"] == null)
            {
                return false;
            }
            int brand_id = data["brandId"].ToObject<int>();
            // The brand check runs first, so an unsupported brand is rejected before any USB
            // access.
            if (!IssuerV9Lib.isBrandSupport(brand_id))
            {
                reportResult(data, "report_v9card_encrypt", 1, "v9enc_brand_not_support");
                return false;
            }
            if (IssuerV9Lib.InitializeUSB(1) != 0)
            {
                reportResult(data, "report_v9card_encrypt", 2, "v9enc_issuer_connect_failed");
                return false;
            }
            // 获取发卡器handle
            IssuerV9Generic v9_issuer = get_v9issuer_handle();
            // A null handle means the card type read from the issuer matched neither known list in
            // get_v9issuer_handle.
            if (v9_issuer == null)
            {
                reportResult(data, "report_v9card_encrypt", 3, "v9enc_issuer_not_support");
                return false;
            }
            if (!v9_issuer.readCard())
            {
                reportResult(data, "report_v9card_encrypt", 4, "v9enc_readcard_error");
                return false;
            }
            if (v9_issuer.IsNoCard())
            {
                reportResult(data, "report_v9card_encrypt", 5, "v9enc_no_card_found");
                return false;
            }
            // A card that already passes verification is refused with code 6 rather than encrypted
            // again.
            if (v9_issuer.IsCardVerified())
            {
                reportResult(data, "report_v9card_encrypt", 6, "v9enc_card_encrypted");
                return false;
            }
            if (!v9_issuer.CardEncrypt(brand_id))
            {
                reportResult(data, "report_v9card_encrypt", 7, "v9enc_card_encrypt_failed");
                return false;
            }
            reportResult(data, "report_v9card_encrypt", 0, "v9enc_card_encrypt_success");
            return true;
        }
        // V9卡解密
        private bool v9card_decrypt(JObject data)
        {
            if (data["brandId"] == null)
            {
                return false;
            }
            int brand_id = data["brandId"].ToObject<int>();
            if (!IssuerV9Lib.isBrandSupport(brand_id))
            {
                reportResult(data, "report_v9card_decrypt", 1, "v9enc_brand_not_support");
                return false;
            }
            if (IssuerV9Lib.InitializeUSB(1) != 0)
            {
                reportResult(data, "report_v9card_decrypt", 2, "v9enc_issuer_connect_failed");
                return false;
            }
            // 获取发卡器handle
            IssuerV9Generic v9_issuer = get_v9issuer_handle();
            if (v9_issuer == null)
            {
                reportResult(data, "report_v9card_decrypt", 3, "v9enc_issuer_not_support");
                return false;
            }
            if (!v9_issuer.readCard())
            {
                reportResult(data, "report_v9card_decrypt", 4, "v9enc_readcard_error");
                return false;
            }
            if (v9_issuer.IsNoCard())
            {
                reportResult(data, "report_v9card_decrypt", 5, "v9enc_no_card_found");
                return false;
            }
            // The mirror of the encrypt check: a card that is not encrypted is refused with code
            // 6.
            if (v9_issuer.IsCardUnEncrypted())
            {
                reportResult(data, "report_v9card_decrypt", 6, "v9enc_card_decrypted");
                return false;
            }
            if (!v9_issuer.CardDecrypt(brand_id))
            {
                reportResult(data, "report_v9card_decrypt", 7, "v9enc_card_decrypt_failed");
                return false;
            }
            reportResult(data, "report_v9card_decrypt", 0, "v9enc_card_decrypt_success");
            return true;
        }
        // 上报加解密结果
        private void reportResult(JObject data, string cmd, int code = 0, string tip = null)
        {
            // The incoming request object itself is updated and sent back, so request fields such
            // as webId and brandId go out with the result.
            bool apiFlag = (data.Property("apiFlag") != null);
            data["type"] = cmd;
            data["error"] = (code != 0);
            data["errorNo"] = code;
            new Thread(report) { IsBackground = true }.Start(data);
            if (tip != null && !apiFlag)
            {
                OnInfo?.Invoke(tip, "");
            }
        }
        #endregion

        #region idcard read
        // 读取身份证
        private bool read_idcard(JObject data)
        {
            // Description
            JObject res_data = new JObject();
            res_data["type"] = "report_read_idcard";
            res_data["webId"] = data["webId"].ToString();
            if (data.Property("apiFlag") != null)
            {
                res_data["apiFlag"] = data["apiFlag"].ToString();
            }
            // cardData stays null until CVRUtil succeeds. On failure errorNo takes the error
            // number that CVRUtil returns through err_no.
            res_data["cardData"] = null;
            res_data["error"] = true;
            res_data["errorNo"] = 1;

            // Get Idcard with remote
            JObject id_card_info = new JObject();
            int err_no = 0;
            bool suc = CVRUtil.getIdcardInfo(ref id_card_info, ref err_no);
            if (suc)
            {
                res_data["cardData"] = id_card_info;
                res_data["error"] = false;
                res_data["errorNo"] = 0;
            }
            else
            {
                res_data["errorNo"] = err_no;
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(res_data);
            return suc;
        }
        #endregion

        // 连接socket上报
        private void report(object data)
        {
            // Runs as a Thread start routine, which is why it takes object; each caller passes a
            // JObject.
            SocketHelp.Instance.Report((JObject)data);
        }

        // 获取二维码位图
        private Bitmap get_qrcode(string data)
        {
            // card_data is hex text. Spaces are removed and each pair of digits becomes one byte.
            // Example: "0A 1B" becomes "0A1B", giving the bytes 0x0A and 0x1B. An odd trailing
            // digit is dropped by the integer division, and a non-hex pair throws FormatException.
            data = data.Replace(" ", "");//去半角空格
            int str_length = data.Length / 2;
            byte[] data_bytes = new byte[str_length];
            for (int i = 0; i < str_length; i++)
            {
                data_bytes[i] = Convert.ToByte(data.Substring(2 * i, 2), 16);
            }

            // ISO-8859-1 maps each byte value 0–255 to the character with the same code, so the
            // encoder receives the bytes unchanged. Error correction level L is the lowest level.
            var qrcode = new QrEncoder(ErrorCorrectionLevel.L).Encode(System.Text.Encoding.GetEncoding("iso-8859-1").GetString(data_bytes));
            // Individual modules are drawn with 10 pixels per module and have no border.
            GraphicsRenderer renderer = new GraphicsRenderer(
                new FixedModuleSize(10, QuietZoneModules.Zero),
                Brushes.Black,
                Brushes.White
            );

            // With 10 pixels per module and no quiet zone, the side length is the module count
            // times 10; a 25-module matrix gives a 250×250 bitmap. The caller owns and disposes
            // the bitmap.
            DrawingSize sz = renderer.SizeCalculator.GetSize(qrcode.Matrix.Width);
            Bitmap bmpReturn = new Bitmap(sz.CodeWidth, sz.CodeWidth);
            using (Graphics g = Graphics.FromImage(bmpReturn))
            {
                renderer.Draw(g, qrcode.Matrix, new Point(0, 0));
            }

            return bmpReturn;
        }

        // 获取v9发卡器handle
        private IssuerV9Generic get_v9issuer_handle(bool connect = false)
        {
            // Both callers in this class initialise USB themselves and call this without connect.
            if (connect)
            {
                IssuerV9Lib.InitializeUSB(1);
            }

            // IniCard fills a 128-byte buffer. The four ASCII characters starting at index 38 pick
            // the class. The two lists have no code in common, and any other value returns null.
            byte[] rec = new byte[128];
            IssuerV9Lib.IniCard(1, 2, rec);
            string[] cards_t57 = { "726F", "4932" };
            string[] cards_m1 = { "4D39" };
            string card_str = System.Text.Encoding.ASCII.GetString(rec).Substring(38, 4);

            IssuerV9Generic result = null;
            if (cards_m1.Contains(card_str))
            {
                result = new IssuerV9M1();
            }
            if (cards_t57.Contains(card_str))
            {
                result = new IssuerV9T57();
            }
            return result;
        }

        /// <summary>
        /// 带读写器4.0，读写器信息获取
        /// </summary>
        /// <param name="data"></param>
        public bool get_rf_sender_info(JObject data)
        {

            // 初始化回传info
            JObject result = new JObject();
            // The result is preset as a failure with -1 values and is filled in only if all three
            // values parse.
            result["type"] = "report_rf_sender_info";                                    // 类型
            result["webId"] = data["webId"].ToString();                                  // webId
            result["communityId"] = data["communityId"].ToString();                      // communityId
            result["dllVersion"] = "";
            result["brandNo"] = -1;
            result["agencyNo"] = -1;
            result["hotelSign"] = -1;
            result["error"] = true;

            bool suc = false;

            // 确定读写器是否在线
            try
            {
                // Opening and closing the 57M1 link only checks that the reader responds. An
                // exception shows a message box, is logged, and the lookup carries on.
                int errno = _t57m1.OpenUSB57M1;
                errno = _t57m1.CloseUSB57M1;
            }
            catch (Exception ex)
            {
                MessageBox.Show("v9 com err");
                Common.LogWrite(ex.ToString(), true);
            }
            // 初始化设备
            rf_InitializeUSB(1);

            // 蜂鸣
            rf_Buzzer(1, 5);

            // Three 100-byte unmanaged buffers receive the native strings. They are copied into
            // managed strings and then freed.
            IntPtr dll_version = Marshal.AllocHGlobal(100);
            IntPtr ini_card_data = Marshal.AllocHGlobal(100);
            IntPtr rf_card_data = Marshal.AllocHGlobal(100);
            rf_GetDLLVersion(dll_version);
            rf_IniCard(1,2, ini_card_data);
            rf_ReadCard(1, rf_card_data);
            string str_dll_version = Marshal.PtrToStringAnsi(dll_version);
            string str_ini_card_data = Marshal.PtrToStringAnsi(ini_card_data);
            string str_rf_card_data = Marshal.PtrToStringAnsi(rf_card_data);

            Common.Debug(str_ini_card_data);
            Common.Debug(str_rf_card_data);

            Marshal.FreeHGlobal(dll_version);
            Marshal.FreeHGlobal(ini_card_data);
            Marshal.FreeHGlobal(rf_card_data);

            result["dllVersion"] = str_dll_version;

            int brand_no=-1;
            int agency_no=-1;
            int hotel_sign=-1;


            // The length check covers the Substring(10, 2) call. The brand number is the two hex
            // digits at index 10–11; for example "3A" gives 58.
            if (str_ini_card_data.Length > 12 && str_ini_card_data.Substring(0, 6) == "552101")
            {
                brand_no = Convert.ToInt32(str_ini_card_data.Substring(10, 2), 16);
                if (brand_no < 0 || brand_no > 255) { OnInfo?.Invoke("rf_readinfo_parse_error", ""); }
            }
            else
            {
                OnInfo?.Invoke("rf_readinfo_sender_error", "");
            }

            // The length check covers Substring(10, 4). The agency is the hex pair at index 8–9,
            // and the hotel sign is the four hex digits at index 10–13.
            if (str_rf_card_data.Length > 14 && str_rf_card_data.Substring(0, 6) == "551501")
            {
                agency_no = Convert.ToInt32(str_rf_card_data.Substring(8, 2), 16);
                if (agency_no < 0 || agency_no > 255) { OnInfo?.Invoke("rf_readinfo_parse_error", ""); }
                // Masking with 16383 keeps the low 14 bits; for example C123 hex is 49443, and
                // 49443 & 16383 = 291. Convert.ToInt32 throws FormatException on non-hex text, and
                // that is not caught here.
                hotel_sign = Convert.ToInt32(str_rf_card_data.Substring(10, 4), 16) & 16383;
                if (hotel_sign < 0 || hotel_sign > 16383) { OnInfo?.Invoke("rf_readinfo_parse_error", ""); }
            }
            else
            {
                OnInfo?.Invoke("rf_readinfo_card_error", "");
            }

            // The values are published only when all three are in range. Otherwise the preset -1
            // values and error true are reported.
            if (brand_no >= 0 && brand_no <= 255 && agency_no >= 0 && agency_no <= 255 && hotel_sign>=0 && hotel_sign<=16383)
            {
                result["brandNo"] = brand_no;
                result["agencyNo"] = agency_no;
                result["hotelSign"] = hotel_sign;
                result["error"] = false;
                suc = true;
            }

            // 上报结果
            new Thread(report) { IsBackground = true }.Start(result);

            return suc;
        }

        /// <summary>
        /// 读取qrm1的卡
        /// </summary>
        private string qrm1ReadCard()
        {
            // The read is retried once if the COM call throws. If both attempts fail it returns an
            // empty string, which callers treat as no card.
            string card_data = "";
            try
            {
                card_data = _qrm1.ReadCardQRM1;
            }
            catch
            {
                Common.LogWrite("qrm1 read card exception", true);
                try
                {
                    card_data = _qrm1.ReadCardQRM1;
                }
                catch
                {
                    Common.LogWrite("qrm1 read card exception after retry", true);
                }
            }
            return card_data;
        }

        /// <summary>
        /// 读取qrm1的卡错误码
        /// </summary>
        private int qrm1ReadCardErrNo()
        {
            int err_no = -1;
            try
            {
                string dat = _qrm1.get_ReadCardQRM1_New("");
                // A reply that does not begin with "#" yields -1.
                if (dat.Substring(0, 1) != "#")
                {
                    return err_no;
                }
                // The error number is the text between "#" and the first "|"; for example
                // "#12|..." gives 12. An empty reply or non-numeric text throws, which is caught,
                // and the result is -1.
                err_no = int.Parse(dat.Substring(1).Split('|')[0]);
            }
            catch
            {
                Common.LogWrite("qrm1 read card error no exception", true);
            }
            return err_no;
        }

        // 设置web根据语言
        private void setWebLang(JObject args)
        {
            // Both underscore and hyphen spellings are accepted. An unknown value or a missing
            // lang leaves the current language unchanged.
            if (args.Property("lang") != null)
            {
                switch (args["lang"].ToString())
                {
                    case "zh_cn":
                    case "zh-cn":
                        Lang.SetLang("zh-CN");
                        break;
                    case "zh_tw":
                    case "zh-tw":
                        Lang.SetLang("zh-TW");
                        break;
                    case "en_us":
                    case "en-us":
                        Lang.SetLang("en-US");
                        break;
                    case "ja_jp":
                    case "ja-jp":
                        Lang.SetLang("ja-JP");
                        break;

                }
            }
        }

        // 获取蓝牙读写器错误
        // 参考「蓝牙读写器通讯协议」
        private string getErrorMsg(int errNo)
        {
            // Maps the Bluetooth helper's error codes to text for OnInfo messages. Unlisted codes
            // come back as their digits; for example 2 gives "2".
            switch (errNo)
            {
                case 1:
                    return "Timeout or exception";
                case 21:
                    return "Package length error";
                case 22:
                    return "Package start error";
                case 23:
                    return "Data length error";
                case 24:
                    return "Package check error";
                case 3:
                    return "Unknown status";
                case 4:
                    return "0xEE";
                case 5:
                    return "0x0B";
                case 6:
                    return "0x0C";
                case 7:
                    return "0x0D";
                case 8:
                    return "0x0F";
                case 9:
                    return "0xFF";
                default:
                    return errNo.ToString();
            }
        }
    }
}
