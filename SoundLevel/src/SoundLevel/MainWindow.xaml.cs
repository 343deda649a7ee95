/*
 * Drives a USB HID sound level meter from one WPF window. It polls the meter for live readings,
 * downloads the meter's stored history, reads and writes the meter's settings, and loads or saves
 * readings as .xls files. Requests go out through SendHID or direct SendData calls. Every reply
 * arrives in Usb_OnDataRecieved, which stacks bytes in shared buffers and hands off to
 * Restore_Completed or Task_Completed on the UI thread. The Mode field decides how each reply is
 * read, so it must be set before the matching request is sent. Three collections, each paired with
 * a chart series, back the real-time, imported and file tabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Timers;
using System.Resources;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.IO;   
using System.Media; 

using UsbLibrary;
using Visifire.Charts;
using System.Linq.Expressions;

using SoundLevelProtocol;

using System.Windows.Interop;

namespace SoundLevel
{
    /// <summary>  
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region
        /// <summary>
        /// 设定界面
        /// </summary>
        private SettingPage SetPage = null;
        /// <summary>
        /// 关于界面
        /// </summary>
        private About AboutPage = null;

        /// <summary>
        /// USB连接库实例化
        /// </summary>
        private UsbHidPort usb = null;

        /// <summary>
        /// 实时面板的数据存储集合
        /// </summary>
        private ObservableCollection<Analyse._Member> Data_Device0
            = new ObservableCollection<Analyse._Member>();

        /// <summary>
        /// Rows of the history downloaded from the meter. They are bound to ImportDataGrid in
        /// MainWindow_Loaded and refilled by Restore_Completed, whose row numbers follow this
        /// collection's count.
        /// </summary>
        private ObservableCollection<Analyse._Member> Data_Device1
            = new ObservableCollection<Analyse._Member>();

        /// <summary>
        /// 导入面板的数据存储集合
        /// </summary>
        private ObservableCollection<Analyse._Member> Data_Device2
            = new ObservableCollection<Analyse._Member>();

        /// <summary>
        /// 实时数据系列
        /// </summary>
        private DataSeries dataSeries0;

        /// <summary>
        /// Chart series for downloaded history on _Chart1. Restore_Completed clears it and adds one
        /// point per decoded sample, drawn as a spline area.
        /// </summary>
        private DataSeries dataSeries1;

        /// <summary>
        /// Excel文件数据系列
        /// </summary>
        private DataSeries dataSeries2;

        /// <summary>
        /// USB收发总缓存
        /// </summary>
        private List<byte> RecieveBuffer = new List<byte>();

        /// <summary>
        /// Polling timer for the real-time and single-reading views; each tick sends one request
        /// packet. Its interval is the configured sample interval in seconds times 1000 minus 5, so
        /// a setting of 2 gives 1995 ms. As a System.Timers.Timer it ticks on a pool thread, which
        /// is why its handler marshals UI work through the Dispatcher.
        /// </summary>
        private System.Timers.Timer TimerSend = new System.Timers.Timer();
        /// <summary>
        /// Watchdog for history download, ticking every 400 ms once StartImport_Click starts it.
        /// TimerUpdate_Elapsed decides when it resends and when it gives up.
        /// </summary>
        private System.Timers.Timer TimerUpdate = new System.Timers.Timer();

        /// <summary>
        /// True until the first complete reply reaches the default branch of Usb_OnDataRecieved.
        /// That reply is discarded and the request is sent again, so only later replies reach
        /// Task_Completed.
        /// </summary>
        private bool IsFirst = true;  

        /// <summary>
        /// Silence flag shared between TimerUpdate_Elapsed and the Send branch of
        /// Usb_OnDataRecieved. The timer sets it and incoming data clears it, so a tick that still
        /// finds it set means nothing arrived for a whole interval.
        /// </summary>
        private bool IsUpdate = false;

        /// <summary>
        /// Counts consecutive resends made by TimerUpdate_Elapsed without any reply; incoming
        /// Send-mode data resets it to 0.
        /// </summary>
        private short CountUpdate = 0;

        /// <summary>
        /// Working copy of the sample interval in seconds while the settings dialog is open. The
        /// arrow buttons keep it between 1 and 99, and only OK_Click saves it.
        /// </summary>
        private int sampleInterval;

        /// <summary>
        /// Working copies of the alarm limits, loaded from settings and moved between 0 and 130 by
        /// the dialog arrows. OK_Click saves them only if HighAlarm is not below LowAlarm.
        /// </summary>
        private int HighAlarm;

        private int LowAlarm;

        /// <summary>
        /// Counts rejected download handshakes. After more than 10 in a row, the Download branch
        /// stops resending and leaves Mode at Init.
        /// </summary>
        private int QuitNum = 0;

        /// <summary>
        /// Result of the last handshake check in the Download branch; true switches the exchange to
        /// Send mode.
        /// </summary>
        private bool IsSend = false;

        /// <summary>
        /// Inverted run flag for real-time polling. True means stopped, with the Start image and
        /// text on the button; false means TimerSend is polling. Button_Start is always given this
        /// value to redraw the button.
        /// </summary>
        private bool IsStart = true;

        /// <summary>
        /// 通讯状态
        /// </summary>
        public _Mode Mode = _Mode.Init;

        /// <summary>
        /// Selects how Usb_OnDataRecieved, Task_Completed, Restore_Completed and SendHID treat
        /// traffic. Init is the idle state that failures and finished exchanges return to. Real and
        /// Single take one reading per TimerSend tick, and Settings_Read takes one reading to fill
        /// the settings dialog. Download waits for the history handshake reply, and Send collects
        /// the history data.
        /// </summary>
        public enum _Mode
        {
            Init,
            Settings_Read,
            Real,
            Download,
            Send,
            Settings_Write,
            Single
        };

        /// <summary>
        /// One shared player serves both alarm sounds. Each alarm reloads its file and plays it on
        /// a new thread, so Task_Completed does not wait for the sound.
        /// </summary>
        private SoundPlayer player = new SoundPlayer();

        /// <summary>
        /// TabItem面板
        /// </summary>
        List<TabItem> TabItemCollection = new List<TabItem>();

        //更新提示缓存
        List<byte> buffer = new List<byte>();
        /// <summary>
        /// Fixed nine-byte packet resent to ask for the next block of history, both by the Send
        /// branch of Usb_OnDataRecieved and by the TimerUpdate watchdog. The list above it gathers
        /// one incoming block before its bytes move to RecieveBuffer.
        /// </summary>
        byte[] send = new byte[] { 0x00, 0xc4, 0x00, 0x00, 0x00, 0, 0, 0, 0 };
        #endregion

        public MainWindow()
        {
            InitializeComponent();

            // Runs after InitializeComponent because it sets the flag image controls and swaps the
            // merged language dictionary before any FindResource call in this window.
            GetLanguage();

            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closed += new EventHandler(MainWindow_Closed);

            // An empty State_Info is what the Start and import buttons read as no meter connected,
            // until Usb_OnSpecifiedDeviceArrived fills it.
            State_Info.Content = "";

            //初始化usb连接库实例      
            usb = new UsbHidPort();

            // Vendor and product ids are parsed from hexadecimal text;
            // Usb_OnSpecifiedDeviceArrived prints them back in the same four-digit hex form.
            usb.VendorId = int.Parse("64BD", System.Globalization.NumberStyles.HexNumber);
            usb.ProductId = int.Parse("74E3", System.Globalization.NumberStyles.HexNumber);

            //注册
            usb.OnDataRecieved += new DataRecievedEventHandler(Usb_OnDataRecieved);
            // The generic arrival, removal and send events get empty handlers; all connection
            // handling is done in the specified-device handlers.
            usb.OnDataSend += new EventHandler(Usb_OnDataSend);
            usb.OnDeviceArrived += new EventHandler(Usb_OnDeviceArrived);
            usb.OnDeviceRemoved += new EventHandler(Usb_OnDeviceRemoved);
            usb.OnSpecifiedDeviceArrived += new EventHandler(Usb_OnSpecifiedDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(Usb_OnSpecifiedDeviceRemoved);

            //实时数据定时器
            TimerSend.Elapsed += new System.Timers.ElapsedEventHandler(TimerSend_Elapsed);
        }

        #region delegate
        /// <summary>
        /// 窗口载入事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The hook needs the window's HwndSource, which exists once the window has a handle.
            // From then on every window message is handed to the USB library in WndProc.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(new HwndSourceHook(WndProc));

            // Asks the USB library to look for a meter that is already plugged in, after the
            // message hook is in place.
            usb.CheckDevicePresent();

            // Each grid is bound once to its collection. Later code only clears and refills the
            // collections, so these bindings stay valid.
            RealDataGrid.ItemsSource = Data_Device0;
            ImportDataGrid.ItemsSource = Data_Device1;
            ExcelDataGrid.ItemsSource = Data_Device2;

            //数据图系列
            dataSeries0 = new DataSeries();
            dataSeries1 = new DataSeries();
            dataSeries2 = new DataSeries();

            _Chart0.Series.Add(dataSeries0);
            _Chart0.ToolBarEnabled = true;

            _Chart1.Series.Add(dataSeries1);
            _Chart1.ToolBarEnabled = true;
 
            _Chart2.Series.Add(dataSeries2);
            _Chart2.ToolBarEnabled = true;

            // Ten sample columns fill each chart until real data arrives. Start_Click clears
            // _Chart0's sample only while that series is still drawn as columns. The import and
            // file paths clear their own series before adding points.
            int[] m = { 70, 40, 60, 25, 55, 70, 40, 60, 25, 55 };
            for (int i = 0; i < 10; i++)
            {
                DataPoint dataPoint = new DataPoint();
                dataPoint.XValue = i;
                dataPoint.YValue = m[i];

                DataPoint dataPoint1 = new DataPoint();              
                dataPoint1.XValue = i;
                dataPoint1.YValue = m[i];

                DataPoint dataPoint2 = new DataPoint();
                dataPoint2.XValue = i;
                dataPoint2.YValue = m[i];

                dataSeries0.RenderAs = RenderAs.Column;
                dataSeries0.DataPoints.Add(dataPoint);

                dataSeries1.RenderAs = RenderAs.Column;
                dataSeries1.DataPoints.Add(dataPoint1);

                dataSeries2.RenderAs = RenderAs.Column;
                dataSeries2.DataPoints.Add(dataPoint2);
            }

            // Cached from settings; the dialog arrow handlers change these copies and OK_Click
            // writes them back.
            LowAlarm = Properties.Settings.Default.LowAlarm;
            HighAlarm = Properties.Settings.Default.HighAlarm;

            //移除2、3选项卡
            foreach (TabItem tb in tabControl.Items)
            {
                // Every tab is recorded in its XAML order before any removal.
                // TabItemCollection[0], [1] and [2] therefore keep pointing at the real-time,
                // import and file tabs for the tab buttons, printing and saving, even while a tab
                // is absent from the control.
                TabItemCollection.Add(tb);
            }
            
            // Removing index 1 twice takes out the second and then the third tab, leaving only the
            // real-time tab. Each removal is guarded in case fewer tabs exist.
            if (tabControl.Items.Count > 1) tabControl.Items.RemoveAt(1);
            if (tabControl.Items.Count > 1) tabControl.Items.RemoveAt(1);

            //USB数据传输控制时间
            TimerUpdate.Interval = 400;
            // Only the handler is attached here; the timer is started by StartImport_Click.
            TimerUpdate.Elapsed += new System.Timers.ElapsedEventHandler(TimerUpdate_Elapsed);
        }
        /// <summary>
        /// Watchdog tick on a pool thread. A tick that finds IsUpdate clear only sets it. A tick
        /// that finds it still set means no Send-mode data came since the last tick, so it resends
        /// the next-block packet and counts the resend. After the last block arrives, the next tick
        /// arms the flag and the following five ticks resend. After roughly six ticks, about 2.4 s
        /// of silence, CountUpdate reaches 5 and the download ends.
        /// </summary>
        void TimerUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (IsUpdate == true)
                {
                    buffer.Clear();
                    usb.SpecifiedDevice.SendData(send);
                    CountUpdate++;
                    if (CountUpdate > 4)
                    {
                        // Giving up resets the counters and flag and stops the timer.
                        // Restore_Completed then runs on the UI thread through the Completed event
                        // of a trivial dispatcher operation, so whatever was collected is still
                        // decoded.
                        CountUpdate = 0;
                        QuitNum = 0;
                        IsUpdate = false;
                        buffer.Clear();
                        TimerUpdate.Stop();
                        DispatcherOperation restore = Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            Application.Current.MainWindow.Name = "Main";
                        }));
                        restore.Completed += new EventHandler(Restore_Completed);
                    }
                }
                else IsUpdate = true;
            }
            catch (Exception ex)
            {
                // A failed send, including a missing device object, stops the watchdog and shows
                // the exception text.
                TimerUpdate.Stop();
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 关闭窗口时响应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainWindow_Closed(object sender, EventArgs e)
        {
            // Stops polling; Environment.Exit then ends the whole process, including any timer,
            // USB or alarm-sound threads still running.
            TimerSend.Close();
            Close();
            Environment.Exit(0); 
        }

        /// <summary>
        /// 发送握手数据包
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void TimerSend_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Real and Single modes both poll with this one fixed request. The reply is routed by
            // Mode in the default branch of Usb_OnDataRecieved.
            byte[] send_data = new byte[] { 0x00, 0xb3, 0x00, 0x00, 0x00, 0, 0, 0, 0 };

            try
            { 
                // If the device object has vanished, polling ends: Mode returns to Init and
                // IsStart marks polling stopped. The button is redrawn through the Dispatcher
                // because this runs on a timer thread.
                if (usb.SpecifiedDevice != null)
                    usb.SpecifiedDevice.SendData(send_data);
                else
                {
                    Mode = _Mode.Init;
                    IsStart = true;
                    Dispatcher.BeginInvoke(new System.Action(() => Button_Start(IsStart)));

                    TimerSend.Stop();
                }
            }
            catch (Exception)
            {
                // A throwing send also resets Mode and stops polling, but leaves IsStart and the
                // button as they are.
                Mode = _Mode.Init;
                TimerSend.Stop();
            }
        }

        /// <summary>
        /// Clearing State_Info marks the meter as gone for the Start and import buttons. The start
        /// button is reset and the window re-enabled.
        /// </summary>
        void Usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            State.Content = this.FindResource("string15") as string;
            State_Info.Content = "";
            IsStart = true;
            Button_Start(IsStart);
            IsEnabled = true;
        }
       
        /// <summary>
        /// Filling State_Info, for example with "VID=64BD PID=74E3", lets the Start and import
        /// paths run, since they only check that it is non-empty. Bytes left from an earlier
        /// session are dropped.
        /// </summary>
        void Usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            State.Content = this.FindResource("string14") as string;
            State_Info.Content = string.Format("VID={0:X4} PID={1:X4}", usb.VendorId, usb.ProductId);
            IsStart = true;
            Button_Start(IsStart);

            RecieveBuffer.Clear();
        }

        void Usb_OnDeviceRemoved(object sender, EventArgs e)
        {}

        void Usb_OnDeviceArrived(object sender, EventArgs e)
        {}
       
        void Usb_OnDataSend(object sender, EventArgs e)
        {}

        /// <summary>
        /// 接收USB设备传入数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void Usb_OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            // Bytes are only collected here; decoding that touches controls happens on the UI
            // thread in Restore_Completed or Task_Completed. Those are reached through the
            // Completed event of a dispatcher operation whose own action just assigns the window
            // name. All exceptions are swallowed, so a failed send or parse simply drops that
            // report.
            try
            {
                switch (Mode)
                {
                    // Send mode collects history. Any arriving bytes clear the watchdog flag and
                    // counter, so TimerUpdate_Elapsed does not resend while data is flowing.
                    case _Mode.Send:
                        {
                            buffer.AddRange(args.data);
                            IsUpdate = false;
                            CountUpdate = 0;
       
                            // A full report of nine or more bytes loses its first byte, and the
                            // rest is appended to RecieveBuffer. If any of the next eight bytes is
                            // 0xff, the history is complete and Restore_Completed decodes it.
                            // Otherwise the next block is requested at once and the UI shows the
                            // running byte count. For example, 00 4B 05 DC 4B 05 DC 4B 05 appends
                            // eight bytes with no 0xff and asks for more.
                            if (buffer.Count >= 9)
                            {
                                buffer.RemoveAt(0);
                                RecieveBuffer.AddRange(buffer);
                                if (buffer[0] == 0xff || buffer[1] == 0xff || buffer[2] == 0xff || buffer[3] == 0xff
                                    || buffer[4] == 0xff || buffer[5] == 0xff || buffer[6] == 0xff || buffer[7] == 0xff)
                                {
                                    buffer.Clear();
                                    DispatcherOperation restore = Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                                    {
                                        Application.Current.MainWindow.Name = "Main";
                                    }));
                                     restore.Completed += new EventHandler(Restore_Completed);                              

                                }
                                else
                                {
                                    buffer.Clear();
                                    usb.SpecifiedDevice.SendData(send);

                                    DispatcherOperation progress = Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                                    {
                                        Application.Current.MainWindow.Name = "Main";
                                    }));
                                    progress.Completed += new EventHandler(Progress_Completed);
                                }
                                return;
                            }

                            // A shorter report is scanned for 0xff anywhere. If one is found, the
                            // first byte is dropped, the rest appended, and decoding begins.
                            // Without a 0xff, the partial bytes are appended as they are and the
                            // next block is requested.
                            for (int i = 0; i < buffer.Count; i++)
                            {
                                if (buffer[i] == 0xff)         //接收完成
                                {
                                    buffer.RemoveAt(0);
                                    RecieveBuffer.AddRange(buffer);
                                    buffer.Clear();

                                    DispatcherOperation restore = Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                                    {
                                        Application.Current.MainWindow.Name = "Main";
                                    }));
                                    restore.Completed += new EventHandler(Restore_Completed);
 
                                    return;
                                }
                            }

                            RecieveBuffer.AddRange(buffer);
                            buffer.Clear();
                           
                            usb.SpecifiedDevice.SendData(send);
                        }
                        break;
                    // Download mode waits for the handshake reply. Once nine bytes have gathered,
                    // Analyse.AnswerBackHistory judges the latest report, args.data. Acceptance
                    // switches to Send and requests the history. Rejection resends the handshake
                    // up to 10 times, counted in QuitNum, before leaving Mode at Init.
                    case _Mode.Download:
                        RecieveBuffer.AddRange(args.data);
                        if (RecieveBuffer.Count >= 9)
                        {
                            // Mode drops to Init and the buffer empties before the check, so a
                            // thrown check, which the catch swallows, leaves the exchange idle.
                            Mode = _Mode.Init;
                            RecieveBuffer.Clear();
                            IsSend = Analyse.AnswerBackHistory(args.data);
                            if(IsSend == true)
                            {
                                Mode = _Mode.Send;
                                buffer.Clear();
                                SendHID(Mode);
                                CountUpdate = 0;
                            }
                            else
                            {
                                QuitNum++;
                                if (QuitNum > 10)
                                {
                                    QuitNum = 0;
                                }
                                else
                                {
                                    Mode = _Mode.Download;
                                    buffer.Clear();
                                    SendHID(Mode);
                                }
                            }
                        }
                        break;
                    default:
                        // Task_Completed reads and clears the list on the UI thread.
                        lock (RecieveBuffer)
                            RecieveBuffer.AddRange(args.data);

                        // Replies shorter than nine bytes wait for more. The first complete reply
                        // after start-up is thrown away and the request for the current Mode is
                        // sent again. Each later one is decoded by Task_Completed on the UI
                        // thread.
                        if (RecieveBuffer.Count >= 9)     //1st
                        {
                            if (IsFirst)
                            {
                                IsFirst = false;
                                RecieveBuffer.Clear();
                                SendHID(Mode);
                                return;
                            }

                            DispatcherOperation task = Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                Application.Current.MainWindow.Name = "Main";
                            }));
                            task.Completed += new EventHandler(Task_Completed);
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 显示接收进度
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Progress_Completed(object sender, EventArgs e)
        {
            // Shows how many history bytes have been gathered so far; it runs on the UI thread
            // after each full block in Send mode.
            DownloadProgress.Content = "      " + this.FindResource("string23") + RecieveBuffer.Count.ToString() + "bytes";
        }

        /// <summary>
        /// TabItem2关联数据处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Restore_Completed(object sender, EventArgs e)
        {
            // Decodes the collected history on the UI thread. RecieveBuffer starts with an 8-byte
            // block header, read by Analyse.AnalysisReadHistoryHeader for start date, time and
            // weighting. Next comes one byte of seconds between samples, then three-byte groups
            // that each hold two 12-bit readings. A group starting with 0xfd begins a new block
            // header. A group starting with 0xff, or running out of bytes, ends the import and
            // re-enables StartImport.
            Analyse._Member meaData = new Analyse._Member();
            DataPoint dataPoint = new DataPoint();

            byte[] buffer = new byte[65];

            ushort time = 0x0001;      //s

            // The watchdog is stopped first, whether this was reached through an end marker or
            // through the watchdog giving up.
            TimerUpdate.Stop();     

            switch (Mode)
            {
                case _Mode.Send:
                    {
                        //获取表头信息
                        try
                        {
                            // An empty buffer means the meter returned nothing. The warning shows
                            // 0 followed by the string18 text, and the import button is
                            // re-enabled.
                            if(RecieveBuffer.Count > 0)
                                buffer = RecieveBuffer.GetRange(0, 8).ToArray<byte>();
                            else
                            {
                                MessageBox.Show("0" + this.FindResource("string18"), "SoundLevelMeter",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                                RecieveBuffer.Clear();
                                StartImport.IsEnabled = true;
                                return;
                            }
                            if (RecieveBuffer.Count == 0 || buffer[0] == 0xff)
                            {
                                MessageBox.Show("0" + this.FindResource("string18"), "SoundLevelMeter",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                                RecieveBuffer.Clear();
                                StartImport.IsEnabled = true;
                                return;
                            }
                            meaData = Analyse.AnalysisReadHistoryHeader(buffer);

                            // The header's date and time are joined and parsed with the current
                            // culture; a failure lands in the outer catch.
                            DateTime time_start = Convert.ToDateTime(meaData.Date + " " + meaData.Time);

                            string weighting = meaData.Weighting;

                            RecieveBuffer.RemoveRange(0, 8);

                            // This single byte is the step in seconds added to the timestamp after
                            // every sample, so it ranges from 0 to 255.
                            time = RecieveBuffer[0];
                            RecieveBuffer.RemoveAt(0);

                            Data_Device1.Clear();
                            dataSeries1.DataPoints.Clear();

                            // Each pass consumes one three-byte group and adds two rows and two
                            // chart points. A failure inside a pass, such as fewer than three
                            // bytes left, clears the buffer and ends the loop rather than the
                            // whole import.
                            while (true)
                            {

                                try
                                {
                                    //读取数据
                                    if (RecieveBuffer.Count > 0)
                                    {
                                        buffer = RecieveBuffer.GetRange(0, 3).ToArray<byte>();

                                        if (buffer[0] == 0xfd)
                                        {

                                            //读取下一段数据（253截断符号）                                            
                                            buffer = RecieveBuffer.GetRange(0, 8).ToArray<byte>();

                                            meaData = Analyse.AnalysisReadHistoryHeader(buffer);

                                            time_start = Convert.ToDateTime(meaData.Date + " " + meaData.Time);

                                            weighting = meaData.Weighting;

                                            RecieveBuffer.RemoveRange(0, 8);

                                            // The new block brings its own interval byte, and the
                                            // three bytes after it become the group decoded in
                                            // this same pass.
                                            time = RecieveBuffer[0];
                                            RecieveBuffer.RemoveAt(0);

                                            buffer = RecieveBuffer.GetRange(0, 3).ToArray<byte>();

                                            RecieveBuffer.RemoveRange(0, 3);
                                        }

                                        else RecieveBuffer.RemoveRange(0, 3);

                                        // 0xff in the group's first byte marks the end of the
                                        // history; remaining bytes are discarded.
                                        if (buffer[0] == 0xff)
                                        {
                                            RecieveBuffer.Clear();

                                            StartImport.IsEnabled = true;

                                            break;
                                        }
                                    dataPoint = new DataPoint();
                                    meaData = new Analyse._Member();

                                    // Bytes b0 b1 b2 pack two 12-bit counts, each divided by 20 to
                                    // give a reading. The first is b0 shifted left 4 plus the high
                                    // nibble of b1; the second is b1's low nibble shifted left 8
                                    // plus b2. With 4B 05 DC the first is 75×16+0 = 1200, giving
                                    // 60.0, and the second is 5×256+220 = 1500, giving 75.0. A
                                    // count can reach 4095, which gives 204.75.
                                    ushort x = (buffer[0]);
                                    x <<= 4;
                                    meaData.MeaValue = (float)((x + (buffer[1] >> 4)) / 20d);
                                    // NO follows the collection count, so rows number 1, 2, 3 and
                                    // on across all blocks, and the chart X value uses the same
                                    // number.
                                    meaData.NO = (ushort)(Data_Device1.Count + 1);
                                    meaData.Weighting = weighting;
                                    meaData.Time = time_start.ToLongTimeString();
                                    meaData.Date = time_start.ToShortDateString();

                                    // Each sample advances the clock by the interval byte. With an
                                    // interval of 2, the two readings of one group are stamped t
                                    // and t+2 s.
                                    time_start = time_start.AddSeconds(time);

                                    dataPoint.XValue = meaData.NO;
                                    dataPoint.YValue = meaData.MeaValue;

                                    dataSeries1.RenderAs = RenderAs.SplineArea;
                                    dataSeries1.DataPoints.Add(dataPoint);

                                    // Alarm flags use the saved limits; a value exactly at a limit
                                    // counts as neither low nor high.
                                    if (meaData.MeaValue < Properties.Settings.Default.LowAlarm)
                                        meaData.LowEffect = true;
                                    else
                                        if (meaData.MeaValue > Properties.Settings.Default.HighAlarm)
                                            meaData.HighEffect = true;
                                        else
                                        {
                                            meaData.LowEffect = false;
                                            meaData.HighEffect = false;
                                        }

                                    Data_Device1.Add(meaData);

                                    dataPoint = new DataPoint();
                                    meaData = new Analyse._Member();

                                    x = (byte)(((buffer[1]) & 0x0f));
                                    x <<= 8;
                                    meaData.MeaValue = (float)((x + buffer[2]) / 20d);
                                    meaData.NO = (ushort)(Data_Device1.Count + 1);
                                    meaData.Weighting = weighting;
                                    meaData.Time = time_start.ToLongTimeString();
                                    meaData.Date = time_start.ToShortDateString();

                                    time_start = time_start.AddSeconds(time);
                                    dataPoint.XValue = meaData.NO;
                                    dataPoint.YValue = meaData.MeaValue;
                                    dataSeries1.RenderAs = RenderAs.SplineArea;
                                    dataSeries1.DataPoints.Add(dataPoint);

                                    if (meaData.MeaValue < Properties.Settings.Default.LowAlarm)
                                        meaData.LowEffect = true;
                                    else
                                        if (meaData.MeaValue > Properties.Settings.Default.HighAlarm)
                                            meaData.HighEffect = true;
                                        else
                                        {
                                            meaData.LowEffect = false;
                                            meaData.HighEffect = false;
                                        }

                                    Data_Device1.Add(meaData);
                                    }
                                    else
                                    {
                                        StartImport.IsEnabled = true;

                                        break;
                                    }
                                }
                                catch
                                {
                                    RecieveBuffer.Clear();
                                    StartImport.IsEnabled = true;
                                    break;
                                }
                            }
                            // On success the mode returns to Init, and the progress label shows
                            // the number of decoded rows.
                            Mode = _Mode.Init;
                            DownloadProgress.Content = "      " + this.FindResource("string37") 
                                + " " + Data_Device1.Count.ToString();
                        }
                        catch (Exception ex)
                        {
                            // A short or unreadable header ends the import with its error shown.
                            Mode = _Mode.Init;
                            RecieveBuffer.Clear();
                            StartImport.IsEnabled = true;
                            MessageBox.Show(ex.Message);
                            return;
                        }

                    }
                    break;
                // Any other mode reaching here, such as the watchdog giving up while still in
                // Download, resets to Init and drops the buffer.
                default:
                    Mode = _Mode.Init;
                    RecieveBuffer.Clear();
                    break;
            }

        }

        /// <summary>
        /// 接收数据处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Task_Completed(object sender, EventArgs e)
        {
            // Handles one nine-byte reply on the UI thread according to Mode. Each branch copies
            // the first nine bytes out of RecieveBuffer and clears it under the same lock the
            // receiver takes, then parses them with Analyse.AnalysisReadPoint. Real updates the
            // live display, chart and table. Settings_Read fills the settings dialog, and Single
            // updates the large reading.
            Analyse._Member meaData = new Analyse._Member();
            DataPoint dataPoint = new DataPoint();

            byte[] buffer = new byte[65];

            switch (Mode)
            {
                case _Mode.Real:
                    try
                    {
                        lock (RecieveBuffer)
                        {
                            buffer = RecieveBuffer.GetRange(0, 9).ToArray<byte>();

                            RecieveBuffer.Clear();
                        }

                        meaData = Analyse.AnalysisReadPoint(buffer);

                        meaData.NO = (ushort)(Data_Device0.Count + 1);

                        // Any comma in the label's text becomes a dot, so a culture with a comma
                        // decimal separator still shows 63.4 rather than 63,4.
                        SoundLevel.Content = meaData.MeaValue;          //Label

                        SoundLevel.Content = SoundLevel.Content.ToString().Replace(',', '.');

                        meaData.Time = DateTime.Now.ToLongTimeString();

                        meaData.Date = DateTime.Now.Date.ToShortDateString();

                        if (meaData.Mode == "FAST")
                        {
                            Fast.Visibility = Visibility.Visible;       //Label
                            Slow.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            Fast.Visibility = Visibility.Hidden;
                            Slow.Visibility = Visibility.Visible;
                        }

                        Max.Content = meaData.Max;        //Label

                        WeightingLabel.Content = meaData.Weighting;

                        // Range selects the scale limits shown beside the reading, and an unknown
                        // value keeps the previous ones. Under or Over lights when the reading
                        // falls outside them; for example, range 2 gives 50 to 100, so 47.5 shows
                        // Under.
                        switch (meaData.Range)
                        {
                            case 0:
                                SoundHigh.Content = 130;
                                SoundLow.Content = 30;
                                break;
                            case 1:
                                SoundHigh.Content = 80;
                                SoundLow.Content = 30;
                                break;
                            case 2:
                                SoundHigh.Content = 100;
                                SoundLow.Content = 50;
                                break;
                            case 3:
                                SoundHigh.Content = 110;
                                SoundLow.Content = 60;
                                break;
                            case 4:
                                SoundHigh.Content = 130;
                                SoundLow.Content = 80;
                                break;
                            default:
                                break;
                        }

                        if (meaData.MeaValue < float.Parse(SoundLow.Content.ToString()))
                            Under.Visibility = Visibility.Visible;
                        else Under.Visibility = Visibility.Hidden;

                        if (meaData.MeaValue > float.Parse(SoundHigh.Content.ToString()))
                            Over.Visibility = Visibility.Visible;
                        else Over.Visibility = Visibility.Hidden;

                        dataPoint.XValue = meaData.NO;
                        dataPoint.YValue = meaData.MeaValue;
                        dataSeries0.RenderAs = RenderAs.SplineArea;
                        dataSeries0.DataPoints.Add(dataPoint);

                        if (meaData.MeaValue < Properties.Settings.Default.LowAlarm)
                            meaData.LowEffect = true;
                        else
                            if (meaData.MeaValue > Properties.Settings.Default.HighAlarm)
                                meaData.HighEffect = true;
                            else
                            {
                                meaData.LowEffect = false;
                                meaData.HighEffect = false;
                            }

                        Data_Device0.Add(meaData);

                        // Scrolls the grid so the newest row stays visible.
                        RealDataGrid.ScrollIntoView(meaData);

                        // With sounds on, a reading below the low limit plays lowalarm.wav and one
                        // above the high limit plays highalarm.wav. Both are loaded by relative
                        // path.
                        if (Properties.Settings.Default.SoundOpen == true)
                        {
                            if (meaData.MeaValue < Properties.Settings.Default.LowAlarm)
                            {
                                player.SoundLocation = "lowalarm.wav";
                                player.Load();

                                new Thread(() =>
                                {
                                    player.Play();
                                }).Start();
                            }
                            else
                                if (meaData.MeaValue > Properties.Settings.Default.HighAlarm)
                                {
                                    player.SoundLocation = "highalarm.wav";
                                    player.Load();

                                    new Thread(() =>
                                    {
                                        player.Play();
                                    }).Start();
                                }
                        }

                    }
                    catch (Exception)
                    {
                        // A short buffer or a parse failure drops only this reply; polling goes on
                        // with the next tick.
                        RecieveBuffer.Clear();

                        break;
                    }
                    break;

                case _Mode.Settings_Read:
                    // Mode returns to Init before parsing, so this reading is taken once. Later
                    // replies fall to the default case until a mode is set again.
                    Mode = _Mode.Init;
                    try
                    {
                        lock (RecieveBuffer)
                        {
                            buffer = RecieveBuffer.GetRange(0, 9).ToArray<byte>();

                            RecieveBuffer.Clear();
                        }

                        meaData = Analyse.AnalysisReadPoint(buffer);

                        // A reply arriving after the dialog was closed is dropped here.
                        if (SetPage == null)
                        {
                            return;
                        }

                        if (meaData.Mode == "FAST")
                        {
                            SetPage.FastCheck.IsChecked = true;
                            SetPage.SlowCheck.IsChecked = false;
                        }
                        else
                        {
                            SetPage.FastCheck.IsChecked = false;
                            SetPage.SlowCheck.IsChecked = true;
                        }

                        if (meaData.Max == "MAX")
                            SetPage.MaxCheck.IsChecked = true;
                        else
                            SetPage.MaxCheck.IsChecked = false;

                        if (meaData.Weighting == "C")
                        {
                            SetPage.ACheck.IsChecked = false;
                            SetPage.CCheck.IsChecked = true;
                        }
                        else
                        {
                            SetPage.ACheck.IsChecked = true;
                            SetPage.CCheck.IsChecked = false;
                        }

                        // The meter's range value is used directly as the position in the dialog's
                        // Range list.
                        SetPage.Range.SelectedIndex = meaData.Range;

                        // Reading settings took over the Mode that real-time polling was using, so
                        // running polling is stopped and the button shows Start again.
                        if (IsStart == false)
                        {
                            IsStart = true;
                            TimerSend.Stop();
                            Button_Start(IsStart);
                        }

                    }
                    catch (Exception)
                    {
                        RecieveBuffer.Clear();

                        break;
                    }
                    break;

                case _Mode.Single:
                    try
                    {
                        lock (RecieveBuffer)
                        {
                            buffer = RecieveBuffer.GetRange(0, 9).ToArray<byte>();

                            RecieveBuffer.Clear();
                        }

                        meaData = Analyse.AnalysisReadPoint(buffer);

                        SoundBlue.Text = meaData.MeaValue.ToString();
                    }
                    catch
                    {}
                    break;
                default:
                    // Replies in any other mode reset to Init and are dropped.
                    Mode = _Mode.Init;
                    RecieveBuffer.Clear();
                    break;

            }

        }
        #endregion

        #region
        /// <summary>
        /// 窗口消息回调函数
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Repackages each WPF window message as a Windows Forms Message for
            // UsbHidPort.ParseMessages. It returns zero and leaves handled false, so WPF still
            // processes every message as usual.
            System.Windows.Forms.Message m = new System.Windows.Forms.Message();

            m.HWnd = hwnd;
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;

            usb.ParseMessages(ref m);

            return IntPtr.Zero;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Register with the OS for plug/unplug notifications.
            base.OnSourceInitialized(e);

            IntPtr hwnd = new WindowInteropHelper(this).Handle;

            // Register to receive Queries and System Device Changes.
            usb.RegisterHandle(hwnd);
        }
        #endregion

        /// <summary>
        /// 发送USB命令
        /// </summary>
        /// <param name="mode"></param>
        private void SendHID(_Mode mode)
        {
            // Builds the request for a mode from Analyse and sends it to the meter. Real,
            // Settings_Read and Single all use the same read-point request and are told apart only
            // by how Task_Completed handles the reply. Any other mode resets Mode to Init. With no
            // device, Mode resets and the window is re-enabled.
            try
            {
                List<byte> send_data = new List<byte> { };

                switch (mode)
                {
                    case _Mode.Send:
                        send_data.AddRange(Analyse.ReadHistory());
                        break;
                    case _Mode.Real:
                        send_data.AddRange(Analyse.ReadPoint());
                        break;
                    case _Mode.Settings_Read:
                        send_data.AddRange(Analyse.ReadPoint());
                        break;
                    case _Mode.Download:
                        send_data.AddRange(Analyse.HandshakeHistory());
                        break;

                    case _Mode.Single:
                        send_data.AddRange(Analyse.ReadPoint());
                        break;
                    default:
                        Mode = _Mode.Init;
                        break;
                }

                if (usb.SpecifiedDevice != null)
                { 
                    usb.SpecifiedDevice.SendData(send_data.ToArray());
                }
                else
                {
                    Mode = _Mode.Init;
                    IsEnabled = true;
                }
            }
            catch (Exception)
            {
                // On failure, polling stops, Mode resets, and State_Info is refilled with the ids.
                TimerSend.Stop();
                Mode = _Mode.Init;
                State_Info.Content = string.Format("VID={0:X4} PID={1:X4}", usb.VendorId, usb.ProductId);
                IsEnabled = true;
            }
        }

        /// <summary>
        /// 定义图形基准线
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="high"></param>
        /// <param name="low"></param>
        private void ChartLine(Chart obj, int high, int low)
        {
            // Removes up to two trend lines from the front of the chart's collection, then adds a
            // high line and a low line in two different colours. Repeated calls on a chart with no
            // other trend lines therefore keep exactly two.
            if (obj.TrendLines.Count > 0) obj.TrendLines.RemoveAt(0);
            if (obj.TrendLines.Count > 0) obj.TrendLines.RemoveAt(0);

            TrendLine tendLine = new TrendLine();

            tendLine.LineThickness = 1;
            tendLine.LineColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0xc7, 0x15, 0x70));
            tendLine.Value = high;

            TrendLine tendLine1 = new TrendLine();

            tendLine1.LineThickness = 1;
            tendLine1.LineColor = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0x22, 0x8b, 0x22));

            tendLine1.Value = low;

            obj.TrendLines.Add(tendLine);
            obj.TrendLines.Add(tendLine1);
        }
        /// <summary>
        /// 打印图形
        /// </summary>
        private void PrintChart()
        {
            // Prints the chart of whichever recorded tab is selected. The comparison is by tab
            // object, so it works whatever the tab's position; a cancelled dialog prints nothing.
            try
            {
                PrintDialog printDlg = new PrintDialog();
                Nullable<Boolean> dlgResult = printDlg.ShowDialog();

                if (dlgResult == true)
                {
                    if(tabControl.SelectedItem == TabItemCollection[0])
                        printDlg.PrintVisual(_Chart0, "Print Chart");
                    else if (tabControl.SelectedItem == TabItemCollection[1]) 
                        printDlg.PrintVisual(_Chart1, "Print Chart");
                    else if (tabControl.SelectedItem == TabItemCollection[2])  
                        printDlg.PrintVisual(_Chart2, "Print Chart");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 单前测量按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RealButton_Click(object sender, RoutedEventArgs e)
        {
            // Swaps the live panel for the single-reading panel and starts polling at the
            // configured interval in Single mode, so replies update SoundBlue only. IsStart is
            // left unchanged.
            RealDockPanel.Visibility = Visibility.Collapsed;
            BlueDockPanel.Visibility = Visibility.Visible;

            TimerSend.Interval = Properties.Settings.Default.Interval * 1000 - 5;

            TimerSend.Start();
            Mode = _Mode.Single;
        }
        /// <summary>
        /// 返回原面板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Recover_Click(object sender, RoutedEventArgs e)
        {
            // Returning restores Real handling only if real-time polling is marked running;
            // otherwise Mode is left as it is.
            RealDockPanel.Visibility = Visibility.Visible;
            BlueDockPanel.Visibility = Visibility.Collapsed;

            if (IsStart == false)
            {
                Mode = _Mode.Real;
            }

        }
        /// <summary>
        /// 刷新TabItem2数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshData_Click(object sender, RoutedEventArgs e)
        {
            // Recomputes the alarm flags of every file row against the current limits. Removing
            // every row and adding it back makes the bound grid rebuild its rows with the updated
            // flags. The chart's trend lines are then redrawn at the same limits.
            List<Analyse._Member> tempData = new List<Analyse._Member>();

            foreach (Analyse._Member member in Data_Device2)
            {
                tempData.Add(member);
            }
            Data_Device2.Clear();

            foreach (Analyse._Member member in tempData)
            {
                if (member.MeaValue < Properties.Settings.Default.LowAlarm)
                    member.LowEffect = true;
                else
                    if (member.MeaValue > Properties.Settings.Default.HighAlarm)
                        member.HighEffect = true;
                    else
                    {
                        member.LowEffect = false;
                        member.HighEffect = false;
                    }
                Data_Device2.Add(member);
            }
            ChartLine(_Chart2, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);
        }
        /// <summary>
        /// 刷新TabItem0数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshReal_Click(object sender, RoutedEventArgs e)
        {
            // Same rebuild as RefreshData_Click, applied to the live rows and _Chart0.
            List<Analyse._Member> tempData = new List<Analyse._Member>();

            foreach (Analyse._Member member in Data_Device0)
            {
                tempData.Add(member);
            }
            Data_Device0.Clear();

            foreach (Analyse._Member member in tempData)
            {
                if (member.MeaValue < Properties.Settings.Default.LowAlarm)
                    member.LowEffect = true;
                else
                    if (member.MeaValue > Properties.Settings.Default.HighAlarm)
                        member.HighEffect = true;
                    else
                    {
                        member.LowEffect = false;
                        member.HighEffect = false;
                    }
                Data_Device0.Add(member);
            }
            ChartLine(_Chart0, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);
        }
        /// <summary>
        /// 刷新TabItem1数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Same rebuild as RefreshData_Click, applied to the downloaded rows and _Chart1.
            List<Analyse._Member> tempData2 = new List<Analyse._Member>();

            foreach (Analyse._Member member in Data_Device1)
            {
                tempData2.Add(member);
            }
            Data_Device1.Clear();

            foreach (Analyse._Member member in tempData2)
            {
                if (member.MeaValue < Properties.Settings.Default.LowAlarm)
                    member.LowEffect = true;
                else
                    if (member.MeaValue > Properties.Settings.Default.HighAlarm)
                        member.HighEffect = true;
                    else
                    {
                        member.LowEffect = false;
                        member.HighEffect = false;
                    }
                Data_Device1.Add(member);
            }
            ChartLine(_Chart1, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);
        }

        /// <summary>
        /// 实时测量按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RealTime_Click(object sender, RoutedEventArgs e)
        {
            // Re-adds the tab if it was closed, then finds its current position by walking the
            // items, because closing and re-adding tabs changes their order. The loop stops at the
            // match, so the count is its index.
            if (!tabControl.Items.Contains(TabItemCollection[0]))
            {
                tabControl.Items.Add(TabItemCollection[0]);
            }

            int SelectedTabIndex = 0;

            foreach (TabItem ti in tabControl.Items)
            {
                if (ti == TabItemCollection[0])
                {
                    break;
                }
                SelectedTabIndex++;
            }
            tabControl.SelectedIndex = SelectedTabIndex;
        }
        /// <summary>
        /// 导入测量按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Works like RealTime_Click for the import tab, and also readies a new import by
            // enabling StartImport and clearing the progress text.
            if (!tabControl.Items.Contains(TabItemCollection[1]))
            {
                tabControl.Items.Add(TabItemCollection[1]);
            }

            int SelectedTabIndex = 0;

            foreach (TabItem ti in tabControl.Items)
            {
                if (ti == TabItemCollection[1])
                {
                    break;
                }
                SelectedTabIndex++;
            }
            tabControl.SelectedIndex = SelectedTabIndex;

            StartImport.IsEnabled = true;

            DownloadProgress.Content = "";         
        }
        /// <summary>
        /// 打开Excel文件
        /// </summary>
        private void OpenExcel()
        {
            // Loads an .xls file through the Excel helper into Data_Device2 and _Chart2. The first
            // table row is dropped before reading. Each remaining row must have NO, MeaValue,
            // Weighting, Time and Date columns, the names SaveExcel writes. A missing column or
            // unparsable value stops the load at that row with a message and leaves the rows
            // already added.
            try
            {
                Excel ea = new Excel(string.Empty, string.Empty);

                System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

                ofd.Filter = "Excel(*.xls)|*.xls";
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DataTable dt = ea.Import(ofd.FileName);

                    dt.Rows.RemoveAt(0);

                    Data_Device2.Clear();

                    dataSeries2.DataPoints.Clear();
                    // Max and min start at 0 and 1000 and follow each point's value. The summary
                    // shows them with one decimal, for example 63.47 as 63.5.
                    double max = 0, min = 1000;
                    foreach (DataRow dr in dt.Rows)
                    {
                        Analyse._Member MeaData = new Analyse._Member();

                        MeaData.NO = Convert.ToUInt16(dr["NO"].ToString());

                        MeaData.MeaValue = float.Parse(dr["MeaValue"].ToString());

                        MeaData.Weighting = dr["Weighting"].ToString();

                        MeaData.Time = dr["Time"].ToString();

                        MeaData.Date = dr["Date"].ToString();

                        DataPoint d = new DataPoint();

                        d.XValue = MeaData.NO;
                        d.YValue = MeaData.MeaValue;

                        if (max < d.YValue) max = d.YValue;
                        if (min > d.YValue) min = d.YValue;

                        dataSeries2.RenderAs = RenderAs.SplineArea;
                        dataSeries2.DataPoints.Add(d);

                        if (MeaData.MeaValue < Properties.Settings.Default.LowAlarm)
                            MeaData.LowEffect = true;
                        else
                            if (MeaData.MeaValue > Properties.Settings.Default.HighAlarm)
                                MeaData.HighEffect = true;
                            else
                            {

                                MeaData.LowEffect = false;
                                MeaData.HighEffect = false;
                            }

                        Data_Device2.Add(MeaData);
                    }
                    
                    ChartLine(_Chart2, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);
                    Result.Content = (this.FindResource("button4") as string) + " " + ofd.FileName;
                    // The summary shows the file name beside the full path in Result, plus the row
                    // count and the extremes.
                    FileNumber.Text = Path.GetFileName(ofd.FileName);
                    Record.Text = Data_Device2.Count.ToString();
                    MaxValue.Text = max.ToString("f1");
                    MinValue.Text = min.ToString("f1");
                    ofd = null;
                }
                else
                {
                    ofd = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// 保存Excel文件
        /// </summary>
        /// <param name="item"></param>
        private void SaveExcel(string item)
        {
            // Writes the live or downloaded rows to an .xls file the user picks. item is compared
            // with the recorded tab headers to choose Data_Device0 or Data_Device1; any other
            // value returns without saving. The computer name from the environment is passed to
            // the Excel helper.
            try
            {
                string serverName = Environment.GetEnvironmentVariable("computername");

                Excel ea = new Excel(serverName, string.Empty);

                System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();

                sfd.Filter = "Excel(*.xls)|*.xls";
                sfd.RestoreDirectory = true;

                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DataTable data_device = new DataTable();

                    data_device.Columns.Add("NO");
                    data_device.Columns.Add("MeaValue", Type.GetType("System.Double"));
                    data_device.Columns.Add("Weighting");
                    data_device.Columns.Add("Time");
                    data_device.Columns.Add("Date");

                    // One object array is reused for every row, because DataTable.Rows.Add copies
                    // the values into each new row.
                    object[] obj = new object[5];

                    if (item == TabItemCollection[0].Header.ToString())
                    {
                        foreach (Analyse._Member meaData in Data_Device0)
                        {
                            obj[0] = meaData.NO;
                            // Readings are cut, not rounded, to one decimal: 63.47 becomes 634
                            // tenths and is stored as 63.4.
                            obj[1] = ((int)(meaData.MeaValue * 10)) / 10.0;
                            obj[2] = meaData.Weighting;
                            obj[3] = meaData.Time;
                            obj[4] = meaData.Date;

                            data_device.Rows.Add(obj);
                        }
                    }
                    else if (item == TabItemCollection[1].Header.ToString())
                    {
                        foreach (Analyse._Member meaData in Data_Device1)
                        {
                            obj[0] = meaData.NO;
                            obj[1] = ((int)(meaData.MeaValue * 10)) / 10.0;
                            obj[2] = meaData.Weighting;
                            obj[3] = meaData.Time;
                            obj[4] = meaData.Date;

                            data_device.Rows.Add(obj);
                        }
                    }                   
                    else
                    {
                        sfd = null;

                        return;
                    }

                    ea.Export(data_device, serverName, sfd.FileName);

                    Result.Content = (this.FindResource("button7") as string) + " " + sfd.FileName;

                    sfd = null;
                }
                else
                {
                    sfd = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 打开按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // Shows the file tab, finding its index as RealTime_Click does, then opens the file
            // dialog.
            if (!tabControl.Items.Contains(TabItemCollection[2]))
            {
                tabControl.Items.Add(TabItemCollection[2]);
            }

            int SelectedTabIndex = 0;

            foreach (TabItem ti in tabControl.Items)
            {
                if (ti == TabItemCollection[2])
                {
                    break;
                }

                SelectedTabIndex++;
            }
            tabControl.SelectedIndex = SelectedTabIndex;
            //打开表格
            OpenExcel();

        }
        /// <summary>
        /// 保存记录按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Each save button passes a recorded tab header, so SaveExcel picks that tab's
            // collection even if another tab is selected.
            SaveExcel(TabItemCollection[0].Header.ToString());
        }

        private void Save2__Click(object sender, RoutedEventArgs e)
        {
            SaveExcel(TabItemCollection[1].Header.ToString());
        }
        /// <summary>
        /// 导出按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 打印图形按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintChart();
        }
        /// <summary>
        /// 设置按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Config_Click(object sender, RoutedEventArgs e)
        {
            // Settings stay closed while a history import runs, which a disabled StartImport
            // marks.
            if (StartImport.IsEnabled == false) return;

            ShowSetPage();
        }

        /// <summary>
        /// 关闭选项卡事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close__Click(object sender, RoutedEventArgs e)
        {
            // Closes the selected tab unless it is the last one. Each remaining header is then
            // compared with the localized tab0, tab1 and tab2 strings. A name with no matching tab
            // gets its data and chart cleared, and a closed real-time tab also stops polling.
            if (tabControl.Items.Count > 1)
            {
                tabControl.Items.RemoveAt(tabControl.SelectedIndex);

                bool[] closed = { false, false, false };

                string str = "";
                foreach (TabItem tabItem in tabControl.Items)
                {

                    // The flag ends true only when no remaining header matches; a match sets it
                    // false and stops the loop.
                    str = tabItem.Header.ToString();
                    if (str == this.FindResource("tab0") as string)
                    {
                        closed[0] = false;                        

                        break;
                    }

                    closed[0] = true;
                }
                if (closed[0] == true)
                {
                    dataSeries0.DataPoints.Clear();
                    Data_Device0.Clear();
                    IsStart = true;
                    TimerSend.Stop();
                    Button_Start(IsStart);
                }

                foreach (TabItem tabItem in tabControl.Items)
                {

                    str = tabItem.Header.ToString();
                    if (str == this.FindResource("tab1") as string)
                    {
                        closed[1] = false;                        

                        break;
                    }

                    closed[1] = true;
                }
                if (closed[1] == true)
                {
                    dataSeries1.DataPoints.Clear();
                    Data_Device1.Clear();
                }

                foreach (TabItem tabItem in tabControl.Items)
                {
                    str = tabItem.Header.ToString();
                    if (str == this.FindResource("tab2") as string)
                    {
                        closed[2] = false;                       

                        break;
                    }

                    closed[2] = true;
                }
                if (closed[2] == true)
                {
                    dataSeries2.DataPoints.Clear();
                    Data_Device2.Clear();
                }
            }
        }

        /// <summary>
        /// 退出按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            // Closes an open settings dialog first, then ends the process the same way as
            // MainWindow_Closed.
            if (SetPage != null)            //退出设定界面
            {
                SetPage.Close();
                SetPage = null;
            }

            TimerSend.Close();
            Close();

            Environment.Exit(0);
        }
        /// <summary>
        /// 创建图片按钮模板
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public StackPanel ButtonStyle(string imagePath, string str)
        {
            // Builds button content from a 24-pixel-high image followed by the text. imagePath may
            // be a relative or absolute URI, such as the pack URIs from Button_Start.
            Image img = new Image();
            img.Source = new BitmapImage(new Uri(imagePath, UriKind.RelativeOrAbsolute));
            img.Height = 24;
            img.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            img.Visibility = Visibility.Visible;

            TextBlock tb = new TextBlock();
            tb.Text = str;
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            tb.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            StackPanel sp = new StackPanel();
            sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
            sp.Children.Add(img);
            sp.Children.Add(tb);
            return sp;
        }
        /// <summary>
        /// 开始按钮显示模板
        /// </summary>
        /// <param name="en"></param>
        public void Button_Start(bool en)
        {
            // true draws the Start image with the button0 text, and false draws the Stop image
            // with button1, matching IsStart's stopped and running meanings. The text is looked up
            // afresh, so LanguageSetting calls this to relabel the button.
            string imagepath, content;

            if (en == true)
            {
                imagepath = "pack://application:,,,/Resources/Start.png";
                content = this.FindResource("button0") as string;
            }
           
            else
            {
                imagepath = "pack://application:,,,/Resources/Stop.png";
                content = this.FindResource("button1") as string;
            }

            Start.Content = ButtonStyle(imagepath, content);
        }
        /// <summary>
        /// 导入开始按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartImport_Click(object sender, RoutedEventArgs e)
        {
            // An empty State_Info means no meter is connected, so the user is told and nothing is
            // sent.
            if ((State_Info.Content as string) == "")
            {
                MessageBox.Show(this.FindResource("string39") as string,
                    "SoundLevelMeter",
               MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            ChartLine(_Chart1, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);

            StartImport.IsEnabled = false;

            Save2_.IsEnabled = true;

            // Import and real-time polling share Mode and RecieveBuffer, so polling is stopped and
            // the button reset before the handshake. Mode must be Download before SendHID so the
            // reply reaches the handshake check, and the watchdog is started last.
            TimerSend.Stop();
            IsStart = true;
            Button_Start(IsStart);

            DownloadProgress.Content = "";

            RecieveBuffer.Clear();

            Mode = _Mode.Download;

            SendHID(Mode);

            TimerUpdate.Start(); 
        }
        /// <summary>
        /// 开始按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Toggles real-time polling. When stopped, it draws the limit lines, clears _Chart0's
            // sample columns if they still show, starts TimerSend and sets Real; when running, it
            // stops the timer. Starting is refused without a connected meter or while an import
            // runs.
            if ((State_Info.Content as string) == "")
            {
                MessageBox.Show(this.FindResource("string39") as string,
                    "SoundLevelMeter",
               MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (StartImport.IsEnabled == false) return;

            Save2.IsEnabled = true;

            RecieveBuffer.Clear();

            if (IsStart == true)
            {
                ChartLine(_Chart0, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);

                IsStart = false;
                
                // Only the start-up sample series is drawn as columns. Once a live point is added
                // the series is a spline area, so restarting keeps earlier points.
                if(dataSeries0.RenderAs == RenderAs.Column) 
                    dataSeries0.DataPoints.Clear();

                TimerSend.Interval = Properties.Settings.Default.Interval * 1000 - 5;

                TimerSend.Start();
                Mode = _Mode.Real;
            }
            else
            {
                IsStart = true;
                TimerSend.Stop();
            }

            Button_Start(IsStart);
        }

        /// <summary>
        /// 实时测量清空事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Empties the live table and chart and disables saving; Start_Click enables Save2
            // again.
            Save2.IsEnabled = false;
            dataSeries0.DataPoints.Clear();
            Data_Device0.Clear();
        }

        private void Clear__Click(object sender, RoutedEventArgs e)
        {
            // The import counterpart of Clear_Click; StartImport_Click enables Save2_ again.
            Save2_.IsEnabled = false;
            dataSeries1.DataPoints.Clear();
            Data_Device1.Clear();
        }
        /// <summary>
        /// 菜单中文切换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuChinese_Click(object sender, RoutedEventArgs e)
        {
            // Saves the chosen language and swaps in its resource dictionary through GetLanguage.
            // LanguageSetting then relabels the grid columns and the start button, whose text is
            // set from code. The other language handlers differ only in the code they store.
            Properties.Settings.Default.Language = "zh-cn";
            Properties.Settings.Default.Save();
            GetLanguage();
            LanguageSetting();
        }
        /// <summary>
        /// 菜单英文切换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuEnglish_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Language = "en-us";
            Properties.Settings.Default.Save();
            GetLanguage();
            LanguageSetting();
        }

        private void MenuTraditionalCh_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Language = "zh-cht";
            Properties.Settings.Default.Save();
            GetLanguage();
            LanguageSetting();
        }

        private void MenuJapanese_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Language = "ja-jp";
            Properties.Settings.Default.Save();
            GetLanguage();
            LanguageSetting();
        }

        /// <summary>
        /// 获取软件版本信息
        /// </summary>
        /// <returns></returns>
        public string GetBuildVersion()
        {
            // Returns the running assembly's version as major.minor.build.revision text.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v.ToString();
        }

        /// <summary>
        /// 获取软件生成时间信息
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static DateTime GetLinkerTimestamp(string filePath)
        {
            // Reads the link time from the file's PE header. The 32-bit value at offset 60 gives
            // where the PE header starts, and 8 bytes past that the header stores its
            // TimeDateStamp as seconds since the Unix epoch, converted here to local time. Only
            // the first 2048 bytes are read, so the header must start within them. A missing file
            // gives DateTime.MinValue.
            if (!File.Exists(filePath))
                return DateTime.MinValue;

            byte[] b = new byte[2048];
            FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            s.Read(b, 0, 2048);
            s.Close();

            int i = BitConverter.ToInt32(b, 60);
            int t = BitConverter.ToInt32(b, i + 8);

            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0,DateTimeKind.Utc);
            dt = dt.AddSeconds(t);
            dt = dt.ToLocalTime();

            return dt;
        }

        public string GetBuildTime()
        {
            // Reads the running assembly's own file; the result is formatted with the current
            // culture.
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            return GetLinkerTimestamp(a.Location).ToString();
        }

        /// <summary>
        /// 关于菜单界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            #region 创建关于界面
            try
            {
                // On first use it creates the About dialog, fills in version and build time, wires
                // the close button, and shows the dialog modally with this window as owner. The
                // Closed handler and CloseAbout_Click both clear AboutPage, so the next click
                // builds a new dialog. The else branch re-shows an existing instance.
                if (AboutPage == null)
                {
                    AboutPage = new About();

                    AboutPage.Version.Text = GetBuildVersion();
                    AboutPage.Time.Text = GetBuildTime();
                    AboutPage.CloseAbout.Click += new RoutedEventHandler(CloseAbout_Click);
                    AboutPage.Closed += new EventHandler(AboutPage_Closed);

                    AboutPage.Owner = this;

                    AboutPage.BringIntoView();
                    AboutPage.ShowDialog();
                }
                else
                {
                    AboutPage.Activate();
                    AboutPage.Show();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            #endregion
        }
        void AboutPage_Closed(object sender, EventArgs e)
        {
            AboutPage = null;
        }
        void CloseAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutPage.Close();
            AboutPage = null;
        }
        /// <summary>
        /// 帮助菜单界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuHelp_Click(object sender, RoutedEventArgs e)
        {
            // Shows the localized help text in a question-style message box titled by the string6
            // resource.
            MessageBox.Show(this.FindResource("help") as string + "\nsupport@soundmeter.example",
               this.FindResource("string6") as string,
               MessageBoxButton.OK, MessageBoxImage.Question);
        }

        private void ShowSetPage()
        {
            #region 创建设定界面           
            try
            {
                // Opens the settings dialog, or reactivates an open one. Before it is shown, Mode
                // becomes Settings_Read and a read request goes to the meter, so Task_Completed
                // fills the dialog's check boxes and range when the reply arrives. The sound
                // switch, sample interval and alarm limits come from saved settings, which are
                // reloaded first. ShowDialog blocks here until the dialog closes.
                if (SetPage == null)
                {
                    SetPage = new SettingPage();
                    SetPage.Owner = this;

                    SetPage.OK.Click += new RoutedEventHandler(OK_Click);
                    SetPage.Cancel.Click += new RoutedEventHandler(Cancel_Click);

                    SetPage.Number0up.Click += new RoutedEventHandler(Number0up_Click);
                    SetPage.Number0down.Click += new RoutedEventHandler(Number0down_Click);
                    SetPage.Number1up.Click += new RoutedEventHandler(Number1up_Click);
                    SetPage.Number1down.Click += new RoutedEventHandler(Number1down_Click);
                    SetPage.Number2up.Click += new RoutedEventHandler(Number2up_Click);
                    SetPage.Number2down.Click += new RoutedEventHandler(Number2down_Click);

                    SetPage.CCheck.Checked += new RoutedEventHandler(CCheck_Checked);
                    SetPage.ACheck.Checked += new RoutedEventHandler(ACheck_Checked);
                    SetPage.FastCheck.Checked += new RoutedEventHandler(FastCheck_Checked);
                    SetPage.SlowCheck.Checked += new RoutedEventHandler(SlowCheck_Checked);

                    SetPage.Closing += new System.ComponentModel.CancelEventHandler(SetPage_Closing);

                    System.Globalization.CultureInfo ci = 
                        System.Globalization.CultureInfo.CurrentCulture;

                    // The dialog also shows the current culture's decimal and group separators.
                    SetPage.NumberDecimal.Text = ci.NumberFormat.NumberDecimalSeparator;

                    SetPage.NumberThousand.Text = ci.NumberFormat.NumberGroupSeparator;

                    Mode = _Mode.Settings_Read;

                    RecieveBuffer.Clear();

                    SendHID(Mode);

                    Properties.Settings.Default.Reload();

                    if (Properties.Settings.Default.SoundOpen == true)
                    {
                        SetPage.On.IsChecked = true;
                        SetPage.Off.IsChecked = false;
                    }
                    else
                    {
                        SetPage.On.IsChecked = false;
                        SetPage.Off.IsChecked = true;
                    }

                    SetPage.Sample.Text = Properties.Settings.Default.Interval.ToString();

                    sampleInterval = Properties.Settings.Default.Interval;

                    LowAlarm = Properties.Settings.Default.LowAlarm;

                    SetPage.AlarmLow.Text = LowAlarm.ToString();

                    HighAlarm = Properties.Settings.Default.HighAlarm;

                    SetPage.AlarmHigh.Text = HighAlarm.ToString();

                    SetPage.ShowDialog();
                }
                else
                {
                    Mode = _Mode.Settings_Read;

                    RecieveBuffer.Clear();

                    SendHID(Mode);

                    SetPage.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Arrow buttons move the working interval by one second within 1 to 99 and echo it in the
        /// dialog; nothing is saved until OK.
        /// </summary>
        private void Number0up_Click(object sender, RoutedEventArgs e)
        {
            if (sampleInterval < 99) sampleInterval++;

            SetPage.Sample.Text = sampleInterval.ToString();
        }

        private void Number0down_Click(object sender, RoutedEventArgs e)
        {
            if (sampleInterval > 1) sampleInterval--;

            SetPage.Sample.Text = sampleInterval.ToString();
        }

        private void SetPage_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // However the dialog closes, SetPage is cleared. Task_Completed then ignores settings
            // replies, and ShowSetPage builds a fresh dialog.
            SetPage = null;
        }

        /// <summary>
        /// 单选框互锁
        /// </summary>
        private void SlowCheck_Checked(object sender, RoutedEventArgs e)
        {
            // The four Checked handlers pair Fast with Slow and A with C. Each forces its own box
            // on and its partner off, but only when its own box reads as unchecked; otherwise
            // nothing changes.
            if (SetPage.SlowCheck.IsChecked == false)
            {
                SetPage.SlowCheck.IsChecked = true;
                SetPage.FastCheck.IsChecked = false;
            }
        }

        private void FastCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (SetPage.FastCheck.IsChecked == false)
            {
                SetPage.FastCheck.IsChecked = true;
                SetPage.SlowCheck.IsChecked = false;
            }
        }

        private void ACheck_Checked(object sender, RoutedEventArgs e)
        {
            if (SetPage.ACheck.IsChecked == false)
            {
                SetPage.ACheck.IsChecked = true;
                SetPage.CCheck.IsChecked = false;
            }
        }

        private void CCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (SetPage.CCheck.IsChecked == false)
            {
                SetPage.CCheck.IsChecked = true;
                SetPage.ACheck.IsChecked = false;
            }
        }
        /// <summary>
        /// 上限值控制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Number2down_Click(object sender, RoutedEventArgs e)
        {
            // The high-limit arrows keep HighAlarm within 0 to 130 and show it, and the low-limit
            // arrows do the same for LowAlarm. The order of the two limits is checked only in
            // OK_Click.
            if (HighAlarm > 0) HighAlarm--;

            SetPage.AlarmHigh.Text = HighAlarm.ToString();
        }

        private void Number2up_Click(object sender, RoutedEventArgs e)
        {
            if (HighAlarm < 130) HighAlarm++;

            SetPage.AlarmHigh.Text = HighAlarm.ToString();
        }
        /// <summary>
        /// 下限值控制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Number1down_Click(object sender, RoutedEventArgs e)
        {
            if (LowAlarm > 0) LowAlarm--;

            SetPage.AlarmLow.Text = LowAlarm.ToString();
        }

        private void Number1up_Click(object sender, RoutedEventArgs e)
        {
            if (LowAlarm < 130) LowAlarm++;

            SetPage.AlarmLow.Text = LowAlarm.ToString();
        }

        /// <summary>
        /// 取消按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Discards dialog edits; the next dialog ShowSetPage creates rereads the interval and
            // limits from saved settings.
            SetPage.Close();
            SetPage = null;
            
        }
        
        /// <summary>
        /// 设置确定按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Sends the dialog's weighting, response speed, range and max choice to the meter
            // through Analyse.WriteSettings, then saves local settings. A range with no selection
            // is sent as 0, and Max is set only when its box is checked. If HighAlarm is below
            // LowAlarm, the device settings have already been sent, but the dialog stays open and
            // nothing is saved locally.
            List<byte> send_data = new List<byte> { };

            Analyse._Member meaData = new Analyse._Member();

            if (SetPage.ACheck.IsChecked == true) meaData.Weighting = "A";
            else meaData.Weighting = "C";

            if (SetPage.FastCheck.IsChecked == true) meaData.Mode = "FAST";
            else meaData.Mode = "SLOW";

            if (SetPage.Range.SelectedIndex >= 0)
                meaData.Range = (byte)(SetPage.Range.SelectedIndex);
            else
                meaData.Range = 0;

            if (SetPage.MaxCheck.IsChecked == true) meaData.Max = "MAX";

            send_data = Analyse.WriteSettings(meaData);

            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(send_data.ToArray());
            }else
            {
                Mode = _Mode.Init;
                IsEnabled = true;
            }

            if (HighAlarm < LowAlarm)
            {
                MessageBox.Show(this.FindResource("string38") as string);
                return;
            }
            else
            {
                // Saving redraws the live chart's limit lines at the new values; the other charts
                // pick them up through their refresh, import or open actions.
                Properties.Settings.Default.HighAlarm = HighAlarm;
                Properties.Settings.Default.LowAlarm = LowAlarm;

                if (SetPage.On.IsChecked == true)
                    Properties.Settings.Default.SoundOpen = true;
                else
                    Properties.Settings.Default.SoundOpen = false;

                Properties.Settings.Default.Interval = sampleInterval;

                Properties.Settings.Default.Save();

                ChartLine(_Chart0, Properties.Settings.Default.HighAlarm, Properties.Settings.Default.LowAlarm);

                SetPage.Close();
                SetPage = null;
            }
        }
        #region Language
        //读取系统语言列表
        [DllImport("kernel32.dll")]
        static extern ushort GetUserDefaultUILanguage();

        /// <summary>
        /// 系统界面语言
        /// </summary>
        public static ushort UserDefaultUILanguage 
        {
            get 
            {
                // Returns the Windows user interface language id from kernel32; GetLanguage uses
                // it only when no language is saved.
                return GetUserDefaultUILanguage(); 
            }
        }

        /// <summary>
        /// 初始化软件界面语言
        /// </summary>
        private void GetLanguage()
        {
            try
            {
                // A saved language wins. Otherwise the OS language picks Simplified Chinese,
                // Traditional Chinese, Japanese, or English for anything else, and the choice is
                // saved. Then the matching flag image is shown and the resource dictionary
                // switched. Any exception is swallowed, leaving the current language in place.
                if (Properties.Settings.Default.Language == null || Properties.Settings.Default.Language == "")
                {
                    switch (UserDefaultUILanguage)
                    {
                        case 0x0804://简体中文(中国)
                            Properties.Settings.Default.Language = "zh-cn";
                            break;
                        case 0x7C04://繁体中文
                        case 0x0404://Traditional Chinese (Taiwan)
                        case 0x0C04://Traditional Chinese (Hong Kong)
                        case 0x1404://Traditional Chinese (Macao)
                            Properties.Settings.Default.Language = "zh-cht";
                            break;
                        case 0x0411://日文(日本)
                            Properties.Settings.Default.Language = "ja-jp";
                            break;
                        default:
                            Properties.Settings.Default.Language = "en-us";
                            break;
                    }
                    Properties.Settings.Default.Save();
                }
                
                    // All four markers are hidden first, so exactly one is visible for a known
                    // code and none for an unknown one.
                    JapaneseImage.Visibility = Visibility.Hidden;
                    TraditionalChImage.Visibility = Visibility.Hidden;
                    EnglishImage.Visibility = Visibility.Hidden;
                    ChineseImage.Visibility = Visibility.Hidden;
                    switch (Properties.Settings.Default.Language)
                    {
                        case "zh-cn":
                            ChineseImage.Visibility = Visibility.Visible;
                            break;
                        case "zh-cht":
                            TraditionalChImage.Visibility = Visibility.Visible;
                            break;
                        case "ja-jp":
                            JapaneseImage.Visibility = Visibility.Visible;
                            break;
                        case "en-us":
                            EnglishImage.Visibility = Visibility.Visible;
                            break;

                        default:
                            break;
                    }
                    UpdateLanguage();
                
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// 更新语言信息
        /// </summary>
        public static void UpdateLanguage()
        {
            // Finds the merged dictionary whose Source is the language code plus ".xaml", for
            // example "ja-jp.xaml", falling back to "en-us.xaml". Removing and re-adding it moves
            // it to the end of MergedDictionaries. WPF resolves keys from the last merged
            // dictionary backwards, so its strings now win over the same keys elsewhere. Only
            // dictionaries already merged can be chosen.
            var dictionaryList = new List<ResourceDictionary>();
            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
            {
                dictionaryList.Add(dictionary);
            }

            string requestedLanguage = string.Format("{0}.xaml", Properties.Settings.Default.Language);
            var resourceDictionary = dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedLanguage));
            if (resourceDictionary == null)
            {
                requestedLanguage = "en-us.xaml";
                resourceDictionary = dictionaryList.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedLanguage));
            }

            //移除先前的语言模块并置换新的语言模块
            if (resourceDictionary != null)
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }
        }

        /// <summary>
        /// 更新语言信息
        /// </summary>
        public void LanguageSetting()
        {
            // These headers and the start button's text are assigned from code, so they are
            // assigned again after a switch. Each grid must have at least five columns.
            RealDataGrid.Columns[0].Header = this.FindResource("datagrid0") as string;
            RealDataGrid.Columns[1].Header = this.FindResource("datagrid1") as string;
            RealDataGrid.Columns[2].Header = this.FindResource("datagrid2") as string;
            RealDataGrid.Columns[3].Header = this.FindResource("datagrid8") as string;
            RealDataGrid.Columns[4].Header = this.FindResource("datagrid9") as string;

            ImportDataGrid.Columns[0].Header = this.FindResource("datagrid0") as string;
            ImportDataGrid.Columns[1].Header = this.FindResource("datagrid1") as string;
            ImportDataGrid.Columns[2].Header = this.FindResource("datagrid2") as string;
            ImportDataGrid.Columns[3].Header = this.FindResource("datagrid8") as string;
            ImportDataGrid.Columns[4].Header = this.FindResource("datagrid9") as string;

            ExcelDataGrid.Columns[0].Header = this.FindResource("datagrid0") as string;
            ExcelDataGrid.Columns[1].Header = this.FindResource("datagrid1") as string;
            ExcelDataGrid.Columns[2].Header = this.FindResource("datagrid2") as string;
            ExcelDataGrid.Columns[3].Header = this.FindResource("datagrid8") as string;
            ExcelDataGrid.Columns[4].Header = this.FindResource("datagrid9") as string;

            Button_Start(IsStart);
        }
        #endregion
    }
}
