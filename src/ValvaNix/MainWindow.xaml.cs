/*
 * Code-behind for a WPF window that connects to a sensor over one of three serial connection
 * types, shows its settings and live readings, plots incoming samples with ScottPlot, and uploads
 * firmware in 64-byte blocks. Code outside the window reaches it through the static instance
 * returned by getInstance and calls the Update* methods, each of which queues its work on the UI
 * thread with Dispatcher.BeginInvoke. Live samples build up in a local cache and are drawn as
 * short line segments every `resolution` samples. While sensor.sensor_upload is false, the mouse
 * wheel and a left-button drag redraw a slice of sensor.cache instead and set
 * isPreviewHistoryDataMode, which the next live sample clears. Setup runs on the first activation,
 * and the connect button switches between creating a Sensor and closing it.
 */
using ValvaNix.Controls;
using Microsoft.Win32;
using PulseWidthCalibrationToolingApp;
using ScottPlot;
using ScottPlot.Plottables;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Color = ScottPlot.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using Pixel = ScottPlot.Pixel;

namespace ValvaNix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to the chosen port name by each connect branch; nothing in this class clears it on
        /// disconnect.
        /// </summary>
        public string connected_port_name = "";
        /// <summary>
        /// Null until the first Activated event, which assigns it exactly once; getInstance returns
        /// it.
        /// </summary>
        private static MainWindow instance;
        /// <summary>
        /// Shared resource dictionary loaded from a relative URI. UpdateSensorStatus reads the
        /// status icon geometries from it by key.
        /// </summary>
        public static ResourceDictionary Dic = new(){ Source = new Uri("Resources/Dictionaries/Icon.xaml", UriKind.Relative) };

        // 固件升级
        public int Firmware_Download_CRC = 0;
        /// <summary>
        /// Byte offset sent with the next firmware block. The upload loop moves it forward by each
        /// confirmed block, and both the end of the loop and the cancel callback set it back to 0.
        /// </summary>
        public int Firmware_Donwload_Offset = 0;
        /// <summary>
        /// Starts with no free slot and allows at most one. Each WaitOne in the upload loop
        /// therefore blocks until a Release or until the 1000 ms timeout.
        /// </summary>
        public Semaphore Firmware_Donwload_Semaphore = new(0, 1);
        // 设备相关定义
        public Sensor sensor;
        /// <summary>
        /// Set true after a history redraw from sensor.cache. The next live sample in
        /// UpdateSensorDataPlot clears the plot and sets it false, so history and live segments are
        /// never mixed on screen.
        /// </summary>
        public bool isPreviewHistoryDataMode = false;
        /// <summary>
        /// The entry currently chosen in ConnectComboBox. The connect button uses its Name to pick
        /// a branch, so the Name strings here must match the ones built in MainWindow_Activated.
        /// </summary>
        private ConnectionType connectionType;
        /// <summary>
        /// Built once in MainWindow_Activated. Each entry pairs a display name with the settings
        /// control shown for it.
        /// </summary>
        private List<ConnectionType> connections;
        /// <summary>
        /// Follows DataFilterComboBox. Activation selects index 2, so it starts on the third entry.
        /// </summary>
        public DataFilterType dataFilterType;
        /// <summary>
        /// X coordinate of the newest live sample. It grows by one per sample and is reset to 0
        /// only in UpdateConnectStatus, together with cache, so it always equals cache.Count.
        /// </summary>
        private int plotX = 0;
        /// <summary>
        /// Number of samples per drawn segment. A connect sets it to 4 for the "GT协议" type and to 2
        /// for Modbus; the SSI branch uses a local variable with the same name, so this field keeps
        /// its earlier value (8 if nothing connected before).
        /// </summary>
        private int resolution = 8;
        /// <summary>
        /// Every live sample in arrival order, as (distance, pulse width, speed, temperature, hv).
        /// Only UpdateConnectStatus clears it; ClearPlotButton clears sensor.cache instead.
        /// </summary>
        private List<(float, float, float, float, float)> cache = new();
        /// <summary>
        /// The sample each new segment starts from. Its default is all zeros, so the first segments
        /// after start-up begin at y = 0.
        /// </summary>
        private (float, float, float, float, float) last;
        /// <summary>
        /// These five flags remember the last seen state of each series checkbox. Comparing against
        /// them lets the plot code react once, when a box changes, rather than on every sample.
        /// </summary>
        private bool show_dist_data_checked = true;
        private bool show_pw_data_checked = false;
        private bool show_sp_data_checked = false;
        private bool show_te_data_checked = false;
        private bool show_hv_data_checked = false;
        /// <summary>
        /// Live segments kept per series so they can be taken off the plot when their checkbox is
        /// cleared. History redraws don't add to these lists.
        /// </summary>
        private List<LinePlot> dist_plots = new();
        private List<LinePlot> pw_plots = new();
        private List<LinePlot> sp_plots = new();
        private List<LinePlot> te_plots = new();
        private List<LinePlot> hv_plots = new();
        /// <summary>
        /// Indexed by the protocol number in UpdateSettingSlot, so only 0 and 1 are valid there;
        /// any other value throws inside the queued UI callback.
        /// </summary>
        public static string[] ProtocolTypeContent = ["ModBus", "GT协议"];

        /// <summary>
        /// Only hooks events and styles the plot. Combo box contents are filled later, in
        /// MainWindow_Activated.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Activated fires each time the window gains focus. The instance guard inside the
            // handler limits the setup to the first time.
            Activated += MainWindow_Activated;
            Closing += MainWindow_Closing;
            Title = Title + "  V2.0.9.0";
            // Must run after InitializeComponent, because DataPlot is created by the XAML.
            DataPlot.Plot.FigureBackground.Color = Color.FromHex("#FAFCFD");
        }

        #region 事件处理

        /// <summary>
        /// Environment.Exit ends the whole process with code 0, including any firmware upload task
        /// still running on the thread pool, rather than only closing this window.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            Environment.Exit(0x00);
        }
        /// <summary>
        /// One-time setup. The first call stores this window as the shared instance and fills every
        /// combo box; later activations find instance set and do nothing.
        /// </summary>
        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            if (instance == null)
            {
                instance = this;
                //Setting上传类型定义
                connections = new List<ConnectionType>
                {
                    new() { Name = "GT协议", Control = new Rs232ConnectControl() },
                    new() { Name = "Modbus", Control = new ModbusConnectControl() },
                    new() { Name = "SSI Converter", Control = new SSIConnectControl() }
                };
                // Setting SelectedIndex raises SelectionChanged, so
                // ConnectComboBox_SelectionChanged runs at once and shows the settings and
                // firmware tabs for the first entry.
                ConnectComboBox.ItemsSource = connections;
                ConnectComboBox.SelectedIndex = 0;

                // 数据过滤类型
                List<DataFilterType> dataFilterTypes = new List<DataFilterType>
                {
                    new() { Id = 0, Name = "显示所有指令" },
                    new() { Id = 1, Name = "仅显示数据指令" },
                    new() { Id = 2, Name = "不显示数据指令" },
                };
                DataFilterComboBox.ItemsSource = dataFilterTypes;
                // Index 2 picks the third filter entry, and the SelectionChanged handler copies it
                // into dataFilterType.
                DataFilterComboBox.SelectedIndex = 2;

                // Setting登记
                List<String> ableStatus = new()
                {
                    { "关闭"},
                    { "打开"}
                };
                // The three boxes share one list object. Handlers later compare the selected text
                // with "打开" to get a bool, so those strings must stay the same in both places.
                UartEnableBox.ItemsSource = ableStatus;
                CanEnableBox.ItemsSource = ableStatus;
                RedLaserBox.ItemsSource = ableStatus;
                // 串口波特率
                UartBaudrateBox.ItemsSource = Rs232ConnectControl.BaudRates;
                // 传输协议
                ProtocolType.ItemsSource = ProtocolTypeContent;
                // CAN波特率
                CanBaudRatesBox.ItemsSource = Sensor.can_baudrates;
                // CAN分辨率
                CanResolutionBox.ItemsSource = Sensor.can_resolutions;
                // Default id and interval text. WriteCanUploadButton strips the "0x" prefix and
                // parses the id as hex, and parses the interval as a decimal integer.
                CanIDText.Text = "0x0184";
                CanUploadIntervalText.Text = "10";
            }
        }
        /// <summary>
        /// Lets other classes reach the window. It returns null until the first activation.
        /// </summary>
        public static MainWindow getInstance()
        {
            return instance;
        }
        /// <summary>
        /// Shows or hides the sensor settings and firmware tabs to match the chosen connection
        /// type.
        /// </summary>
        private void ConnectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            // The as cast gives null for anything other than a ConnectionType, and the whole
            // update is skipped in that case.
            connectionType = comboBox.SelectedItem as ConnectionType;

            if (connectionType is not null)
            {
                // The match is on the exact Name string. Only the "GT协议" entry gets the settings
                // and firmware tabs.
                if (connectionType.Name == "GT协议")
                {
                    SensorSettingTab.IsEnabled = true;
                    SensorSettingTab.Visibility = Visibility.Visible;

                    FwUpgradeTab.IsEnabled = true;
                    FwUpgradeTab.Visibility = Visibility.Visible;
                }
                else
                {
                    
                    // The selection moves to the debug tab before the tabs are collapsed, so a
                    // hidden tab never stays the selected one.
                    if (SensorSettingTab.IsSelected || FwUpgradeTab.IsSelected)
                    {
                        DebugDataTab.IsSelected = true;
                    }
                    SensorSettingTab.Visibility = Visibility.Collapsed;
                    SensorSettingTab.IsEnabled = false;

                    FwUpgradeTab.Visibility = Visibility.Collapsed;
                    FwUpgradeTab.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The button's text doubles as the connection state: "连接" means disconnected and "断开连接"
        /// means connected. Any other text makes a click do nothing.
        /// </summary>
        public void SensorConnectButton_MouseClicked(object sender, EventArgs e)
        {
            if (ConnectButton.Content.ToString() == "连接")
            {
                if (connectionType?.Name == "GT协议")
                {
                    // Each branch checks that its control has the expected type and that every
                    // field is filled. A missing value returns silently with no dialog, and the
                    // button stays on "连接".
                    if (connectionType.Control is not Rs232ConnectControl rs232ConnectControl) return;
                    if (rs232ConnectControl.PortComboBox.SelectedItem is null) return;
                    if (rs232ConnectControl.BaudrateComboBox.SelectedItem is null) return;
                    if (rs232ConnectControl.DataBitsComboBox.SelectedItem is null) return;
                    if (rs232ConnectControl.StopBitsComboBox.SelectedItem is null) return;
                    if (rs232ConnectControl.ParityComboBox.SelectedItem is null) return;
                    if (rs232ConnectControl.FlowControlComboBox.SelectedItem is null) return;

                    // The null checks above guarantee each SelectedItem, so these ToString calls
                    // can't hit null. The flow-control text is read here but not passed to Sensor.
                    string? port = rs232ConnectControl?.PortComboBox.SelectedItem.ToString();
                    string? baudrate = rs232ConnectControl?.BaudrateComboBox.SelectedItem.ToString();
                    string? databits = rs232ConnectControl?.DataBitsComboBox.SelectedItem.ToString();
                    string? stopbits = rs232ConnectControl?.StopBitsComboBox.SelectedItem.ToString();
                    string? parity1 = rs232ConnectControl?.ParityComboBox.SelectedItem.ToString();
                    string? flowcontrol = rs232ConnectControl?.FlowControlComboBox.SelectedItem.ToString();
                    // Ports that IsBTHENUM finds registered under the Bluetooth enumerator are
                    // refused with a dialog before any Sensor is created.
                    if (IsBTHENUM(port))
                    {
                        PulseWidthCalibrationToolingApp.Utils.Dialog("请选择其他串口", PulseWidthCalibrationToolingApp.Utils.InfoType.INFO);
                        return;
                    }
                    StopBits stopBits = PulseWidthCalibrationToolingApp.Utils.Str2StopBits(stopbits);
                    Parity parity = PulseWidthCalibrationToolingApp.Utils.Str2Parity(parity1);
                    // Convert.ToInt32 throws FormatException if the baud rate or data bits text
                    // isn't numeric, and no code here catches it.
                    sensor = new Sensor(port, Convert.ToInt32(baudrate), Convert.ToInt32(databits), stopBits, parity, connectionType.Name);
                    // With 4, UpdateSensorDataPlot draws one segment per four samples.
                    resolution = 4;
                    // The connection type combo is locked while connected, so connectionType can't
                    // change until the next disconnect.
                    ConnectButton.Content = "断开连接";
                    ConnectComboBox.IsEnabled = false;
                    connected_port_name = port;
                }
                else if (connectionType?.Name == "Modbus")
                {
                    if (connectionType.Control is not ModbusConnectControl modbusConnectControl) return;
                    if (modbusConnectControl.PortComboBox.SelectedItem is null) return;
                    if (modbusConnectControl.BaudrateComboBox.SelectedItem is null) return;
                    if (modbusConnectControl.DataBitsComboBox.SelectedItem is null) return;
                    if (modbusConnectControl.StopBitsComboBox.SelectedItem is null) return;
                    if (modbusConnectControl.ParityComboBox.SelectedItem is null) return;
                    // The text boxes are only checked for empty here. Non-numeric text is caught
                    // by the TryParse below, which also returns without a message.
                    if (modbusConnectControl.SlaveNumberText.Text == "") return;
                    if (modbusConnectControl.FrameIntervalText.Text == "") return;

                    string? port = modbusConnectControl?.PortComboBox.SelectedItem.ToString();
                    string? baudrate = modbusConnectControl?.BaudrateComboBox.SelectedItem.ToString();
                    string? databits = modbusConnectControl?.DataBitsComboBox.SelectedItem.ToString();
                    string? stopbits = modbusConnectControl?.StopBitsComboBox.SelectedItem.ToString();
                    string? parity = modbusConnectControl?.ParityComboBox.SelectedItem.ToString();
                    string? slaveNumber = modbusConnectControl?.SlaveNumberText.Text;
                    string? frameInterval = modbusConnectControl?.FrameIntervalText.Text;

                    if (IsBTHENUM(port))
                    {
                        PulseWidthCalibrationToolingApp.Utils.Dialog("请选择其他串口", PulseWidthCalibrationToolingApp.Utils.InfoType.INFO);
                        return;
                    }
                    int frame_interval = 0, slave_number = 0;
                    if (!Int32.TryParse(slaveNumber, out slave_number) || !Int32.TryParse(frameInterval, out frame_interval))
                    {
                        return;
                    }
                    StopBits stopBits = PulseWidthCalibrationToolingApp.Utils.Str2StopBits(stopbits);
                    Parity parity1 = PulseWidthCalibrationToolingApp.Utils.Str2Parity(parity);
                    // The Modbus overload also takes the slave number and frame interval that were
                    // parsed above.
                    sensor = new Sensor(port, Convert.ToInt32(baudrate), Convert.ToInt32(databits), slave_number, frame_interval, stopBits, parity1, connectionType.Name);
                    // Modbus connections draw a segment every two samples.
                    resolution = 2;
                    ConnectButton.Content = "断开连接";
                    ConnectComboBox.IsEnabled = false;
                    connected_port_name = port;
                }
                else if (connectionType?.Name == "SSI Converter")
                {
                    if (connectionType.Control is not SSIConnectControl sSIConnectControl) return;
                    if (sSIConnectControl.PortComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.BaudrateComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.DataBitsComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.StopBitsComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.ParityComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.FlowControlComboBox.SelectedItem is null) return;
                    if (sSIConnectControl.ResolutionComboBox.SelectedItem is null) return;

                    string? port = sSIConnectControl?.PortComboBox.SelectedItem.ToString();
                    string? baudrate = sSIConnectControl?.BaudrateComboBox.SelectedItem.ToString();
                    string? databits = sSIConnectControl?.DataBitsComboBox.SelectedItem.ToString();
                    string? stopbits = sSIConnectControl?.StopBitsComboBox.SelectedItem.ToString();
                    string? parity1 = sSIConnectControl?.ParityComboBox.SelectedItem.ToString();
                    string? flowcontrol = sSIConnectControl?.FlowControlComboBox.SelectedItem.ToString();
                    // This nullable local shadows the resolution field. The combo's SelectedIndex,
                    // not its text, goes to the Sensor constructor, and the plot field stays
                    // unchanged.
                    int? resolution = sSIConnectControl?.ResolutionComboBox.SelectedIndex;
                    if (IsBTHENUM(port))
                    {
                        PulseWidthCalibrationToolingApp.Utils.Dialog("请选择其他串口", PulseWidthCalibrationToolingApp.Utils.InfoType.INFO);
                        return;
                    }
                    StopBits stopBits = PulseWidthCalibrationToolingApp.Utils.Str2StopBits(stopbits);
                    Parity parity = PulseWidthCalibrationToolingApp.Utils.Str2Parity(parity1);
                    // The SSI overload takes the resolution index as its last argument.
                    sensor = new Sensor(port, Convert.ToInt32(baudrate), Convert.ToInt32(databits), stopBits, parity, connectionType.Name, resolution);
                    ConnectButton.Content = "断开连接";
                    ConnectComboBox.IsEnabled = false;
                    connected_port_name = port;
                }
            }
            else if (ConnectButton.Content.ToString() == "断开连接")
            {
                // The UI returns to the disconnected state before the sensor is closed.
                ConnectButton.Content = "连接";
                ConnectComboBox.IsEnabled = true;

                // UpdateConnectStatus only queues its work, so the plot and text reset runs after
                // this handler returns, which is after sensor.Close below.
                UpdateConnectStatus();

                // The field keeps the closed object, so the other buttons' sensor?. calls still
                // reach it after a disconnect.
                sensor?.Close();
            }
        }

        /// <summary>
        /// The as cast leaves dataFilterType null if the selection is cleared or isn't a
        /// DataFilterType.
        /// </summary>
        private void DataFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            dataFilterType = DataFilterComboBox.SelectedItem as DataFilterType;
        }
        #endregion

        #region MainWindow

        /// <summary>
        /// Shows settings read from the device on the UI thread. Only the Rs232, CAN and red-laser
        /// values are applied to controls here.
        /// </summary>
        public void UpdateSettingSlot(bool MeasureDirection, double MeasurePosition, bool UartStatus, 
            int UartBaudRate, int UartInterval, int ModbusId, int ProtocolType,
            bool CanStatus, double CanBaudRate, int CanId, int CanResolution, 
            double HvBase, double HvStep,bool RedLaserStatus, 
            bool DebugModeStatus, bool PWCModeStatus, bool TCModeStatus, bool DCModeStatus,
            int HvMode, int HvValue)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Bools become the same "打开"/"关闭" strings the combo boxes hold, so a string match
                // selects the item.
                UartEnableBox.SelectedItem = UartStatus? "打开" : "关闭";
                UartBaudrateBox.SelectedItem = UartBaudRate.ToString();
                UartUploadInterval.Text = UartInterval.ToString();
                SlaveNumber.Text = ModbusId.ToString();
                // ProtocolType must be 0 or 1 to index ProtocolTypeContent.
                this.ProtocolType.SelectedItem = ProtocolTypeContent[ProtocolType];

                // Splits the id into its high and low byte. For example, 388 gives 0x01 and 0x84,
                // which Bytes2Hex turns into the digits after "0x". Only the low 16 bits are kept.
                byte[] can_ids = [(byte)(CanId >> 8), (byte)CanId];
                CanIDText.Text = "0x" + Utils.Bytes2Hex(can_ids);
                CanEnableBox.SelectedItem = CanStatus ? "打开" : "关闭";
                // Rebuilds the combo text from the rate, for example 250 gives "250.000kbps". It
                // selects only if an entry has exactly this text. WriteCanUploadButton reverses
                // the format by stripping "kbps".
                CanBaudRatesBox.SelectedItem = CanBaudRate.ToString("F3") + "kbps";
                // The resolution is set by position, matching the SelectedIndex that
                // WriteCanUploadButton sends.
                CanResolutionBox.SelectedIndex = CanResolution;

                RedLaserBox.SelectedItem = RedLaserStatus ? "打开" : "关闭";

            }, null);
        }
        /// <summary>
        /// Returns the display to its disconnected state: it empties the plot, the live cache and
        /// the x counter, the debug log and the info fields, then zeroes the readings.
        /// sensor.cache, `last` and the per-series segment lists are not touched.
        /// </summary>
        public void UpdateConnectStatus()
        {
            Dispatcher.BeginInvoke(() =>
            {
                DataPlot.Plot.Clear();
                DataPlot.Refresh();
                cache.Clear();
                plotX = 0;

                DebugDataText.Document.Blocks.Clear();
                ModelText.Text = "";
                SerialNumberText.Text = "";
                HwVersionText.Text = "";
                SwVersionText.Text = "";
                BootVersionText.Text = "";
                // These two calls queue further BeginInvoke work, so they run after this callback
                // rather than inside it.
                UpdateSensorData(0, 0, 0, 0, 0);
                UpdateSensorStatus(false);
            }, null);
        }
        /// <summary>
        /// Colours the status badge and swaps its icon. The icon keys must exist in Dic.
        /// </summary>
        public void UpdateSensorStatus(bool state)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (state == true)
                {
                    var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 167, 149));
                    SensorStatusBorder.Background = brush; ;
                    SendorStatusText.Text = "传感器已连接";
                    SensorStatusPath.Data = ((Geometry)Dic["CheckFilledIcon"]);
                }
                else
                {
                    var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 86, 62));
                    SensorStatusBorder.Background = brush; ;
                    SendorStatusText.Text = "传感器未连接";
                    SensorStatusPath.Data = ((Geometry)Dic["CloseFilledIcon"]);
                }
            }, null);
        }
        /// <summary>
        /// Values are formatted with fixed decimals and units, for example 1.23456 gives "1.235m"
        /// and 12.5 gives "12.50V".
        /// </summary>
        public void UpdateSensorData(double posititon, double speed, double pulsewidth, double hv, double temperature)
        {
            Dispatcher.BeginInvoke(() =>
            {
                SensorPositionText.Text = posititon.ToString("F3") + "m";
                SensorVelocityText.Text = speed.ToString("F3") + "m/s";
                SensorPwText.Text = pulsewidth.ToString("F2") + "nS";
                SensorHvText.Text = hv.ToString("F2") + "V";
                SensorTempText.Text = temperature.ToString("F2") + "℃";
            }, null);
        }
        public void UpdateSensorInfo(string Model, string SerialNumber)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ModelText.Text = Model;
                SerialNumberText.Text = SerialNumber;
            }, null);
        }
        /// <summary>
        /// The same version text goes to both the info panel and the firmware tab.
        /// </summary>
        public void UpdateFirmwareInfo(string Version)
        {
            Dispatcher.BeginInvoke(() =>
            {
                SwVersionText.Text = Version;
                NowFwVersionText.Text = Version;
            }, null);
        }
        /// <summary>
        /// Adds one live sample and, every `resolution` samples, draws one segment per checked
        /// series from `last` to the newest sample. For example, with resolution 4 and plotX at 8,
        /// the fourth sample makes plotX 12 and a segment from x 8 to 12. The three samples in
        /// between are cached but not drawn.
        /// </summary>
        public void UpdateSensorDataPlot(float distance, float pulsewidth, float speed, float temperature, float hv)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Any exception in the update is caught and ignored. The sample stays in cache if
                // the failure comes after the Add.
                try
                {
                    cache.Add((distance, pulsewidth, speed, temperature, hv));
                    plotX += 1;
                    // The first live sample after a history view wipes the whole plot, so old
                    // segments from the history view are not mixed with new live ones.
                    if (isPreviewHistoryDataMode)
                    {
                        isPreviewHistoryDataMode = false;
                        DataPlot.Plot.Clear();
                    }

                    // cache.Count equals plotX here, so drawing happens at x = resolution,
                    // 2×resolution and so on.
                    if (cache.Count % resolution == 0)
                    {
                        // Unlike the other series, an unset (null) checkbox counts as checked
                        // here. A negative previous distance skips the segment, which leaves a gap
                        // in the line.
                        if ((this.PositionCheckBox.IsChecked ?? true) && last.Item1 >= 0)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                    new Coordinates(plotX - resolution, last.Item1),
                                    new Coordinates(plotX, cache[^1].Item1)
                                );
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("3F72AF");
                            dist_plots.Add(newPlot);
                        }
                        // Runs once per change in the box. Clearing it takes every stored distance
                        // segment off the plot; ticking it again doesn't bring them back, and
                        // drawing resumes from the next step.
                        if (this.PositionCheckBox.IsChecked != this.show_dist_data_checked)
                        {
                            this.show_dist_data_checked = this.PositionCheckBox.IsChecked == true;
                            if (!this.show_dist_data_checked)
                            {
                                for (int i = 0; i < this.dist_plots.Count; i++)
                                {
                                    DataPlot.Plot.Remove(dist_plots[i]);
                                }
                            }
                        }


                        // Same pattern for pulse width, using Item2, its own colour and pw_plots.
                        if (PwCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                    new Coordinates(plotX - resolution, last.Item2),
                                    new Coordinates(plotX, cache[^1].Item2)
                                );
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("F07B3F");
                            pw_plots.Add(newPlot);
                        }
                        if (PwCheckBox.IsChecked != this.show_pw_data_checked)
                        {
                            this.show_pw_data_checked = PwCheckBox.IsChecked == true;
                            if (!this.show_pw_data_checked)
                            {
                                for (int i = 0; i < this.pw_plots.Count; i++)
                                {
                                    DataPlot.Plot.Remove(pw_plots[i]);
                                }
                            }
                        }

                        // Same pattern for speed, using Item3 and sp_plots.
                        if (this.VelocityCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                    new Coordinates(plotX - resolution, last.Item3),
                                    new Coordinates(plotX, cache[^1].Item3)
                                );
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("11999E");
                            sp_plots.Add(newPlot);
                        }
                        if (this.VelocityCheckBox.IsChecked != this.show_sp_data_checked)
                        {
                            this.show_sp_data_checked = VelocityCheckBox.IsChecked == true;
                            if (!this.show_sp_data_checked)
                            {
                                for (int i = 0; i < this.sp_plots.Count; i++)
                                {
                                    DataPlot.Plot.Remove(sp_plots[i]);
                                }
                            }
                        }

                        // Same pattern for temperature, using Item4 and te_plots.
                        if (this.TempCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                    new Coordinates(plotX - resolution, last.Item4),
                                    new Coordinates(plotX, cache[^1].Item4)
                                );
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("6A2C70");
                            te_plots.Add(newPlot);
                        }
                        if (this.TempCheckBox.IsChecked != this.show_te_data_checked)
                        {
                            this.show_te_data_checked = this.TempCheckBox.IsChecked == true;
                            if (!this.show_te_data_checked)
                            {
                                for (int i = 0; i < this.te_plots.Count; i++)
                                {
                                    DataPlot.Plot.Remove(te_plots[i]);
                                }
                            }
                        }

                        // Same pattern for the hv value, using Item5 and hv_plots.
                        if (this.HvCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                    new Coordinates(plotX - resolution, last.Item5),
                                    new Coordinates(plotX, cache[^1].Item5)
                                );
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("FFD460");
                            hv_plots.Add(newPlot);
                        }
                        if (this.HvCheckBox.IsChecked != this.show_hv_data_checked)
                        {
                            this.show_hv_data_checked = this.HvCheckBox.IsChecked == true;
                            if (!this.show_hv_data_checked)
                            {
                                for (int i = 0; i < this.hv_plots.Count; i++)
                                {
                                    DataPlot.Plot.Remove(hv_plots[i]);
                                }
                            }
                        }

                        // `last` is updated only after all five series are drawn, so every series
                        // in this step starts at the same earlier sample.
                        last = cache[^1];
                        // Keeps a fixed 1000-unit window ending at the newest sample. For example,
                        // plotX 2400 shows 1400 to 2400, and the Y axis is rescaled to fit.
                        DataPlot.Plot.Axes.SetLimitsX(plotX - 1000, plotX);
                        DataPlot.Plot.Axes.AutoScaleY();
                        DataPlot.Refresh();
                    }

                    //delete the points that are out of the screen
                    var xMinLimited = DataPlot.Plot.Grid.XAxis.Min;
                    // Runs on every sample, not only on drawing steps. With the axis minimum at
                    // 1400, any LinePlot starting at x 400 or less is dropped. Items that aren't
                    // LinePlots give null, and null <= value is false, so they are kept.
                    DataPlot.Plot.PlottableList.RemoveAll(x => (x as LinePlot)?.Start.X <= xMinLimited - 1000);

                }catch (Exception) { }
            }), null);
        }
        /// <summary>
        /// Sets the text and bar from one value. "F" prints fixed-point with the culture's default
        /// number of decimals.
        /// </summary>
        public void UpdateFirmwareProgressBar(float Value, string Content)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpgradeInfoText.Text = Content;
                UpgradePercentText.Text = Value.ToString("F") + "%";
                UpgradeProgressBar.Value = Value;
            }, null);
        }
        #endregion

        #region 传感器状态、数据

        /// <summary>
        /// This and the other one-line buttons below forward to the sensor and do nothing while no
        /// sensor was ever created.
        /// </summary>
        public void ReadSensorInfoButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.GetSensorInfo();
        }
        #endregion

        #region Setting-Rs232输出

        /// <summary>
        /// Checks the Rs232 controls, then sends baud rate, interval, slave number, protocol index
        /// and enable state in one call.
        /// </summary>
        public void WriteUartUploadButton_MouseClicked(object sender, EventArgs e)
        {
            if (UartEnableBox.SelectedItem == null)
            {
                String msg = "请选择Rs232端口状态";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            if (UartBaudrateBox.SelectedItem == null)
            {
                String msg = "请选择Rs232波特率";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            // Only empty text is rejected here. Text that isn't numeric fails the TryParse below
            // with its own dialog.
            if (UartUploadInterval.Text == "")
            {
                String msg = "请选择Rs232端口上报间隔";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }

            int uart_interval = 0;
            int slave_number = 0;

            if (Int32.TryParse(UartUploadInterval.Text, out uart_interval)) 
            {
                // Any integer passes this parse, including 0 and negative numbers.
                if (Int32.TryParse(SlaveNumber.Text, out slave_number))
                {
                    // Convert.ToInt32 throws if the selected baud entry isn't numeric text.
                    int uart_baudrate = Convert.ToInt32(UartBaudrateBox.SelectedItem.ToString());
                    bool uart_enable_status = UartEnableBox.SelectedItem.ToString() == "打开";
                    // SelectedIndex is -1 when no protocol is selected, and that value is passed
                    // on unchanged.
                    int protocol_type = ProtocolType.SelectedIndex;
                    sensor?.SerialUploadParameter(uart_baudrate, uart_interval, slave_number, protocol_type, uart_enable_status);
                }
                else
                {
                    String msg = "请正确输入从站站号，从站站号不能为 0 ";
                    PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                }
            }
            else
            {
                String msg = "请正确输入Rs232端口上报间隔";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
            }
        }
        #endregion

        #region Setting-CAN输出

        /// <summary>
        /// Checks the CAN controls, turns the hex id and "kbps" text into numbers, and sends them
        /// to the sensor.
        /// </summary>
        public void WriteCanUploadButton_MouseClicked(object sender, EventArgs e)
        {
            if (CanEnableBox.SelectedItem == null)
            {
                String msg = "请选择Can端口状态";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            if (CanBaudRatesBox.SelectedItem == null)
            {
                String msg = "请选择Can波特率";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            if (CanResolutionBox.SelectedItem == null)
            {
                String msg = "请选择Can分辨率";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            if (CanIDText.Text == "")
            {
                String msg = "请输入Can-Id";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            if (CanUploadIntervalText.Text == "")
            {
                String msg = "请输入Can上报间隔";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }

            double can_baudrate = 0;
            int can_upload_interval = 0;
            // The null check above ensures an item is selected, so this index is never -1.
            int can_resolution = CanResolutionBox.SelectedIndex;
            if (!Int32.TryParse(CanUploadIntervalText.Text, out can_upload_interval)) {
                String msg = "请正确输入Can端口上报间隔";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }
            // Removes every "0x" and left-pads to four digits. For example, "0x184" becomes "184"
            // and then "0184". An upper-case "0X" is not removed, and ids longer than four digits
            // are not cut.
            string can_ids = CanIDText.Text.Replace("0x", "").PadLeft(4, '0');
           
            // Parsing the combo text with "kbps" removed, for example "250.000kbps" gives 250.0.
            if (Double.TryParse(CanBaudRatesBox.SelectedItem.ToString().Replace("kbps", ""), out can_baudrate)){
                bool can_enable_status = CanEnableBox.SelectedItem.ToString() == "打开";

                byte[] can_id_bytes = Utils.Hex2Bytes(can_ids);

                // Rebuilds the id from the first two bytes, high byte first. For example, "0184"
                // gives (0x01<<8)|0x84 = 388. A shorter id is padded with leading zeros above.
                int can_id = (can_id_bytes[0] << 0x08) | (can_id_bytes[1] & 0xFF);
                // Converts kbps to bit/s and truncates. For example, 250.0 gives 250000 and 83.333
                // gives 83333.
                int can_baudrate_int = (int)(can_baudrate * 1000);

                sensor?.CANUploadParameter(can_baudrate_int, can_upload_interval, can_id, can_resolution, can_enable_status);
            }
            else { 
                String msg = "请正确输入Can波特率";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
            }
            
        }
        #endregion

        #region Setting-红点激光
        /// <summary>
        /// Sends only on/off. The bool is true exactly when "打开" is selected.
        /// </summary>
        public void WriteRedLaserButton_MouseClicked(object sender, EventArgs e)
        {
            if (RedLaserBox.SelectedItem == null)
            {
                String msg = "请选择红点激光状态";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                return;
            }

            bool can_enable_status = RedLaserBox.SelectedItem.ToString() == "打开";

            sensor?.RedLaser(can_enable_status);
        }
        #endregion

        #region Setting-修改保存恢复
        /// <summary>
        /// Each button in this group forwards to the sensor and gives no feedback here.
        /// </summary>
        public void GetSettingsButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.GetSensorSettings();
        }
        public void SaveSettingsButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.SensoParameterSave();
        }
        public void RestoreFactoryButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.SensoRestoreSettings();
        }
        public void SoftResetButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.SoftReset();
        }

        #endregion

        #region 固件升级
        /// <summary>
        /// Lets the user pick a .bin file. Cancelling leaves the current path text unchanged.
        /// </summary>
        public void FirmwareUpgradeSelectButton_MouseClicked(object sender, EventArgs e)
        {
            Forms.OpenFileDialog openFileDialog = new Forms.OpenFileDialog() {
                Title = "请选择文件路径",
                InitialDirectory = @"C:\",
                Filter = "Files (*.bin)|*.bin",
            };

            if (openFileDialog.ShowDialog() == Forms.DialogResult.OK)
            {
                UpgradeFileText.Text = openFileDialog.FileName;
            }
        }
        /// <summary>
        /// Requires a connected sensor and a chosen file. The upload then runs on a pool thread:
        /// announce the file size, wait, send 64-byte blocks with up to three tries each, then ask
        /// the device to verify length and CRC.
        /// </summary>
        public void FirmwareUpgradeButton_MouseClicked(object sender, EventArgs e)
        {
            if (sensor is not null && sensor.sensor_status)
            {
                if (UpgradeFileText.Text != "")
                {
                    // The token is never cancelled before the task starts. The upload calls
                    // cts.Cancel itself after a failed block, which runs this callback on that
                    // worker thread.
                    var cts = new CancellationTokenSource();
                    cts.Token.Register(() => 
                    {
                        //固件下载偏移量初始化
                        Firmware_Donwload_Offset = 0;
                        //在固件下载时，不断读取串口数据，防止固件下载时 sensor.sensor_upload被设置为false
                        sensor.sensor_upload = true;
                        //设置升级状态为false
                        sensor.firmware_upgrade_exec = false;
                        UpdateFirmwareProgressBar(0, "升级未运行");
                        return;
                    });

                    // The token passed here only stops the task if it is cancelled before the task
                    // starts. Once running, the loop exits through its own return.
                    Task.Factory.StartNew(() => {

                        // The upload flag is cleared for the transfer. Only the cancel callback
                        // sets it back to true here.
                        sensor.sensor_upload = false;
                        string path = "";

                        // 获取升级文件
                        this.Dispatcher.Invoke((Action)delegate {
                            // The text box belongs to the UI thread, so its value is read through
                            // a synchronous Dispatcher.Invoke before the file is opened.
                            path = UpgradeFileText.Text;
                        });
                        byte[] binaryData = File.ReadAllBytes(path);

                        //计算文件CRC
                        Firmware_Download_CRC = Utils.GetBytesArrayCRC8Result(binaryData, 0, binaryData.Length);
                        

                        //告诉板载要传送的文件大小
                        sensor?.StartTransmitFirmwareData(1, binaryData.Length);
                        // Waits two seconds after announcing the size before any block is sent.
                        Thread.Sleep(2000);

                        //分块传送
                        List<List<byte>> binaryDataBlocks = Utils.GetBlockList<byte>(binaryData.ToList(), 64);
                        // Counts bytes confirmed so far. It drives both the progress percentage
                        // and the next offset.
                        int dataSend = 0;

                        // The execution flag is set only after the announce and the wait, right
                        // before the first block goes out.
                        sensor.firmware_upgrade_exec = true;

                        //单次传送64bytes，具体固件文件定义在下位机Flash偏移为 Firmware_Donwload_Offset 处
                        for (int i = 0; i < binaryDataBlocks.Count; ++i)
                        {
                            // Each block gets at most three attempts.
                            int count = 3;
                            do
                            {
                                // 重置返回状态
                                sensor.sensor_firmware_update = false;

                                //通过串口将单块数据传输给MCU保存
                                sensor?.TransmitFirmwareData(Firmware_Donwload_Offset, binaryDataBlocks[i].Count, binaryDataBlocks[i].ToArray());
                                // Each attempt takes at least 50 ms and at most about 1050 ms with
                                // the semaphore timeout, so a block that fails all three takes
                                // roughly 3.15 s.
                                Thread.Sleep(50);

                                // 等待信号
                                Firmware_Donwload_Semaphore.WaitOne(1000);
                                
                                // Success is read from the flag, not from WaitOne's result. A flag
                                // set before the timeout counts, and a Release without the flag
                                // counts as a failed attempt.
                                if (sensor.sensor_firmware_update)
                                    break;

                                count--;   
                            }
                            while (count > 0);

                            // count reaches 0 only when all three attempts failed. That cancels
                            // the token, which runs the reset callback, and ends the upload.
                            if (count <= 0)
                            {
                                cts.Cancel();
                                PulseWidthCalibrationToolingApp.Utils.Dialog("固件升级失败", PulseWidthCalibrationToolingApp.Utils.InfoType.ERROR);
                                // Leaving here skips the verify call. The cancel callback has
                                // already reset the offset, the flags and the progress text.
                                return;
                            }

                            // Progress counts the bytes confirmed up to and including this block.
                            // For example, for a 256-byte file the steps read 25%, 50%, 75%, 100%.
                            UpdateFirmwareProgressBar((float)(dataSend + binaryDataBlocks[i].Count) / binaryData.Length * 100, "固件下载中");

                            //更新固件偏移量
                            dataSend += binaryDataBlocks[i].Count;
                            // The next block goes right after the last confirmed byte. For
                            // example, after two 64-byte blocks the offset is 128.
                            Firmware_Donwload_Offset = dataSend;
                        }

                        // Reset before the verify request so a new upload starts from offset 0.
                        Firmware_Donwload_Offset = 0;
                        //向下位机发出验证下载数据指令
                        getInstance().sensor.VerifyFirmwareData(binaryData.Length, Firmware_Download_CRC);

                    }, cts.Token);
                }
                else
                {
                    // Reached when no file path has been chosen.
                    String msg = "请先选择文件！";
                    PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
                }
            }
            else
            {
                // Also shown while a sensor exists but its sensor_status flag is false.
                String msg = "设备未连接！";
                PulseWidthCalibrationToolingApp.Utils.Dialog(msg, PulseWidthCalibrationToolingApp.Utils.InfoType.WARN);
            }
        }
        /// <summary>
        /// Sends the firmware version request. The reply is shown through UpdateFirmwareInfo.
        /// </summary>
        public void GetCurrentFirmwareVersionButton_MouseClicked(object sender, EventArgs e)
        {
            sensor?.GetFirmwareVersion();
        }

        #endregion

        #region 数据页面功能区域
        /// <summary>
        /// Writes sensor.cache to a CSV the user picks. The default name holds the serial number
        /// with "-" turned into "_" plus a timestamp. Without a sensor the serial number is null,
        /// which leaves two underscores in a row in the name.
        /// </summary>
        public void SaveDataButton_MouseClicked(object sender, EventArgs e)
        {
            Forms.SaveFileDialog saveFileDialog = new Forms.SaveFileDialog()
            {
                Filter = "Files (*.csv)|*.csv",
                InitialDirectory = @"C:\"
            };
            string SN = MainWindow.getInstance().sensor?.SerialNumber?.Replace("-","_");
            // The Chinese characters in the format string are literal text between the date and
            // time fields.
            string filename = "设备SN_" + SN + "_" + DateTime.Now.ToString("yyyy年MM月dd日HH时mm分ss秒") + "_数据保存文件.csv";
            saveFileDialog.FileName = filename;
            if (saveFileDialog.ShowDialog() == Forms.DialogResult.OK)
            {
                try
                {
                    // Locks the same cache object that the history redraws and ClearPlotButton
                    // lock. With no sensor, sensor.cache throws NullReferenceException, and the
                    // catch below shows it as an error dialog.
                    lock (sensor.cache)
                    {
                        Utils.SaveFile(sensor.cache, saveFileDialog.FileName);
                    }
                }
                catch (Exception ex)
                {
                    Utils.Dialog(ex.Message, Utils.InfoType.ERROR);
                }
            }
        }
        #endregion

        #region 串口下拉框操作
        /// <summary>
        /// Reloads the port list only in the "GT协议" control. The Modbus and SSI controls are not
        /// refreshed here.
        /// </summary>
        private void SerialPorts_PortsUpdated()
        {
            foreach (ConnectionType connection in connections)
            {
                if (connection.Name == "GT协议")
                {
                    var controller = connection.Control as Rs232ConnectControl;
                    // GetPortNames returns the names current at this moment, so each device change
                    // replaces the whole list.
                    controller.PortComboBox.ItemsSource = SerialPort.GetPortNames();
                }
            }
        }
        /// <summary>
        /// The HwndSource exists from this point on, so this is where the message hook can be
        /// added.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            (PresentationSource.FromVisual(this) as HwndSource)!.AddHook(WndProc);
        }
        /// <summary>
        /// Returns zero and leaves handled false, so every message still goes through normal
        /// processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_DEVICECHANGE
            if (msg == 0x0219)
            {
                // Any device-change message, not only serial ones, triggers a refresh.
                SerialPorts_PortsUpdated();
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// 串口是否属于蓝牙枚举设备（注册表 BTHENUM 下各实例的 Device Parameters\PortName）
        /// </summary>
        private static bool IsBTHENUM(string? port)
        {
            using RegistryKey? bthenum = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
            // A missing BTHENUM key means no Bluetooth ports, so any port is allowed.
            if (bthenum is null) return false;
            // Walks two levels, device and then instance, and reads PortName under each instance's
            // "Device Parameters" key.
            foreach (string device in bthenum.GetSubKeyNames())
            {
                using RegistryKey? deviceKey = bthenum.OpenSubKey(device);
                if (deviceKey is null) continue;
                foreach (string instance in deviceKey.GetSubKeyNames())
                {
                    using RegistryKey? parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters");
                    // The pattern skips values that aren't strings. The comparison is exact and
                    // case-sensitive, and a null port never matches.
                    if (parameters?.GetValue("PortName") is string name && name == port) return true;
                }
            }
            return false;
        }
        #endregion

        #region 图表右键功能区域
        public void SelectAll_Richtext(object sender, EventArgs e)
        {
            // Selects everything in the debug text box and confirms with a dialog.
            DebugDataText.SelectAll();
            PulseWidthCalibrationToolingApp.Utils.Dialog("全选成功", PulseWidthCalibrationToolingApp.Utils.InfoType.INFO);
        }
        public void CopyAll_Richtext(object sender, EventArgs e)
        {
            // Copies the whole document as plain text; formatting is dropped.
            Clipboard.SetDataObject(new TextRange(DebugDataText.Document.ContentStart, DebugDataText.Document.ContentEnd).Text);
            PulseWidthCalibrationToolingApp.Utils.Dialog("复制成功", PulseWidthCalibrationToolingApp.Utils.InfoType.INFO);
        }
        public void Clear_Richtext(object sender, EventArgs e)
        {
            // getInstance returns this same window once it has been activated.
            getInstance().DebugDataText.Document.Blocks.Clear();
        }
        /// <summary>
        /// Acts only when the sensor has cached data. It clears the plot and sensor.cache under the
        /// lock, but the local cache, plotX and `last` stay, so live drawing carries on at the
        /// current x.
        /// </summary>
        public void ClearPlotButton_MouseClicked(object sender, EventArgs e)
        {
            if (sensor != null && sensor.cache.Count > 0)
            {
                DataPlot.Plot.Clear();
                DataPlot.Refresh();
                lock (sensor.cache)
                {
                    sensor.cache.Clear();
                }
            }
        }


        #endregion

        #region 图表鼠标命中区域

        /// <summary>
        /// Pixel positions of the mouse in plot render units. Curr follows every move, and Start
        /// and End copy it on button down and up.
        /// </summary>
        Pixel Start, End, Curr;
        /// <summary>
        /// Guards against a second button-down before the matching button-up.
        /// </summary>
        bool isDown = false;
        /// <summary>
        /// Scales the WPF position by DisplayScale to match the plot's pixels. For example, at
        /// scale 1.5 the point (100, 40) becomes (150, 60).
        /// </summary>
        private void DataPlot_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point mousePosition = e.GetPosition(this.DataPlot);
            Pixel point = new(mousePosition.X * this.DataPlot.DisplayScale, mousePosition.Y * this.DataPlot.DisplayScale);
            Curr = point;
        }

        /// <summary>
        /// Runs only while a sensor exists and its upload flag is false. With no sensor the
        /// comparison gives false, so nothing happens.
        /// </summary>
        private void DataPlot_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sensor?.sensor_upload == false)
            {
                // 处理鼠标滚轮缩放
                double xMinLimited = DataPlot.Plot.Grid.XAxis.Min;
                // Adds a 50-unit margin to the right edge. If the whole view lies at or left of 0,
                // the method returns before clearing.
                double xMaxLimited = DataPlot.Plot.Grid.XAxis.Max + 50;
                if (xMaxLimited <= 0)
                    return;

                // The plot is wiped and then rebuilt only from cached samples in the visible
                // range.
                DataPlot.Plot.Clear();
                DataPlot.Refresh();

                List<UploadData> mylist;
                // Copies matching samples under the lock. For example, axis limits 300 to 900
                // select indexes 200 to 950, and the lower bound never goes below 0.
                lock (sensor.cache) mylist = sensor.cache.FindAll(x => x.index <= xMaxLimited && x.index >= ((xMinLimited - 100) > 0 ? (xMinLimited - 100) : 0));
                // Segments join neighbouring entries, so fewer than two matches draws nothing.
                // These segments are not added to the per-series lists.
                for (int i = 1; i < mylist.Count; i++) 
                {
                    if (this.PositionCheckBox.IsChecked == true)
                    {
                        var newPlot = DataPlot.Plot.Add.Line(
                             new Coordinates(mylist[i].index, (double)mylist[i].distance),
                             new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].distance));
                        newPlot.LineWidth = 1;
                        newPlot.Color = Color.FromHex("3F72AF");
                    }
                    // Updates the remembered state. The refreshes in these blocks run only while
                    // show_sp_data_checked is true.
                    if (PositionCheckBox.IsChecked != this.show_dist_data_checked)
                    {
                        this.show_dist_data_checked = PositionCheckBox.IsChecked == true;
                        if (this.show_sp_data_checked)
                        {
                            this.DataPlot.Plot.Axes.AutoScaleY();
                            this.DataPlot.Refresh();
                        }
                    }

                    if (PwCheckBox.IsChecked == true)
                    {
                        var newPlot = DataPlot.Plot.Add.Line(
                             new Coordinates(mylist[i].index, (double)mylist[i].pulsewidth),
                             new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].pulsewidth));
                        newPlot.LineWidth = 1;
                        newPlot.Color = Color.FromHex("F07B3F");
                    }
                    if (PwCheckBox.IsChecked != this.show_pw_data_checked)
                    {
                        this.show_pw_data_checked = PwCheckBox.IsChecked == true;
                        if (this.show_sp_data_checked)
                        {
                            this.DataPlot.Refresh();
                        }
                    }

                    if (TempCheckBox.IsChecked == true)
                    {
                        var newPlot = DataPlot.Plot.Add.Line(
                             new Coordinates(mylist[i].index, (double)mylist[i].temperature),
                             new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].temperature));
                        newPlot.LineWidth = 1;
                        newPlot.Color = Color.FromHex("6A2C70");
                    }
                    if (TempCheckBox.IsChecked != this.show_te_data_checked)
                    {
                        this.show_te_data_checked = this.TempCheckBox.IsChecked == true;
                        if (this.show_sp_data_checked)
                        {
                            this.DataPlot.Refresh();
                        }
                    }

                    if (this.VelocityCheckBox.IsChecked == true)
                    {
                        var newPlot = DataPlot.Plot.Add.Line(
                             new Coordinates(mylist[i].index, (double)mylist[i].velocity),
                             new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].velocity));
                        newPlot.LineWidth = 1;
                        newPlot.Color = Color.FromHex("11999E");
                    }
                    if (this.VelocityCheckBox.IsChecked != this.show_sp_data_checked)
                    {
                        this.show_sp_data_checked = this.VelocityCheckBox.IsChecked == true;
                        if (this.show_sp_data_checked)
                        {
                            this.DataPlot.Refresh();
                        }
                    }

                    if (this.HvCheckBox.IsChecked == true)
                    {
                        var newPlot = DataPlot.Plot.Add.Line(
                             new Coordinates(mylist[i].index, (double)mylist[i].hv),
                             new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].hv));
                        newPlot.LineWidth = 1;
                        newPlot.Color = Color.FromHex("FFD460");
                    }
                    if (this.HvCheckBox.IsChecked != this.show_hv_data_checked)
                    {
                        this.show_hv_data_checked = HvCheckBox.IsChecked == true;
                        if (this.show_sp_data_checked)
                        {
                            this.DataPlot.Refresh();
                        }
                    }
                    
                }
                // Marks the view as history so the next live sample clears it before drawing.
                if (isPreviewHistoryDataMode == false)
                {
                    isPreviewHistoryDataMode = true;
                }
                DataPlot.Refresh();
               
            }
        }

     
        /// <summary>
        /// Records the press position from the last mouse move.
        /// </summary>
        private void DataPlot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDown)
            {
                isDown = true;
                Start = Curr;
            }  
        }

        /// <summary>
        /// Completes a drag and redraws history for the current axis range, using the same
        /// selection and drawing as the wheel handler.
        /// </summary>
        private void DataPlot_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) 
        {
            if (isDown)
            {
                isDown = false;
                End = Curr;
                if (sensor?.sensor_upload == false)
                {
                    double moveXDist = DataPlot.Plot.Grid.XAxis.GetCoordinateDistance((float)(Start.X - End.X), DataPlot.Plot.RenderManager.LastRender.DataRect);
                    double xMinLimited = DataPlot.Plot.Grid.XAxis.Min;
                    // Unlike the wheel handler, no 50-unit margin is added to the right edge.
                    double xMaxLimited = DataPlot.Plot.Grid.XAxis.Max;
                    if (xMaxLimited <= 0)
                        return;

                    DataPlot.Plot.Clear();
                    DataPlot.Refresh();

                    List<UploadData> mylist;
                    // Same window rule as the wheel handler, from max(min − 100, 0) up to the
                    // current maximum.
                    lock (sensor.cache) mylist = sensor.cache.FindAll(x => x.index <= xMaxLimited && x.index >= ((xMinLimited - 100) > 0? (xMinLimited - 100) : 0));
                    for (int i = 1; i < mylist.Count; i++)
                    {
                        if (this.PositionCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                 new Coordinates(mylist[i].index, (double)mylist[i].distance),
                                 new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].distance));
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("3F72AF");
                        }
                        if (PositionCheckBox.IsChecked != this.show_dist_data_checked)
                        {
                            this.show_dist_data_checked = PositionCheckBox.IsChecked == true;
                            if (this.show_sp_data_checked)
                            {
                                this.DataPlot.Plot.Axes.AutoScaleY();
                                this.DataPlot.Refresh();
                            }
                        }

                        if (PwCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                 new Coordinates(mylist[i].index, (double)mylist[i].pulsewidth),
                                 new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].pulsewidth));
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("F07B3F");
                        }
                        if (PwCheckBox.IsChecked != this.show_pw_data_checked)
                        {
                            this.show_pw_data_checked = PwCheckBox.IsChecked == true;
                            if (this.show_sp_data_checked)
                            {
                                this.DataPlot.Refresh();
                            }
                        }

                        if (TempCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                 new Coordinates(mylist[i].index, (double)mylist[i].temperature),
                                 new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].temperature));
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("6A2C70");
                        }
                        if (TempCheckBox.IsChecked != this.show_te_data_checked)
                        {
                            this.show_te_data_checked = this.TempCheckBox.IsChecked == true;
                            if (this.show_sp_data_checked)
                            {
                                this.DataPlot.Refresh();
                            }
                        }

                        if (VelocityCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                 new Coordinates(mylist[i].index, (double)mylist[i].velocity),
                                 new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].velocity));
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("11999E");
                        }
                        if (VelocityCheckBox.IsChecked != this.show_sp_data_checked)
                        {
                            this.show_sp_data_checked = VelocityCheckBox.IsChecked == true;
                            if (this.show_sp_data_checked)
                            {
                                this.DataPlot.Refresh();
                            }
                        }

                        if (this.HvCheckBox.IsChecked == true)
                        {
                            var newPlot = DataPlot.Plot.Add.Line(
                                 new Coordinates(mylist[i].index, (double)mylist[i].hv),
                                 new Coordinates(mylist[i - 1].index, (double)mylist[i - 1].hv));
                            newPlot.LineWidth = 1;
                            newPlot.Color = Color.FromHex("FFD460");
                        }
                        if (this.HvCheckBox.IsChecked != this.show_hv_data_checked)
                        {
                            this.show_hv_data_checked = HvCheckBox.IsChecked == true;
                            if (this.show_sp_data_checked)
                            {
                                this.DataPlot.Refresh();
                            }
                        }
                        

                    }
                    // Marks the view as history so the next live sample clears it before drawing.
                    if (isPreviewHistoryDataMode == false)
                    {
                        isPreviewHistoryDataMode = true;
                    }
                    DataPlot.Refresh();
                }
            }       
        }
        #endregion
    }
}
