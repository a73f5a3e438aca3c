/*
 * Implements a serial-port debug window that connects through the Bridge singleton, sends typed or
 * preset hex commands, logs both directions, and drives a four-step firmware upgrade. Bytes
 * arriving through OnDataReceive go into a concurrent queue. A background loop drains that queue,
 * matches upgrade responses by their first two bytes, and sets static step flags. The upgrade task
 * polls those flags. Both directions are shown as newest-first entries in two log panels, and
 * every log change happens on the UI dispatcher. Each Send handler only fills the command box, so
 * nothing goes out until SendCommand runs.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static As226.Bridge;

namespace As226
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The combo box uses this same array as its ItemsSource, so Connect can turn SelectedIndex
        /// straight back into a port name.
        /// </summary>
        private string[] portNames;
        /// <summary>
        /// Passes incoming frames from whatever thread raises OnDataReceive to the receive loop.
        /// The upgrade_N handlers also enqueue frames here, so simulated responses follow the same
        /// path as device data.
        /// </summary>
        private ConcurrentQueue<byte[]> receiveData = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Running entry numbers for the send and receive logs, both starting at 1. They are only
        /// incremented inside UI-thread code.
        /// </summary>
        private int sendIdx = 1;
        private int recvIdx = 1;

        /// <summary>
        /// Set on the UI thread before the upgrade task starts, and cleared by that task's
        /// continuation. While it is true, a second chooseFileAndUpgrade call is refused.
        /// </summary>
        private bool isUpgrading;
        /// <summary>
        /// These statics are shared by the upgrade task, which clears them and waits on them, and
        /// the receive loop, which sets them. A stepNState value of 0 means the step's frame must
        /// be sent again, and 1 means it was sent and is awaiting a reply or timeout. The Ok flags
        /// end each step's wait.
        /// </summary>
        private static bool step1Ok;
        private static int step1State;
        private static bool step2Ok;
        private static bool step3Ok;
        private static int step3State;
        private static bool step4Ok;
        private static int step4State;
        /// <summary>
        /// Set true when an upgrade starts. The only place that clears it is the packet retry limit
        /// in step 3, and clearing it ends every remaining wait loop without the success message.
        /// </summary>
        private static bool doUpgrade;
        /// <summary>
        /// Type byte for the current upgrade (0 or 1 from the two upgrade buttons). The step-1
        /// response must echo it in byte 2.
        /// </summary>
        private static byte upgradeType;
        /// <summary>
        /// Number of the 512-byte packet being sent, starting at 0. A step-3 response counts only
        /// if it echoes this value big-endian in bytes 2 and 3.
        /// </summary>
        private static ushort packetNumber;
        public MainWindow()
        {
            InitializeComponent();
            this.Title = "串口调试工具";
            // Only ports present when the window opens are listed, because the array is not
            // refreshed anywhere in this class.
            this.portNames = SerialPort.GetPortNames();
            serial_port_name.ItemsSource = this.portNames;
            if (this.portNames.Length > 0)
            {
                this.serial_port_name.SelectedIndex = 0;
            }

            Closing += DoClose;
            // Polls the connection every 300 ms and updates the status text on the UI thread. The
            // loop runs for the life of the process.
            Task.Run(() =>
            {
                while (true)
                {
                    Thread.Sleep(300);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (Bridge.Instance.IsConnected())
                        {
                            connect_state.Text = "已连接-" + Bridge.Instance.PortName;
                            connect_state.Foreground = new SolidColorBrush(Colors.Green);
                        }
                        else
                        {
                            connect_state.Text = "未连接";
                            connect_state.Foreground = new SolidColorBrush(Colors.Red);
                        }
                    });
                }
            });

            // Receive loop: takes one frame at a time, updates the upgrade flags if the frame is
            // an upgrade response (0xFF then 0x20 to 0x23), and then logs every frame, matched or
            // not. It sleeps 20 ms only when the queue is empty, so queued frames are handled back
            // to back.
            Task.Run(() =>
            {
                while (true)
                {
                    if (receiveData.TryDequeue(out byte[] data))
                    {
                        if (data[0] == 0xff && data[1] == 0x20)//开始升级 响应
                        {
                            // A step-1 reply with another type byte or a nonzero status sets
                            // step1State back to 0, and the upgrade task then sends step 1 again.
                            if (data[2] != upgradeType)
                            {
                                step1State = 0;
                            }
                            else if (data[3] == 0)
                            {
                                step1Ok = true;
                            }
                            else
                            {
                                step1State = 0;
                            }
                        }
                        if (data[0] == 0xff && data[1] == 0x21)
                        {
                            step2Ok = true;
                        }
                        if (data[0] == 0xff && data[1] == 0x22)
                        {
                            // For example, packetNumber 300 is expected as 0x01 0x2C. A reply for
                            // any other packet number is ignored, and the task keeps waiting until
                            // its timeout.
                            if ((data[2] << 8 | data[3]) == packetNumber)
                            {
                                if (data[4] == 0)
                                {
                                    step3Ok = true;//传输正确
                                }
                                else
                                {
                                    step3State = 0;//出错重发
                                }
                            }
                        }
                        if (data[0] == 0xff && data[1] == 0x23)
                        {
                            // Only byte 3 is checked here, and byte 2 of this reply is not
                            // compared with anything.
                            if (data[3] == 0)
                            {
                                step4Ok = true;//传输完成
                            }
                            else
                            {
                                step4State = 0;//出错或未处理完成，重发
                            }
                        }
                        // logRecv touches UI elements, so it is dispatched here instead of being
                        // called from this pool thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            logRecv(HexUtil.ByteToHexString(data));
                        });
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                }
            });
        }

        /// <summary>
        /// Only queues the frame, so the thread that raises the event does no parsing or UI work.
        /// The cast assumes Bridge always raises this event with DataNotify arguments.
        /// </summary>
        public void OnDataReceive(object sender, EventArgs args)
        {
            byte[] data = ((DataNotify)args).data;
            receiveData.Enqueue(data);
            return;
        }

        /// <summary>
        /// Accepts hex with or without 0x prefixes and spaces. For example, "0xFF 0x20" becomes
        /// "FF20" and is sent as two bytes. An odd digit count is rejected before conversion, but
        /// other malformed characters are left to HexUtil.HexStringToBytes.
        /// </summary>
        private void SendCommand(object sender, RoutedEventArgs e)
        {
            if (!Bridge.Instance.IsConnected())
            {
                MessageBox.Show("请连接串口");
                return;
            }
            string content = this.command.Text.Trim();
            content = content.Replace("0x", "");
            content = content.Replace("0X", "");
            content = content.Replace(" ", "");

            if ((content.Length % 2) != 0)
            {
                MessageBox.Show("指令格式错误，请检查指令是否正确");
                return;
            }
            byte[] data = HexUtil.HexStringToBytes(content);
            Bridge.Instance.Send(data);
            logSend(content);
            return;
        }

        /// <summary>
        /// Wrapped in Dispatcher.Invoke because the upgrade task calls this from a pool thread.
        /// Upper-casing first turns any "0x" into "0X", which the second Replace removes.
        /// </summary>
        private void logSend(string log)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                log = log.ToUpper();
                log = log.Replace("0x", "");
                log = log.Replace("0X", "");
                log = log.Replace(" ", "");
                StringBuilder sb = new StringBuilder();
                // Adds a line break after the byte at even offset i when i is a positive multiple
                // of 34. That gives 18 bytes on the first line and 17 on each line after it
                // (breaks after bytes 17, 34, 51…).
                for (int i = 0; i < log.Length; i += 2)
                {
                    sb.Append("0x" + log.Substring(i, 2) + " ");
                    if (i > 0 && i % (17 * 2) == 0)
                    {
                        sb.Append("\n");
                    }
                }
                TextBlock tb1 = new TextBlock();
                // The byte count is half the number of hex digits, e.g. "FF2000" gives 3 byte.
                tb1.Text = sendIdx++ + ". Send     " + getTime() + "  " + (log.Length / 2) + " byte";
                tb1.Foreground = new SolidColorBrush(Colors.GreenYellow);
                tb1.Padding = new Thickness(10, 5, 0, 0);
                tb1.FontSize = 11;

                TextBlock tb2 = new TextBlock();
                tb2.Text = sb.ToString();
                tb2.Foreground = new SolidColorBrush(Colors.LightGoldenrodYellow);
                tb2.Padding = new Thickness(10, 1, 0, 2);
                tb2.FontSize = 12;

                // Both blocks are inserted at index 0, with the body first and the header second,
                // so the header sits above its bytes and the newest entry is at the top.
                send_log.Children.Insert(0, tb2);
                send_log.Children.Insert(0, tb1);
                send_log_scroll.ScrollToTop();
            });
        }

        /// <summary>
        /// Touches UI elements without dispatching, so callers must already be on the UI thread, as
        /// the receive loop is through Dispatcher.Invoke. Formatting matches logSend, except that
        /// no byte count is shown.
        /// </summary>
        private void logRecv(string log)
        {
            log = log.Replace("0x", "");
            log = log.Replace("0X", "");
            log = log.Replace(" ", "");
            log = log.ToUpper();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < log.Length; i += 2)
            {
                sb.Append("0x" + log.Substring(i, 2) + " ");
                if (i > 0 && i % (17 * 2) == 0)
                {
                    sb.Append("\n");
                }
            }

            TextBlock tb1 = new TextBlock();
            tb1.Text = (recvIdx++) + ". Recv     " + getTime();
            tb1.Foreground = new SolidColorBrush(Colors.GreenYellow);
            tb1.Padding = new Thickness(10, 5, 0, 0);
            tb1.FontSize = 11;

            TextBlock tb2 = new TextBlock();
            tb2.Text = sb.ToString();
            tb2.Foreground = new SolidColorBrush(Colors.LightGoldenrodYellow);
            tb2.Padding = new Thickness(10, 1, 0, 2);
            tb2.FontSize = 12;

            recv_log.Children.Insert(0, tb2);
            recv_log.Children.Insert(0, tb1);
            recv_log_container.ScrollToTop();
        }

        /// <summary>
        /// Only fills the command box. The preset bytes are sent when SendCommand runs.
        /// </summary>
        private void loadCommand(string commandContent)
        {
            command.Text = commandContent;
        }

        private string getTime()
        {
            // Produces a time with milliseconds, such as 14:03:07:125.
            return DateTime.Now.ToString("HH:mm:ss:fff");
        }

        /// <summary>
        /// Disconnects the bridge when the window closes. The two background loops are not stopped
        /// here.
        /// </summary>
        private void DoClose(object sender, CancelEventArgs e)
        {
            Bridge.Instance.UnConnect();
        }

        //开始连接
        private void Connect(object sender, RoutedEventArgs e)
        {
            // Checks each setting in turn and stops with a message at the first missing one. A
            // baud rate or data-bit count that is 0 or does not parse counts as missing.
            if (this.serial_port_name.SelectedIndex == -1)
            {
                MessageBox.Show("请设置端口");
                return;
            }
            String _serialPortName = this.portNames[this.serial_port_name.SelectedIndex];
            int _baudRate;
            if (!int.TryParse(this.baud_rate.Text.Trim(), out _baudRate) || _baudRate == 0)
            {
                MessageBox.Show("请设置波特率");
                return;
            }
            int _dataBits;
            if (!int.TryParse(this.data_bits.Text.Trim(), out _dataBits) || _dataBits == 0)
            {
                MessageBox.Show("请设置数据位");
                return;
            }
            StopBits _stopBits = StopBits.None;
            // Maps combo positions 0 to 3 to StopBits None, One, Two and OnePointFive, so the XAML
            // item order must match this list.
            if (this.stop_bits.SelectedIndex == 0)
            {
                _stopBits = StopBits.None;
            }
            else if (this.stop_bits.SelectedIndex == 1)
            {
                _stopBits = StopBits.One;
            }
            else if (this.stop_bits.SelectedIndex == 2)
            {
                _stopBits = StopBits.Two;
            }
            else if (this.stop_bits.SelectedIndex == 3)
            {
                _stopBits = StopBits.OnePointFive;
            }
            else
            {
                MessageBox.Show("请设置停止位");
                return;
            }

            Parity _checkBit = Parity.None;
            // Maps combo positions 0 to 4 to Parity None, Even, Odd, Mark and Space, in that
            // order.
            if (this.check_bit.SelectedIndex == 0)
            {
                _checkBit = Parity.None;
            }
            else if (this.check_bit.SelectedIndex == 1)
            {
                _checkBit = Parity.Even;
            }
            else if (this.check_bit.SelectedIndex == 2)
            {
                _checkBit = Parity.Odd;
            }
            else if (this.check_bit.SelectedIndex == 3)
            {
                _checkBit = Parity.Mark;
            }
            else if (this.check_bit.SelectedIndex == 4)
            {
                _checkBit = Parity.Space;
            }
            else
            {
                MessageBox.Show("请设置校验位");
                return;
            }

            // A new OnReceiveData wired to OnDataReceive is made for each connect attempt, so
            // received bytes reach receiveData.
            OnReceiveData onReceiveData = new OnReceiveData();
            onReceiveData.onDataReceiveEventHandler += new EventHandler(OnDataReceive);
            try
            {
                Bridge.Instance.Connect(_serialPortName, _baudRate, _checkBit,
                    _dataBits, _stopBits, onReceiveData);
            }
            catch (Exception)
            {
                // Any exception from Bridge.Connect ends here with a single generic message, and
                // the connection state is left to the status poller to show.
                MessageBox.Show("连接失败，请确保端口设置正确且没有被占用");
            }
        }

        /// <summary>
        /// Each preset handler builds a frame with Protocol, turns it into hex, and loads it into
        /// the command box. In the names, "_main" and "_wkb" choose Protocol.DEVICE_MAIN or
        /// DEVICE_WKB, and "_mk", "_rg" and "_srp" pass 1, 2 and 3.
        /// </summary>
        private void Send11_main(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryData(Protocol.DEVICE_MAIN)));
        }
        private void Send11_wkb(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryData(Protocol.DEVICE_WKB)));
        }
        private void Send12_main(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryState(Protocol.DEVICE_MAIN)));
        }
        private void Send12_wkb(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryState(Protocol.DEVICE_WKB)));
        }
        private void Send13_main(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryVersion(Protocol.DEVICE_MAIN)));
        }
        private void Send13_wkb(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryVersion(Protocol.DEVICE_WKB)));
        }
        private void Send14_main(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryBootState(Protocol.DEVICE_MAIN)));
        }
        private void Send14_wkb(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryBootState(Protocol.DEVICE_WKB)));
        }
        private void Send15_main(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.querySelfCheck(Protocol.DEVICE_MAIN)));
        }
        private void Send15_wkb(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.querySelfCheck(Protocol.DEVICE_WKB)));
        }
        private void Send21_mk(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryCalibrationParams(1)));
        }
        private void Send21_rg(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryCalibrationParams(2)));
        }
        private void Send21_srp(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.queryCalibrationParams(3)));
        }
        /// <summary>
        /// Each calibration preset passes a fixed level byte (0x01 to 0x03) with matching value
        /// pairs of 15, 40 or 100.
        /// </summary>
        private void Send22_mk_1(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(1, 0x01, 15, 15)));
        }
        private void Send22_mk_2(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(1, 0x02, 40, 40)));
        }
        private void Send22_mk_3(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(1, 0x03, 100, 100)));
        }
        private void Send22_rg_1(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(2, 0x01, 15, 15)));
        }
        private void Send22_rg_2(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(2, 0x02, 40, 40)));
        }
        private void Send22_rg_3(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(2, 0x03, 100, 100)));
        }
        private void Send22_srp_1(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(3, 0x01, 15, 15)));
        }
        private void Send22_srp_2(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(3, 0x02, 40, 40)));
        }
        private void Send22_srp_3(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.setCalibrationParams(3, 0x03, 100, 100)));
        }
        private void Send23_huifu(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.restoreFactory(0)));
        }
        private void Send23_baocun(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.restoreFactory(1)));
        }
        private void Send31_mk(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.startTemperateCalibration(1, 50)));
        }
        private void Send31_rg(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.startTemperateCalibration(2, 50)));
        }
        private void Send31_srp(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.startTemperateCalibration(3, 50)));
        }
        private void Send32_mk_stop(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.stopTemperateCalibration(1, 50)));
        }
        private void Send32_rg_stop(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.stopTemperateCalibration(2, 50)));
        }
        private void Send32_srp_stop(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.stopTemperateCalibration(3, 50)));
        }
        private void Send41(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.wkbCheck()));
        }
        private void Send42_open(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.temperatureControl(1, 300)));
        }
        private void Send42_close(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.temperatureControl(0, 300)));
        }
        private void Send43_open(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.rgControl(1, 50, 60)));
        }
        private void Send43_close(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.rgControl(0, 50, 60)));
        }
        private void Send44_open(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.mkCycleControl(1, 0x01, 50, 60)));
        }
        private void Send44_close(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.mkCycleControl(0, 0x01, 50, 60)));
        }
        private void Send45_send(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.mkRongJieParamsSend(20.1f, 50.1f, 60, 0.01f)));
        }
        private void Send45_start(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.mkRongJieControl(1, 0x03)));
        }
        private void Send45_stop(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.mkRongJieControl(0, 0x03)));
        }
        private void Send61_1(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.checkTD()));
        }
        private void Send62_ok(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.responseFluorescence(0)));
        }
        private void Send62_error(object sender, RoutedEventArgs e)
        {
            loadCommand(HexUtil.ByteToHexString(Protocol.responseFluorescence(1)));
        }
        /// <summary>
        /// The two upgrade buttons differ only in the type byte (0 or 1), which is sent in step 1
        /// and must be echoed in the step-1 reply.
        /// </summary>
        private void DoUpgrade1(object sender, RoutedEventArgs e)
        {
            chooseFileAndUpgrade(0);

        }

        private void DoUpgrade2(object sender, RoutedEventArgs e)
        {
            chooseFileAndUpgrade(1);
        }
        /// <summary>
        /// Runs the upgrade on a pool thread in this order: step 1 announces the type and file
        /// length, step 2 sends a single frame, step 3 streams the file in numbered 512-byte
        /// packets, and step 4 sends the final command. Each step waits on flags that the receive
        /// loop sets. Only step 3 has a retry limit. Steps 1 and 2 have no timeout and wait until a
        /// reply arrives.
        /// </summary>
        private void chooseFileAndUpgrade(byte type)
        {
            if (!Bridge.Instance.IsConnected())
            {
                MessageBox.Show("请连接串口");
                return;
            }
            if (isUpgrading)
            {
                MessageBox.Show("正在升级中，请不要重复操作");
                return;
            }
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "固件程序(*.bin)|*.bin|(*.rtf)|*.rtf";
            // This value is replaced by the dialog's choice, and only the branch where the dialog
            // returns true uses filePath.
            string filePath = "C:\\Users\\user\\Desktop\\AS226_Measure_upgrade_test_00.bin";
            if (dialog.ShowDialog() == true)
            {
                filePath = dialog.FileName;
                isUpgrading = true;

                Task.Run(() =>
                {
                    //初始化
                    step1Ok = false;
                    // Every flag and counter is reset before the task starts sending, so an
                    // earlier run cannot satisfy a wait in this one.
                    step2Ok = false;
                    step3Ok = false;
                    step4Ok = false;
                    step1State = 0;
                    step3State = 0;
                    step4State = 0;
                    upgradeType = type;
                    packetNumber = 0;
                    doUpgrade = true;
                    // Counts 20 ms sleep ticks since the last send. Reaching 150 ticks (about 3 s)
                    // sends the frame again in steps 3 and 4.
                    int countMS = 0;
                    using FileStream fileStream = new FileStream(filePath, FileMode.Open);
                    byte[] data = null;
                    // Step 1 is sent again only when the receive loop resets step1State to 0 after
                    // a mismatched or failed reply. No timer resends it.
                    while (!step1Ok && doUpgrade)
                    {
                        if (step1State == 0)
                        {
                            data = Protocol.upgradeStep1(type, fileStream.Length);
                            Bridge.Instance.Send(data);
                            logSend(HexUtil.ByteToHexString(data));
                            step1State = 1;
                        }
                        Thread.Sleep(20);
                    }
                    Console.WriteLine("步骤1完成");

                    // Step 2 is sent once, and the task then waits for any 0xFF 0x21 frame.
                    data = Protocol.upgradeStep2();
                    Bridge.Instance.Send(data);
                    logSend(HexUtil.ByteToHexString(data));
                    while (!step2Ok && doUpgrade)
                    {
                        Thread.Sleep(20);
                    }
                    Console.WriteLine("步骤2完成");

                    // The stream has not been read yet, so reading starts at offset 0. For
                    // example, a 1300-byte file is sent as packets 0, 1 and 2 of 512, 512 and 276
                    // bytes, and total ends at 1300.
                    BinaryReader reader = new BinaryReader(fileStream);
                    byte[] bytes = new byte[512];
                    int total = 0;
                    do
                    {
                        bytes = reader.ReadBytes(512);
                        total += bytes.Length;
                        step3Ok = false;
                        step3State = 0;
                        int retry = 0;
                        // retry counts the sends of the current packet. Once four sends have gone
                        // out without a good reply, the next pass shows the failure and clears
                        // doUpgrade, which ends this loop and skips step 4's loop and the success
                        // message.
                        while (!step3Ok && doUpgrade)
                        {
                            if (retry >= 4)
                            {
                                // MessageBox.Show blocks this task thread until the user closes
                                // the box, and doUpgrade is cleared only after that.
                                MessageBox.Show(String.Format("第{0}包重发次数超过3次，升级失败", packetNumber));
                                doUpgrade = false;
                            }
                            if (step3State == 0)
                            {
                                countMS = 0;
                                data = Protocol.upgradeStep3(bytes, packetNumber);
                                Bridge.Instance.Send(data);
                                logSend(HexUtil.ByteToHexString(data));
                                step3State = 1;
                                retry++;
                            }
                            // A timeout makes the next pass send the same packet with the same
                            // number, and countMS is reset at that send.
                            if (countMS >= 3 * 50)
                            {
                                //超时重发
                                step3State = 0;
                            }
                            Thread.Sleep(20);
                            countMS++;
                        }
                        Console.WriteLine(String.Format("第{0}发送成功", packetNumber));
                        // packetNumber is sent in two bytes, and it is the same value the receive
                        // loop compares against the echoed number.
                        packetNumber++;
                    } while (bytes.Length == 512 && doUpgrade);
                    Console.WriteLine("步骤3完成");

                    // The reader and the stream are closed before step 4. If the task fails earlier,
                    // the using declaration closes the stream.
                    reader.Close();
                    fileStream.Close();
                    Console.WriteLine("总共读取:" + total + "字节");


                    //发送更新命令
                    while (!step4Ok && doUpgrade)
                    {
                        if (step4State == 0)
                        {
                            data = Protocol.upgradeStep4();
                            Bridge.Instance.Send(data);
                            logSend(HexUtil.ByteToHexString(data));
                            step4State = 1;
                            countMS = 0;
                        }
                        if (countMS >= 3 * 50)
                        {
                            //超时重发
                            step4State = 0;
                        }
                        Thread.Sleep(20);
                        countMS++;
                    }
                    // doUpgrade is still true only if the packet retry limit never cleared it, so
                    // this is the success path.
                    if (doUpgrade)
                    {
                        Console.WriteLine("步骤4完成");
                        MessageBox.Show("升级成功");
                    }
                    // The continuation below clears isUpgrading however the task ended, so a new
                    // upgrade can be started from chooseFileAndUpgrade.
                }).ContinueWith(t => isUpgrading = false);
            }

        }

        /// <summary>
        /// The upgrade_N handlers push made-up replies into receiveData, so each step can be
        /// completed by hand. These frames are handled and logged exactly like device data. This
        /// one echoes the current upgradeType with status 0, which sets step1Ok.
        /// </summary>
        private void upgrade_1(object sender, RoutedEventArgs e)
        {
            //0xff 0x20
            receiveData.Enqueue(new byte[] { 0xff, 0x20, upgradeType, 0x00 });
        }
        private void upgrade_2(object sender, RoutedEventArgs e)
        {
            // Any 0xFF 0x21 frame completes step 2, so two bytes are enough.
            receiveData.Enqueue(new byte[] { 0xff, 0x21 });
        }
        private void upgrade_3(object sender, RoutedEventArgs e)
        {
            // Echoes the packet the task is currently waiting on, big-endian, with status 0. For
            // example, packetNumber 2 gives FF 22 00 02 00, which sets step3Ok.
            byte[] data = new byte[5];
            data[0] = 0xff;
            data[1] = 0x22;
            data[2] = (byte)((packetNumber >> 8) & 0xff);
            data[3] = (byte)packetNumber;
            data[4] = 0;//0 成功
            receiveData.Enqueue(data);
        }
        private void upgrade_4(object sender, RoutedEventArgs e)
        {
            // Byte 3 is 0, so step4Ok is set. Byte 2 is not checked by the receive loop.
            receiveData.Enqueue(new byte[] { 0xff, 0x23,0x10, 0x00 });
        }
    }
}
