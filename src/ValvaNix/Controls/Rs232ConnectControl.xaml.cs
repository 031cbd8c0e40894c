/*
 * Fills the RS-232 settings form at construction. The baud rate, data bits, stop bits, parity and
 * flow control boxes get fixed option lists, and the port box gets the system's serial port names
 * once. BaudRates is public and static, so other code can read the list without an instance.
 */
using System.IO.Ports;
using System.Windows.Controls;

namespace ValvaNix.Controls
{
    public partial class Rs232ConnectControl : UserControl
    {
        public static string[] BaudRates = ["115200", "57600", "56000", "38400", "19200", "14400", "9600", "4800"];
        string[] DataBits = ["8", "7", "6", "5"];
        string[] StopBits = ["1", "1.5", "2"];
        string[] Parity = ["None", "Odd", "Even", "Mark", "Space"];
        string[] FlowControl = ["None", "Hardware", "Software", "Custom"];

        public Rs232ConnectControl()
        {
            InitializeComponent();
            BaudrateComboBox.ItemsSource = BaudRates;
            DataBitsComboBox.ItemsSource = DataBits;
            StopBitsComboBox.ItemsSource = StopBits;
            ParityComboBox.ItemsSource = Parity;
            FlowControlComboBox.ItemsSource = FlowControl;

            string[] ports = SerialPort.GetPortNames();
            PortComboBox.ItemsSource = ports;
        }
    }
}
