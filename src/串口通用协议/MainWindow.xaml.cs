/*
 * Runs a WPF tool that talks to devices over a serial port with frames made of 0x55, two address
 * bytes, a function code, a sub-code or start register, a length, the payload bytes and a one-byte
 * additive checksum. A BackgroundWorker polls the port every 30 ms and gathers bytes into a
 * 256-byte buffer. When a poll finds nothing new, it passes the gathered bytes as one frame to the
 * UI thread through ReportProgress, where the frame is checked, logged and, for read replies,
 * decoded into status labels. Button clicks build control, setup and read frames from the address
 * boxes and write them. Each sent frame is logged and echoed into the send box, and that text
 * change recomputes the checksum shown beside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace 串口通用协议
{
    /// <summary>
    /// Carries one received frame from the worker thread to the UI: its arrival time as
    /// HH:mm:ss:fff text and a copy of its bytes.
    /// </summary>
    class RxData
    {
        public string stime;
        public byte[] data;

        /// <summary>
        /// Starts with empty values so a fresh instance has no null fields.
        /// </summary>
        public RxData()
        {
            stime = "";
            data = new byte[0];
        }

    }

    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened and closed by ser_StartOrStop, read on the worker thread and written from the UI
        /// handlers.
        /// </summary>
        SerialPort ser = new SerialPort();
        BackgroundWorker bgWorker = new BackgroundWorker();
        System.Timers.Timer timerOut = new System.Timers.Timer();
        /// <summary>
        /// Number of bytes gathered in rxBuf for the frame in progress; only ser_receive on the
        /// worker thread changes it, and it goes back to 0 after each frame is handed off.
        /// </summary>
        int rxBuf_count;
        RxData rxData = new RxData();
        /// <summary>
        /// Holds at most 256 bytes of one frame; once it is full, the next poll reads nothing and
        /// the bytes are flushed as a frame.
        /// </summary>
        byte[] rxBuf = new byte[256];

        /// <summary>
        /// InitializeComponent must come first because both helpers use named controls.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ui_init();
            config();
        }

        //UI初始化
        private void ui_init()
        {
            //串口
            string[] portNames = SerialPort.GetPortNames();
            // With no ports found, the app shows an error and asks to shut down.
            if (portNames.Length > 0)
            {
                foreach (string portName in portNames)
                {
                    cbb_port.Items.Add(portName);
                    cbb_port.SelectedIndex = 0;
                }
            }
            else
            {
                MessageBox.Show("没有发现串口设备！！", "ERROR");
                Application.Current.Shutdown();
            }
            //波特率
            string[] baudrate = {"9600",
                "19200",
                "38400",
                "115200"};
            // Baud rates are stored as strings; ser_StartOrStop parses the chosen one with
            // int.Parse.
            cbb_broud.ItemsSource = baudrate;
            cbb_broud.SelectedIndex = 0;
        }

        private void config()
        {
            // Progress reports carry frames to the UI; the worker starts at once and keeps
            // polling, doing nothing while the port is closed.
            bgWorker.WorkerReportsProgress = true;
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.DoWork += doWork_Handle;
            bgWorker.ProgressChanged += progressCharged_Handle;
            bgWorker.RunWorkerCompleted += RunWorkerCompleted_Handler;
            bgWorker.RunWorkerAsync();
            //鼠标松开事件
            slider_per.AddHandler(Slider.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler(this.Slider_per_MouseLeftButtonUp), true);
        }

        /// <summary>
        /// Hooked in config with handledEventsToo set to true, so it fires even when the Slider has
        /// already marked the mouse-up as handled; the percentage is sent only on release, not at
        /// every drag step.
        /// </summary>
        private void Slider_per_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The cast drops any fraction, e.g. 42.7 becomes 42.
            byte temp = (byte)slider_per.Value;
            rs485_per(temp);
        }


        private void RunWorkerCompleted_Handler(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// ReportProgress raises this on the thread that started the worker, here the UI thread, so
        /// receive_process can set controls directly.
        /// </summary>
        private void progressCharged_Handle(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            //e.UserState 回传过来的数据
            RxData recData = (RxData)e.UserState;
            receive_process(recData);
        }

        /// <summary>
        /// Loops until cancellation is requested, sleeping 30 ms between polls; that pause is the
        /// gap that ends a frame, since a poll with no new bytes flushes what was gathered.
        /// </summary>
        private void doWork_Handle(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (true)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                Thread.Sleep(30);//接收需要延时
                ser_receive();
            }
        }

        /// <summary>
        /// Each call either appends newly arrived bytes or, if none can be read, emits the gathered
        /// bytes as one frame. Example: 7 bytes arrive over two polls (4, then 3); the third poll
        /// sees 0 to read and reports a single 7-byte frame.
        /// </summary>
        private void ser_receive()
        {
            if (!ser.IsOpen)
            {
                return;
            }

            //读取数据到缓存buffer
            try
            {
                // Never asks for more than the room left in rxBuf; when the buffer is full this is
                // 0, so the frame is flushed.
                int temp = Math.Min(ser.BytesToRead, rxBuf.Length - rxBuf_count);
                if (temp > 0)
                {
                    byte[] buffer = new byte[temp];
                    int readCount = ser.Read(buffer, 0, temp);
                    // readCount may be smaller than the request, so only the bytes actually read
                    // are copied and counted.
                    Array.Copy(buffer, 0, rxBuf, rxBuf_count, readCount);
                    rxBuf_count += readCount;
                }
                else
                {
                    if (rxBuf_count > 0)
                    {
                        rxData = new RxData();
                        rxData.stime = DateTime.Now.ToString("HH:mm:ss:fff");
                        rxData.data = new byte[rxBuf_count];
                        Array.Copy(rxBuf, rxData.data, rxBuf_count);
                        // Each frame gets its own RxData, so a frame the UI has not yet handled
                        // keeps its own time and bytes.
                        bgWorker.ReportProgress(0, rxData);
                        // Resetting the count makes the next frame start at the beginning of the
                        // buffer.
                        rxBuf_count = 0;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Frames shorter than 5 bytes are dropped without logging. Otherwise the last byte must
        /// equal the byte sum of all earlier bytes; a frame that fails this is still logged, with
        /// an ASCII rendering added, but is not decoded.
        /// </summary>
        private void receive_process(RxData rd)
        {
            bool isPacket = true;
            byte[] data = rd.data;
            int len = data.Length;
            if (len < 5)
            {
                return;
            }
            if (tools.checksum(data, len - 1) != data[len - 1])
            {
                isPacket = false;
            }
            show_data(true, rd.stime, rd.data, isPacket);
            if (!isPacket)
            {
                return;
            }
            // The address bytes of a good frame are copied into the ID boxes, so later commands go
            // to the device that answered.
            int addr_l = data[1];
            int addr_h = data[2];
            tb_idl.Text = string.Format("{0:X2}", addr_l);
            tb_idh.Text = string.Format("{0:X2}", addr_h);
            // Only function 2 (a read reply) with at least one payload byte is decoded; byte 4 is
            // the first register number and byte 5 the stated count.
            if (data[3] == 2 && len > 6)
            {
                byte s_sub = data[4];
                byte data_len = data[5];
                // Limits the count to the payload bytes actually present: len minus 6 header bytes
                // and 1 checksum byte. Example: an 11-byte reply stating 4 registers gives min(4,
                // 4) = 4 and reads bytes 6 to 9; if it stated 8, still only 4 are read.
                int count = Math.Min(data_len, len - 7);
                for (byte index = 0; index < count; index++)
                {
                    byte val = data[6 + index];

                    // The register number is the start plus the offset; registers 0 to 3 (state,
                    // limit flags, position percent, angle) are shown and others are ignored.
                    switch (s_sub + index)
                    {
                        case 0:
                            if (val == 0)
                            {
                                lb_state.Content = "停止";
                            }
                            else if (val == 1)
                            {
                                lb_state.Content = "正在上行（打开）";
                            }
                            else if (val == 2)
                            {
                                lb_state.Content = "正在下行（闭合）";
                            }
                            break;
                        case 1:
                            // Bits 0, 1, 2 and 7 flag whether the up, down, third and total travel
                            // are set; e.g. 0x83 shows up, down and total as set.
                            string str_up = (val & 0x01) != 0 ? "set" : "no";
                            string str_dn = (val & 0x02) != 0 ? "set" : "no";
                            string str_f3 = (val & 0x04) != 0 ? "set" : "no";
                            string str_all = (val & 0x80) != 0 ? "set" : "no";
                            this.tb_ps.Text = string.Format("上行程：{0}\r\n下行程：{1}\r\n第3行程：{2}\r\n总行程：{3}",
                                str_up, str_dn, str_f3, str_all);
                            break;
                        case 2:
                            // Values above 100 mean no travel has been set; 0 to 100 are shown as
                            // a percent.
                            if (val > 100)
                            {
                                lb_per.Content = "未设置行程";
                            }
                            else
                            {
                                lb_per.Content = $"{val}%";
                            }
                            break;
                        case 3:
                            // 255 marks a device without angle support.
                            if (val == 255)
                            {
                                lb_angel.Content = "不支持角度";
                            }
                            else
                            {
                                lb_angel.Content = $"{val}";
                            }
                            break;
                    }
                }
            }

        }

        /// <summary>
        /// Builds a line of direction, time, byte count and hex, e.g. TX:time:7-&gt;55 FF FF 01 03
        /// 00 57 for a stop frame. Dispatcher.Invoke runs the text update on the UI thread and
        /// waits for it to finish.
        /// </summary>
        private void show_data(bool isRx, string strTime, byte[] datas, bool isPacket = true)
        {
            //显示收发数据
            string dir = isRx ? "RX" : "TX";
            string strData = tools.ByteArrayToHexString(datas);
            string show = $"\r\n{dir}:{strTime}:{datas.Length}->{strData}";

            this.Dispatcher.Invoke(new Action(() =>
            {
                tb_rec.AppendText(show);
                if (!isPacket)
                {
                    strData = System.Text.Encoding.ASCII.GetString(datas);
                    show = $"\r\n字符串：：{strData}";
                    tb_rec.AppendText(show);
                }
                // Scrolls to the end only when the last visible line is within 5 lines of the end,
                // so a user who has scrolled up to read is not pulled down.
                int linecount = tb_rec.LineCount;//行数
                if(tb_rec.GetLastVisibleLineIndex() + 5 >= linecount)
                {
                    tb_rec.ScrollToEnd();
                }
            }));
        }

        /// <summary>
        /// Puts the sent frame without its final checksum byte into the send box as hex; that
        /// change makes tb_send_TextChanged recompute the checksum, so the two boxes together
        /// reproduce the last frame.
        /// </summary>
        private void update_TxText(byte[] data)
        {
            byte[] sub = data.Skip(0).Take(data.Length - 1).ToArray();
            this.Dispatcher.Invoke(new Action(() =>
            {
                tb_send.Text = tools.ByteArrayToHexString(sub);
            }));
        }

        /// <summary>
        /// Toggles the port: it closes the port if it is open, otherwise opens it with the selected
        /// name and baud rate. Any exception, such as a busy port or a rate that will not parse,
        /// shows its message, closes the port and resets the button to its open label.
        /// </summary>
        private void ser_StartOrStop()
        {
            try
            {
                if (ser.IsOpen)
                {
                    ser.Close();
                    btn_port.Content = "打开";
                }
                else
                {
                    ser.PortName = cbb_port.Text;
                    ser.BaudRate = int.Parse(cbb_broud.Text);
                    ser.Open();
                    btn_port.Content = "关闭";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR");
                ser.Close();
                btn_port.Content = "打开";
            }
        }

        //获取读取ID
        private bool get_id(out byte idl, out byte idh)
        {
            // Both address boxes must hold one or two hex digits; if either does not, both are
            // reset to FF, a note is logged and false is returned, so callers stop without
            // sending.
            bool state = true;
            if (!tools.HexStringToByte(tb_idl.Text, out idl))
            {
                state = false;
            }
            if (!tools.HexStringToByte(tb_idh.Text, out idh))
            {
                state = false;
            }
            if (!state)
            {
                tb_idl.Text = "FF";
                tb_idh.Text = "FF";
                tb_rec.AppendText("\r\n id 输入异常（16进制，默认FF，修改范围1-FF）");
            }
            return state;
        }

        //获取ID
        private bool get_setid(out byte idl, out byte idh)
        {
            // Parses like get_id but also rejects 0 in either byte, so an accepted new ID is
            // always in 1 to FF.
            bool state = true;
            if (!tools.HexStringToByte(tb_set_idl.Text, out idl))
            {
                state = false;
            }
            if (!tools.HexStringToByte(tb_set_idh.Text, out idh))
            {
                state = false;
            }
            //范围判断
            if(idl == 0 || idh == 0)
            {
                state = false;
            }
            if (!state)
            {
                tb_set_idl.Text = "FF";
                tb_set_idh.Text = "FF";
                tb_rec.AppendText("\r\n id 输入异常（16进制，默认FF，修改范围1-FF）");
            }
            return state;
        }

        /// <summary>
        /// Builds 0x55, idl, idh, func, sub, size, then size payload bytes from data, then the
        /// checksum, for 7 + size bytes in all; data must hold at least size bytes. The frame is
        /// logged and echoed into the send box even when the port is closed, and in that case only
        /// a note is added.
        /// </summary>
        private void ser_send_packet(byte func, byte idl,byte idh, byte sub, byte size, byte[] data)
        {
            byte[] datas = new byte[7 + size];
            datas[0] = 0X55;
            datas[1] = idl;
            datas[2] = idh;
            datas[3] = func;
            datas[4] = sub;
            datas[5] = size;
            for(int i = 0; i < size; i++)
            {
                datas[6 + i] = data[i];
            }
            // The checksum is the byte sum of bytes 0 to 5 + size, i.e. every byte before it.
            datas[6 + size] = tools.checksum(datas, 6 + size);
            show_data(false, DateTime.Now.ToString("HH:mm:ss:fff"), datas);
            update_TxText(datas);
            if (ser.IsOpen)
            {
                ser.Write(datas, 0, datas.Length);
            }
            else
            {
                tb_rec.AppendText("\r\n 串口未打开");
            }
        }

        /// <summary>
        /// Sends function 1, sub-code 0x32 with no payload, addressed with the new ID from the
        /// set-ID boxes rather than the read-ID boxes.
        /// </summary>
        private void rs485_ctrl_chargid()
        {
            byte[] buffer = new byte[7];
            byte idl, idh;
            if (!get_setid(out idl, out idh))
            {
                return;
            }
            //使用设置的ID
            ser_send_packet(1, idl, idh, 0x32, 0, buffer);
        }

        /// <summary>
        /// Only sub-codes 33, 34 and 35 send set as a one-byte payload; for the others size is 0
        /// and set is not sent.
        /// </summary>
        private void rs485_ctrl_setup(byte sub, byte set)
        {
            byte[] buffer = new byte[7];
            byte idl, idh;
            if (!get_id(out idl, out idh))
            {
                return;
            }
            byte len = 0;
            buffer[0] = set;
            if (sub == 33 || sub == 34 || sub == 35)
            {
                len = 1;
            }
            ser_send_packet(1, idl, idh, sub, len, buffer);
        }
        /// <summary>
        /// Overrides the address: "all" sends to 0,0 and "group" zeroes only the low byte and keeps
        /// the high byte; "all" wins if both are checked.
        /// </summary>
        private void rs485_ctrl(byte sub)
        {
            byte[] buffer = new byte[7];
            byte idl, idh;
            if (!get_id(out idl, out idh))
            {
                return;
            }
            //如果全部设备则id设为0
            if (cb_all.IsChecked == true)
            {
                idl = 0;
                idh = 0;
            }
            else if (cb_zu.IsChecked == true)
            {
                idl = 0;
            }
            ser_send_packet(1, idl, idh, sub, 0, buffer);
        }

        /// <summary>
        /// Sends sub-code 4 with the percent as its only payload byte, using the same all and group
        /// addressing as rs485_ctrl.
        /// </summary>
        private void rs485_per(byte per)
        {
            byte[] buffer = new byte[7];
            byte idl, idh;
            if (!get_id(out idl, out idh))
            {
                return;
            }
            //如果全部设备则id设为0
            if (cb_all.IsChecked == true)
            {
                idl = 0;
                idh = 0;
            }
            else if (cb_zu.IsChecked == true)
            {
                idl = 0;
            }
            buffer[0] = per;
            ser_send_packet(1, idl, idh, 0x04, 1, buffer);
        }

        /// <summary>
        /// Builds the 7-byte read request directly: function 2, start register sub and register
        /// count size, with no payload. Address 0 in either byte is refused, so a read goes to a
        /// single device.
        /// </summary>
        private void rs485_read(byte sub, byte size)
        {
            byte idl, idh;
            if (!get_id(out idl, out idh))
            {
                return;
            }
            if(idl == 0 || idh == 0)
            {
                tb_idl.Text = "FF";
                tb_idh.Text = "FF";
                tb_rec.AppendText("\r\n id 输入异常（ID不能为0）");
                return;
            }
            byte[] buffer = new byte[7];
            buffer[0] = 0x55;
            buffer[1] = idl;
            buffer[2] = idh;
            buffer[3] = 0x02;//read
            buffer[4] = sub;
            buffer[5] = size;
            buffer[6] = tools.checksum(buffer, 6);
            show_data(false, DateTime.Now.ToString("HH:mm:ss:fff"), buffer);
            update_TxText(buffer);
            if (ser.IsOpen)
            {
                ser.Write(buffer, 0, buffer.Length);
            }
            else
            {
                tb_rec.AppendText("\r\n 串口未打开");
            }
        }

        /// <summary>
        /// Routes every button by its Name; a name with no match does nothing.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string btnStr = btn.Name;
            if (btnStr == "btn_port")//打开串口
            {
                ser_StartOrStop();
            }
            else if (btnStr == "btn_clear")
            {
                tb_rec.Text = "";
                tb_send.Text = "";
            }
            else if (btnStr == "btn_chargID")
            {
                rs485_ctrl_chargid();
            }
            else if (btnStr == "btn_readsta")
            {
                // Reads registers 0 to 3, which receive_process decodes into state, limits,
                // percent and angle.
                rs485_read(0, 4);
            }
            else if (btnStr == "btn_way0")
            {
                rs485_ctrl_setup(34, 0);
            }
            else if (btnStr == "btn_way1")
            {
                rs485_ctrl_setup(34, 1);
            }
            else if (btnStr == "btn_way2")
            {
                rs485_ctrl_setup(34, 2);
            }
            else if (btnStr == "btn_pull0")
            {
                rs485_ctrl_setup(35, 0);
            }
            else if (btnStr == "btn_pull1")
            {
                rs485_ctrl_setup(35, 1);
            }
            else if (btnStr == "btn_pull2")
            {
                rs485_ctrl_setup(35, 2);
            }
            else if (btnStr == "btn_psclear")
            {
                rs485_ctrl_setup(36, 0);
            }
            else if (btnStr == "btn_reset")
            {
                rs485_ctrl_setup(65, 0);
            }
            else if (btnStr == "btn_upadmin")
            {
                rs485_ctrl_setup(8, 0);
            }
            else if (btnStr == "btn_dnadmin")
            {
                rs485_ctrl_setup(9, 0);
            }
            else if (btnStr == "btn_stop0")
            {
                rs485_ctrl(3);
            }
            else if (btnStr == "btn_pssave1")
            {
                rs485_ctrl_setup(33, 1);
            }
            else if (btnStr == "btn_pssave2")
            {
                rs485_ctrl_setup(33, 2);
            }
            else if (btnStr == "btn_pssave3")
            {
                rs485_ctrl_setup(33, 3);
            }
            else if (btnStr == "btn_up")
            {
                rs485_ctrl(1);
            }
            else if (btnStr == "btn_dn")
            {
                rs485_ctrl(2);
            }
            else if (btnStr == "btn_stop")
            {
                rs485_ctrl(3);
            }
            else if (btnStr == "btn_updot")
            {
                rs485_ctrl(5);
            }
            else if (btnStr == "btn_dndot")
            {
                rs485_ctrl(6);
            }
            else if (btnStr == "btn_f3")
            {
                rs485_ctrl(0xf);
            }
            else if (btnStr == "btn_send")
            {
                // Sends the typed hex plus the byte from the checksum box; if that box is empty or
                // will not parse, HexStringToByte leaves crc at 0, so 0 is sent as the last byte.
                byte[] data = tools.HexStringToByteArray(tb_send.Text);
                if (data == null)
                {
                    return;
                }
                tools.HexStringToByte(tb_send_crc.Text, out byte crc);
                byte[] buffers = new byte[data.Length + 1];
                data.CopyTo(buffers, 0);
                buffers[data.Length] = crc;//crc挪为数据;
                show_data(false, DateTime.Now.ToString("HH:mm:ss:fff"), buffers);
                if (ser.IsOpen)
                {
                    ser.Write(buffers, 0, buffers.Length);
                }
                else
                {
                    tb_rec.AppendText("\r\n 串口未打开");
                }
            }
        }

        private void tb_send_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Recomputes the checksum box on every edit; after spaces are removed, empty or
            // odd-length hex clears the box. Even-length text with a non-hex pair makes
            // HexStringToByteArray show its error box.
            string hexStr = tb_send.Text;
            hexStr = hexStr.Replace(" ", "");
            if (hexStr.Length == 0 || (hexStr.Length % 2) != 0)
            {
                tb_send_crc.Text = "";
                return;
            }
            byte[] data_byte = tools.HexStringToByteArray(hexStr);
            if (data_byte == null)
            {
                tb_send_crc.Text = "";
                return;
            }
            //计算累加和校验
            byte gt = tools.checksum(data_byte, data_byte.Length);
            tb_send_crc.Text = String.Format("{0:X2}", gt);
        }

        private void slider_per_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the live value while dragging; the frame itself is sent only on mouse release.
            tb_per.Text =  slider_per.Value.ToString() + "%";
        }
    }

}
