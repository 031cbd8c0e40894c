/*
 * Fills the Modbus serial settings form when it is built. The baud rate, data bits, stop bits and
 * parity boxes get fixed option lists, the frame interval and slave number boxes get defaults of
 * 10 and 1, and the port list is read from the system.
 */
using System.IO.Ports;
using System.Windows.Controls;

namespace ValvaNix.Controls
{
    public partial class ModbusConnectControl : UserControl
    {
        string[] BaudRates = ["115200", "57600", "56000", "38400", "19200", "14400", "9600", "4800"];
        string[] DataBits = ["8", "7", "6", "5"];
        string[] StopBits = ["1", "1.5", "2"];
        string[] Parity = ["None", "Odd", "Even", "Mark", "Space"];
        string[] FlowControl = ["None", "Hardware", "Software", "Custom"];

        public ModbusConnectControl()
        {
            InitializeComponent();
            BaudrateComboBox.ItemsSource = BaudRates;
            DataBitsComboBox.ItemsSource = DataBits;
            StopBitsComboBox.ItemsSource = StopBits;
            ParityComboBox.ItemsSource = Parity;
            FrameIntervalText.Text = "10";
            SlaveNumberText.Text = "1";

            // Ports are read only here, so a port attached after construction does not appear
            // until a new control is created.
            string[] ports = SerialPort.GetPortNames();
            PortComboBox.ItemsSource = ports;
        }
    }
}
