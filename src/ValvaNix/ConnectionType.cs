/*
 * Plain data holders: ConnectionType pairs a display name with the WPF UserControl that configures
 * that kind of connection, and DataFilterType pairs an integer id with a name.
 */
using System.Windows.Controls;

namespace ValvaNix
{
    public class ConnectionType
    {
        /// <summary>
        /// 连接类型名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 连接类型配置控件
        /// </summary>
        public UserControl? Control { get; set; }
    }


    public class DataFilterType
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
