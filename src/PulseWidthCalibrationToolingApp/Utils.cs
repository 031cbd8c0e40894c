/*
 * Static helpers for the calibration app: message boxes, a timestamped hex log of serial traffic,
 * three checksum routines (8-bit sum, Modbus CRC16, CRC8), marshalling raw reply bytes into
 * structs, hex text conversion, chunking a list into blocks, CSV export of upload records, and
 * parsing serial-port settings text. The methods share no state with each other. The only outside
 * state touched is the MainWindow instance that LogOnTextBox writes to through its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using ValvaNix;

namespace PulseWidthCalibrationToolingApp
{
    /// <summary>
    /// 工具类
    /// 提供提示框、日志、校验、字节转换、文件保存等功能
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 提示信息类型
        /// </summary>
        public enum InfoType
        {
            INFO,
            WARN,
            ERROR
        }

        /// <summary>
        /// 弹出提示框，图标与标题随提示类型而定
        /// </summary>
        /// <param name="message">提示内容</param>
        /// <param name="type">提示类型</param>
        public static void Dialog(string message, InfoType type)
        {
            // Any value other than WARN or ERROR, INFO included, falls to the default information
            // box.
            switch (type)
            {
                case InfoType.WARN:
                    MessageBox.Show(message, "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case InfoType.ERROR:
                    MessageBox.Show(message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                default:
                    MessageBox.Show(message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
            }
        }

        /// <summary>
        /// 在调试数据窗口追加一行：时间、收发方向、空格分隔的十六进制数据
        /// </summary>
        /// <param name="isReceive">是否为接收的数据</param>
        /// <param name="data">数据帧</param>
        /// <param name="isSend">是否为发送的数据</param>
        public static void LogOnTextBox(bool isReceive, byte[] data, bool isSend)
        {
            // isReceive wins when both flags are true; when both are false the label is empty,
            // giving a line such as "[12:00:00.000] : 5A 5A".
            string direction = isReceive ? "接收" : (isSend ? "发送" : "");
            // The line, including its time, is built on the calling thread, so the timestamp marks
            // when logging was requested rather than when the UI shows it; BitConverter gives
            // "5A-5A-06", which becomes "5A 5A 06".
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {direction}: {BitConverter.ToString(data).Replace("-", " ")}";

            MainWindow window = MainWindow.getInstance();
            // BeginInvoke queues the append without waiting, so a serial receive thread is never
            // blocked by the UI.
            window.Dispatcher.BeginInvoke(() =>
            {
                window.DebugDataText.Document.Blocks.Add(new Paragraph(new Run(line)));
                window.DebugDataText.ScrollToEnd();
            });
        }

        /// <summary>
        /// 获取当前时间戳（毫秒）
        /// </summary>
        public static long getTimeStamp()
        {
            // Unix milliseconds are counted from UTC, so the local time-zone offset does not
            // change the value.
            return DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// 和校验：前 len 字节求和，取低 8 位
        /// </summary>
        public static byte GetCheckSum(byte[] data, int len)
        {
            // The byte sum wraps modulo 256 in an unchecked context, e.g. 5A+5A+06+08+01 = 0x1C3
            // gives 0xC3. len must not exceed data.Length, or indexing throws.
            byte sum = 0;
            for (int i = 0; i < len; i++)
            {
                sum += data[i];
            }
            return sum;
        }

        /// <summary>
        /// Modbus CRC16 校验（多项式 0xA001，初值 0xFFFF），发送时低字节在前
        /// </summary>
        public static int modbus_crc16(byte[] data, int len)
        {
            // This is the reflected CRC-16/MODBUS; "123456789" gives 0x4B37. The result always
            // fits in 16 bits, and callers write the low byte first, then the high byte.
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // Shift right one bit, and XOR in the reversed polynomial only when the bit
                    // shifted out was 1.
                    crc = (crc & 0x0001) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// 字节数组转换为结构体
        /// </summary>
        /// <param name="bytes">字节数组，长度不小于结构体大小</param>
        /// <param name="type">结构体类型</param>
        public static object BytesToStruct(byte[] bytes, Type type)
        {
            // The amount read comes from the marshalled size of type, not from bytes.Length; extra
            // bytes are ignored, and a shorter array makes Marshal.Copy throw.
            int size = Marshal.SizeOf(type);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, buffer, size);
                // The struct comes back boxed, so callers cast it; the finally block frees the
                // unmanaged buffer even if this throws.
                return Marshal.PtrToStructure(buffer, type)!;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// 字节数组转换为十六进制字符串，如 {0x01, 0x84} 转为 "0184"
        /// </summary>
        public static string Bytes2Hex(byte[] bytes)
        {
            // Output is uppercase with no separators, e.g. {0x0A, 0xBC} gives "0ABC".
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// 字节数组转换为无分隔符的十六进制字符串
        /// </summary>
        public static string Bytes2HexNoSpace(byte[] bytes)
        {
            // Same result as Bytes2Hex.
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// 十六进制字符串转换为字节数组，如 "0184" 转为 {0x01, 0x84}
        /// </summary>
        public static byte[] Hex2Bytes(string hex)
        {
            // The input must have an even number of hex digits and nothing else, so a "0x" prefix
            // has to be stripped first or a FormatException is thrown.
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// CRC8 校验（多项式 0x07，初值 0）
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="offset">起始位置</param>
        /// <param name="len">长度</param>
        public static int GetBytesArrayCRC8Result(byte[] data, int offset, int len)
        {
            // CRC-8 without reflection or final XOR; the 9 bytes of "123456789" give 0xF4. Only
            // data[offset .. offset+len-1] is read, so that range must lie inside the array.
            byte crc = 0;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    // The byte cast drops the bit shifted out of the top before the polynomial
                    // applies.
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// 按固定大小分块，最后一块可能不足
        /// </summary>
        public static List<List<T>> GetBlockList<T>(List<T> list, int size)
        {
            // Chunk throws for size below 1; 130 items with size 64 give blocks of 64, 64 and 2,
            // each copied into a new list.
            return list.Chunk(size).Select(block => block.ToList()).ToList();
        }

        /// <summary>
        /// 将上传数据保存为 CSV 文件
        /// </summary>
        public static void SaveFile(List<UploadData> data, string path)
        {
            StringBuilder csv = new StringBuilder();
            // The header names must stay in the same order as the values written below.
            csv.AppendLine("index,distance,velocity,pulsewidth,temperature,hv");
            foreach (UploadData d in data)
            {
                // The invariant culture keeps '.' as the decimal point whatever the system locale,
                // so 25.34 is never written as "25,34"; values are not quoted.
                csv.AppendLine(string.Join(",", new object[] { d.index, d.distance, d.velocity, d.pulsewidth, d.temperature, d.hv }
                    .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            }
            // Any existing file is overwritten; Encoding.UTF8 writes a byte-order mark first.
            File.WriteAllText(path, csv.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// 停止位文本转换为 StopBits："1"、"1.5"、"2"
        /// </summary>
        public static StopBits Str2StopBits(string? str)
        {
            // Matching is exact: null, "1" or any unknown text gives One, and StopBits.None is
            // never returned.
            switch (str)
            {
                case "1.5":
                    return StopBits.OnePointFive;
                case "2":
                    return StopBits.Two;
                default:
                    return StopBits.One;
            }
        }

        /// <summary>
        /// 校验位文本转换为 Parity："None"、"Odd"、"Even"、"Mark"、"Space"
        /// </summary>
        public static Parity Str2Parity(string? str)
        {
            // Matching is case-sensitive, so "odd", null or unknown text gives None.
            switch (str)
            {
                case "Odd":
                    return Parity.Odd;
                case "Even":
                    return Parity.Even;
                case "Mark":
                    return Parity.Mark;
                case "Space":
                    return Parity.Space;
                default:
                    return Parity.None;
            }
        }
    }
}
