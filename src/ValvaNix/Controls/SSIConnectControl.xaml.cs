/*
 * Fills the SSI connection settings form at construction. The resolution box shows text labels,
 * the serial option boxes get fixed lists, and the port box gets the system's serial port names as
 * they are when the control is created.
 */
using System.IO.Ports;
using System.Windows.Controls;

namespace ValvaNix.Controls
{
    public partial class SSIConnectControl : UserControl
    {
        /// <summary>
        /// The two resolution arrays are index-aligned, so the label at an index names the number
        /// at the same index; for example, index 0 pairs 100000 with "0.01mm". Only the labels are
        /// bound, so they must stay the same length and order as the numbers.
        /// </summary>
        double[] resolution_table = [100000, 10000, 1000, 100];
        string[] resolution_alias_table = ["0.01mm", "0.1mm", "1mm", "10mm"];

        string[] BaudRates = ["115200", "57600", "56000", "38400", "19200", "14400", "9600", "4800"];
        string[] DataBits = ["8", "7", "6", "5"];
        string[] StopBits = ["1", "1.5", "2"];
        string[] Parity = ["None", "Odd", "Even", "Mark", "Space"];
        string[] FlowControl = ["None", "Hardware", "Software", "Custom"];

        public SSIConnectControl()
        {
            InitializeComponent();

            ResolutionComboBox.ItemsSource = resolution_alias_table;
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
