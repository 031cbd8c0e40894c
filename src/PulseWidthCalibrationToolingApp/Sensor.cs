/*
 * Drives a laser distance sensor over a serial port in one of three modes, chosen by the
 * connection-type string: a framed 5A 5A command protocol, Modbus polling, or an SSI converter
 * that streams 4-byte words. The public command methods build Packet objects and put them in
 * send_queue. A background transmit task writes the head entry and resends it until a reply with
 * the same command byte removes it. The receive callbacks turn incoming bytes into a 128-byte
 * CommandStruct and pass it, on a thread-pool task, to SerialReceiveEvent, whose switch routes it
 * by command byte to a per-command decoder that calls the handlers wired in
 * initialize_sensor_event_handlers. A 500 ms guard timer, a keep-alive task and the timestamp
 * those handlers refresh decide the connection state shown in MainWindow, and Close stops the
 * loops and waits for the receive callback before shutting the port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ValvaNix;
using static PulseWidthCalibrationToolingApp.Sensor;

namespace PulseWidthCalibrationToolingApp
{
    /// <summary>
    /// 激光测距传感器类
    /// 提供传感器数据的绘制、串口数据接收等功能
    /// </summary>
    public class Sensor
    {
        #region 定时器循环变量
        /// <summary>
        /// 是否正在监听串口数据
        /// </summary>
        private volatile bool is_serial_listening = false;

        /// <summary>
        /// 是否正在关闭串口设备
        /// </summary>
        private volatile bool is_serial_closing = false;

        /// <summary>
        /// 传感器的协议头
        /// </summary>
        static byte[] ProtocolHead = { 0x5a, 0x5a };

        /// <summary>
        /// 传感器的数据串口对象
        /// 用于与传感器设备进行串口通信
        /// </summary>
        private SerialPort sensor_port;

        /// <summary>
        /// 定时器保护计时器
        /// 用于定期检查和保护设备连接状态
        /// </summary>
        private System.Timers.Timer sensor_guard_timer;

        /// <summary>
        /// 传感器型号查找表
        /// 存储支持的传感器型号列表
        /// </summary>
        public static string[] SensorModelTable = new string[]{
            "GT-LASER-100-001",
            "GT-LASER-200-001"
        };

        /// <summary>
        /// 测量方向查找表
        /// 存储测量方向选项：正向和反向
        /// </summary>
        public static string[] MeasureDirectionTable = new string[]
        {
            "正向",
            "反向"
        };

        /// <summary>
        /// CAN总线分辨率查找表
        /// 存储CAN通信的不同分辨率选项
        /// </summary>
        public static string[] can_resolutions = new string[]{
            "10mm", "1mm", "0.1mm", "0.01mm"
        };

        /// <summary>
        /// CAN总线波特率查找表
        /// 存储CAN通信支持的波特率选项
        /// </summary>
        public static string[] can_baudrates = new string[]
        {
            "20.000kbps",
            "50.000kbps",
            "57.143kbps",
            "100.000kbps",
            "125.000kbps",
            "250.000kbps",
            "500.000kbps",
            "1000.000kbps"
        };

        /// <summary>
        /// HV控制模式查找表
        /// 存储高压控制的三种工作模式
        /// </summary>
        public static string[] hv_control_table = new string[]{
            "自动", "手动", "固定"
        };
        #endregion

        #region 串口协议结构
        /// <summary>
        /// 通信协议数据包结构
        /// 用于传感器协议的数据交换
        /// </summary>
        public class Packet
        {
            /// <summary>
            /// 构造函数
            /// 初始化数据包的基本结构
            /// </summary>
            public Packet()
            {
                // Callers fill the payload with collection initializers of the form data = { ... }
                // without new, which call Add on this existing list. The list must be allocated
                // here, or every such initializer would throw a NullReferenceException while the
                // packet is being built.
                data = new List<byte>();
            }

            /// <summary>
            /// 设备ID（从机地址）
            /// </summary>
            public byte id { get; set; }

            /// <summary>
            /// 命令字节
            /// 指定要执行的具体操作命令
            /// </summary>
            public byte cmd { get; set; }

            /// <summary>
            /// 数据载荷列表
            /// 包含命令相关的具体数据字节
            /// </summary>
            public List<byte> data { get; set; }

            /// <summary>
            /// 校验和
            /// 用于数据完整性校验
            /// </summary>
            public byte checksum { get; set; }

            /// <summary>
            /// 获取不包含校验和的包长度
            /// 用于计算数据包的实际有效长度
            /// </summary>
            public int getLengthWithoutChecksum()
            {
                // Counts the two header bytes, the length byte and the command byte ahead of the
                // payload. The transmit loop passes this count to Utils.GetCheckSum, so the
                // checksum covers everything before the checksum byte itself. Example: the 2-byte
                // payload of MeasureParameter gives 6.
                return 4 + data.Count;
            }

            /// <summary>
            /// 获取完整数据包长度
            /// 包括所有字段和校验和
            /// </summary>
            public int getLength()
            {
                // One more than getLengthWithoutChecksum, for the trailing checksum byte. This is
                // the value written into the length byte, so the length on the wire counts the
                // whole frame. Example: MeasureParameter's 2-byte payload gives 7, and an empty
                // payload gives 5.
                return 5 + data.Count;
            }

            /// <summary>
            /// 将数据包转换为字节数组
            /// 用于通过串口发送数据
            /// </summary>
            public byte[] toBytes()
            {
                // Lays out 5A 5A, length, command, payload and checksum. The length is cast to
                // byte, so a payload longer than 250 bytes wraps the length field. checksum holds
                // whatever was last assigned, which is why the transmit loop serializes once to
                // compute it and then again to send.
                return new byte[] { (byte)0x5A, (byte)0x5A, (byte)this.getLength(), cmd }.Concat(data.ToArray()).ToArray().Concat(new byte[]{
                    checksum
                }).ToArray();
            }
        }

        /// <summary>
        /// 命令队列中的命令实体
        /// 封装待发送的数据包及其元信息
        /// </summary>
        public class CommandEntity
        {
            /// <summary>
            /// 要发送的数据包
            /// </summary>
            public Packet pack { get; }
            /// <summary>
            /// 命令已发送次数
            /// 用于重发机制
            /// </summary>
            public int SendCnt { get; set; }

            /// <summary>
            /// 命令发送时间戳
            /// 用于超时检测
            /// </summary>
            public long timestamp { get; set; }

            /// <summary>
            /// 传感器命令消息构造函数
            /// </summary>
            /// <param name="pack">要发送的数据包</param>
            /// <param name="timestamp">发送时间戳</param>
            public CommandEntity(Packet pack, long timestamp)
            {
                // SendCnt starts at zero. SensorDataTransmit increments it on each write and drops
                // the entry once it has reached 3.
                this.pack = pack;
                // The transmit loop overwrites this with the time of each write, so after the
                // first send it no longer holds the time the command was queued.
                this.timestamp = timestamp;
            }
        }

        /// <summary>
        /// 串口接收事件类
        /// 提供串口数据接收事件机制
        /// </summary>
        public class DeviceSerialReceiveEvent
        {
            /// <summary>
            /// 串口数据处理事件
            /// </summary>
            public event SerialDataHandler handler;

            /// <summary>
            /// 串口数据处理委托
            /// </summary>
            /// <param name="message">接收到的数据包</param>
            public delegate void SerialDataHandler(CommandStruct message);

            /// <summary>
            /// 触发串口数据接收事件
            /// </summary>
            /// <param name="message">接收到的数据包</param>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                // The one subscriber is SerialReceiveEvent_handler, attached in
                // initialize_sensor_event_handlers to the private SerialReceiveEvent instance. A
                // frame that arrives before that subscription is discarded here.
                if (handler != null)
                {
                    // Runs inside the thread-pool task started by a receive callback. Subscribers
                    // therefore run off the UI thread, and frames arriving close together can be
                    // handled at the same time.
                    handler(message);
                }
            }
        }
        #endregion

        #region 命令枚举和结构体
        /// <summary>
        /// 传感器命令代码枚举
        /// 定义了所有可用的传感器操作命令
        /// </summary>
        public enum CommandCode
        {
            /// <summary>
            /// 获取固件版本命令
            /// </summary>
            [Description("获取固件版本")]
            GetFirmwareVersion = 0x01,
            /// <summary>
            /// 系统复位命令
            /// </summary>
            [Description("设备系统复位")]
            SoftReset = 0x02,
            /// <summary>
            /// 串口参数配置命令
            /// </summary>
            [Description("串口上报参数")]
            SerialUploadParameter = 0x03,
            /// <summary>
            /// CAN参数配置命令
            /// </summary>
            [Description("CAN上报参数")]
            CANUploadParameter = 0x04,
            /// <summary>
            /// 测量参数配置命令
            /// </summary>
            [Description("测量参数配置")]
            MeasureParameter = 0x05,
            /// <summary>
            /// 高压温度校准命令
            /// </summary>
            [Description("高压补偿配置")]
            HvTemperatureCalibraion = 0x06,
            /// <summary>
            /// 测量方向配置命令
            /// </summary>
            [Description("测量方向配置")]
            MeasureDirection = 0x07,
            /// <summary>
            /// 红点激光配置命令
            /// </summary>
            [Description("红点激光配置")]
            RedLaser = 0x08,
            /// <summary>
            /// 参数保存命令
            /// </summary>
            [Description("改动配置保存")]
            SensorParameterSave = 0x0E,
            /// <summary>
            /// 恢复出厂设置命令
            /// </summary>
            [Description("恢复出场设置")]
            SensoRestoreSettings = 0x0F,
            /// <summary>
            /// 获取传感器配置命令
            /// </summary>
            [Description("读取设备配置")]
            GetSensorSettings = 0x10,
            /// <summary>
            /// 获取设备信息命令
            /// </summary>
            [Description("读取设备信息")]
            GetSensorInfo = 0x11,
            /// <summary>
            /// 设置设备信息命令
            /// </summary>
            [Description("设置设备信息")]
            WriteSensorInfo = 0x12,
            /// <summary>
            /// 普通数据上传命令
            /// </summary>
            [Description("普通数据上报")]
            NormalDataUpload = 0x20,
            /// <summary>
            /// 调试模式参数配置命令
            /// </summary>
            [Description("调试模式配置")]
            DebugModeParameter = 0x40,
            /// <summary>
            /// 调试数据上传命令
            /// </summary>
            [Description("调试数据上报")]
            DebugDataUpload = 0x41,
            //特殊命令开始
            /// <summary>
            /// 写入脉宽校准数据命令
            /// </summary>
            [Description("写入脉宽校准数据")]
            WritePulseCalibrationData = 0x50,
            /// <summary>
            /// 验证脉宽校准数据命令
            /// </summary>
            [Description("写入脉宽校准数据校验")]
            WritePulseCalibrationDataVerify = 0x51,
            /// <summary>
            /// 读取脉宽校准数据命令
            /// </summary>
            [Description("读取脉宽校准数据")]
            GetPulseCalibrationData = 0x52,
            /// <summary>
            /// 验证脉宽校准数据命令
            /// </summary>
            [Description("读取脉宽校准数据校验")]
            GetPulseCalibrationDataVerify = 0x53,
            /// <summary>
            /// 写入距离校准数据命令
            /// </summary>
            [Description("写入距离校准数据")]
            WriteDistanceCalibrationData = 0x58,
            /// <summary>
            /// 验证距离校准数据命令
            /// </summary>
            [Description("写入距离校准数据校验")]
            WriteDistanceCalibrationDataVerify = 0x59,
            /// <summary>
            /// 读取距离校准数据命令
            /// </summary>
            [Description("读取距离校准数据")]
            GetDistanceCalibrationData = 0x5A,
            /// <summary>
            /// 验证距离校准数据命令
            /// </summary>
            [Description("读取距离校准数据校验")]
            VerifyDistanceCalibrationData = 0x5B,
            /// <summary>
            /// 设置温度校准数据命令
            /// </summary>
            [Description("写入温度校准数据")]
            WriteTemperatureCalibrationData = 0x5C,
            /// <summary>
            /// 读取温度校准数据命令
            /// </summary>
            [Description("读取温度校准数据")]
            GetTemperatureCalibrationData = 0x5D,
            /// <summary>
            /// 启动固件传输命令
            /// </summary>
            [Description("启动固件升级")]
            StartTransmitFirmwareData = 0x70,
            /// <summary>
            /// 传输固件数据包命令
            /// </summary>
            [Description("传输固件升级")]
            TransmitFirmwareData = 0x71,
            /// <summary>
            /// 验证固件数据包命令
            /// </summary>
            [Description("固件升级校验")]
            VerifyFirmwareData = 0x72,
            //特殊命令结束
        }

        /// <summary>
        /// 协议命令数据包结构
        /// 用于解析和发送传感器通信数据
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CommandStruct
        {
            /// <summary>
            /// 协议帧头第一字节
            /// </summary>
            public byte framehead1; // 协议帧头 0x5a

            /// <summary>
            /// 协议帧头第二字节
            /// </summary>
            public byte framehead2; // 协议帧头 0x5a

            /// <summary>
            /// 数据帧长度
            /// </summary>
            public byte framelength; // 数据帧长度

            /// <summary>
            /// 命令类型
            /// </summary>
            public byte cmd_type; // 命令

            /// <summary>
            /// 数据载荷，最大123字节
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 123)]
            public byte[] data; // 数据载荷 所有数据载荷数据大小不能大于 128 字节

            /// <summary>
            /// 校验和
            /// </summary>
            public byte checksum; // 数据和校验
        }
        #endregion

        #region 校准
        /// <summary>
        /// 校准参数节点结构体
        /// 存储距离校准参数点
        /// </summary>
        public struct CalibrationParaNode
        {
            /// <summary>
            /// 脉宽值（索引点）
            /// </summary>
            public int pw;  // 索引点
            /// <summary>
            /// 距离偏移值
            /// </summary>
            public int offset;  //距离偏移
        }

        /// <summary>
        /// 校准表单结构体
        /// 包含多个校准参数节点
        /// </summary>
        public struct Tables
        {
            /// <summary>
            /// 校准点数组，默认200个点
            /// </summary>            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
            public CalibrationParaNode[] points;
        }

        /// <summary>
        /// 校准参数完整结构体
        /// 包含校准文件头信息和校准数据
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CalibrationParaStruct
        {
            /// <summary>
            /// 校验标志
            /// </summary>
            public uint flag;      // 写入校验，当且仅当写入完成后设置为有效权限让板子启动时处理这个校准参数，其他时候校验失败
            /// <summary>
            /// 校准文件版本号
            /// </summary>
            public uint version;   // 版本号
            /// <summary>
            /// 校准时间戳
            /// </summary>
            public ulong timestamp; // 文件校准时间戳
            /// <summary>
            /// 校准表数组，包含不同模式的校准参数
            /// </summary>            
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public Tables[] tables;
        }

        /// <summary>
        /// 温度线性校准参数结构体
        /// 用于温度传感器的校准参数存储
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TemperatureLinearCalibrationParaStruct
        {
            /// <summary>
            /// 校验标志，写入验证用
            /// </summary>
            public uint flag;      //写入校验，可以校验写入是否成功
            /// <summary>
            /// 温度校准版本号
            /// </summary>
            public uint version;   //写入校验，可以校验写入是否成功
            /// <summary>
            /// 校准时间戳
            /// </summary>
            public ulong timestamp; //写入校验，可以校验写入是否成功
            /// <summary>
            /// 基础温度值
            /// </summary>
            public ushort basetemp;  //偏置温度值
            /// <summary>
            /// 温度系数因子
            /// </summary>
            public uint factor;      //放大系数，典型值为1000
        }
        #endregion

        #region
        /// <summary>
        /// 获取固件版本事件类
        /// 处理设备固件版本信息响应
        /// </summary>
        public class GetFirmwareVersionEvent
        {
            /// <summary>
            /// 获取固件版本响应处理事件
            /// </summary>
            public event GetFirmwareVersionHandler handler;

            /// <summary>
            /// 获取固件版本响应处理委托
            /// </summary>
            /// <param name="Major">主版本号</param>
            /// <param name="Minor">次版本号</param>
            /// <param name="Revision">修订版本号</param>
            public delegate void GetFirmwareVersionHandler(int Major, int Minor, int Revision);
            /// <summary>
            /// 触发固件版本事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The version travels low part first: data[0] is the revision and data[2] the
                    // major number. Payload bytes 03 02 01 therefore give major 1, minor 2 and
                    // revision 3.
                    int Major = message.data[2];
                    int Minor = message.data[1];
                    int Revision = message.data[0];
                    handler(Major, Minor, Revision);
                }

            }
        }

        /// <summary>
        /// 串口上报参数配置事件类
        /// 处理串口通信参数配置响应
        /// </summary>
        public class SerialUploadParameterEvent
        {
            /// <summary>
            /// 串口参数响应处理事件
            /// </summary>
            public event SerialUploadParameterHandler handler;

            /// <summary>
            /// 串口参数响应处理委托
            /// </summary>
            /// <param name="State">状态</param>
            /// <param name="BaudRate">波特率</param>
            /// <param name="Frequency">频率</param>
            public delegate void SerialUploadParameterHandler(bool State, int BaudRate, int Frequency);
            /// <summary>
            /// 触发串口参数配置事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Payload layout: bytes 0–3 hold the baud rate little-endian, byte 4 the
                    // enable flag and bytes 5–6 the frequency. Only exactly 0x01 counts as
                    // enabled, and any other flag value reads as false.
                    bool State = message.data[4] == 0x01;
                    // Example: bytes 00 C2 01 00 assemble to 0x0001C200, which is 115200. A top
                    // byte of 0x80 or more makes the result negative, because the shift lands in
                    // the int sign bit.
                    int BaudRate = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    // Frequency is unsigned 16-bit, 0 to 65535. Example: E8 03 gives 1000.
                    int Frequency = (message.data[5] | (message.data[6] << 8));

                    handler(State, BaudRate, Frequency);
                }
            }
        }

        /// <summary>
        /// CAN上报参数配置事件类
        /// 处理CAN通信参数配置响应
        /// </summary>
        public class CANUploadParameterEvent
        {
            /// <summary>
            /// CAN参数响应处理事件
            /// </summary>
            public event CANUploadParameterRecvHandler handler;

            /// <summary>
            /// CAN参数响应处理委托
            /// </summary>
            /// <param name="State">状态</param>
            /// <param name="BaudRate">波特率</param>
            /// <param name="Frequency">频率</param>
            /// <param name="Resolution">分辨率</param>
            /// <param name="Id">ID标识</param>
            public delegate void CANUploadParameterRecvHandler(bool State, int BaudRate, int Frequency, int Resolution, int Id);
            /// <summary>
            /// 触发CAN参数配置事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Layout of the CAN reply: baud rate in bytes 0–3, id in 4–5, enable flag in
                    // 6, frequency in 7–8 and the resolution byte in 9. This is the same order
                    // CANUploadParameter writes.
                    int BaudRate = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    // Example: id bytes 01 02 give 0x0201, which is 513.
                    int Id = (message.data[4] | (message.data[5] << 8));
                    bool State = message.data[6] == 0x01;
                    int Frequency = (message.data[7] | (message.data[8] << 8));
                    int Resolution = message.data[9];

                    // The handler takes State first and Id last, an order that differs from the
                    // wire layout decoded above.
                    handler(State, BaudRate, Frequency, Resolution, Id);
                }
            }
        }

        /// <summary>
        /// 测量参数配置事件类
        /// 处理测量参数设置响应
        /// </summary>
        public class MeasureParameterEvent
        {
            /// <summary>
            /// 测量参数响应处理事件
            /// </summary>
            public event SetMeasureRecvHandler handler;

            /// <summary>
            /// 测量参数响应处理委托
            /// </summary>
            /// <param name="Period">测量周期</param>
            public delegate void SetMeasureRecvHandler(int Period);
            /// <summary>
            /// 触发测量参数配置事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Period is two bytes little-endian, so it ranges from 0 to 65535. Example: E8
                    // 03 gives 1000.
                    int Period = message.data[0] | (message.data[1] << 8);
                    handler(Period);
                }
            }
        }

        /// <summary>
        /// 高压温度校准事件类
        /// 处理高压温度校准参数响应
        /// </summary>
        public class HvTemperatureCalibraionEvent
        {
            /// <summary>
            /// 高压温度校准响应处理事件
            /// </summary>
            public event HvTemperatureCalibraionHandler handler;

            /// <summary>
            /// 高压温度校准响应处理委托
            /// </summary>
            /// <param name="BaseVol">基础电压</param>
            /// <param name="StepVol">步进电压</param>
            public delegate void HvTemperatureCalibraionHandler(int BaseVol, int StepVol);
            /// <summary>
            /// 触发高压温度校准事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Both values are unsigned 16-bit. The same fields in the settings reply are
                    // divided by 100 before display, so 500 (F4 01) shows as 5.00.
                    int BaseVol = message.data[0] | (message.data[1] << 8);
                    int StepVol = (message.data[2] | (message.data[3] << 8));
                    handler(BaseVol, StepVol);
                }
            }
        }

        /// <summary>
        /// 测量方向配置事件类
        /// 处理测量方向和参考位置设置响应
        /// </summary>
        public class MeasureDirectionEvent
        {
            /// <summary>
            /// 测量方向响应处理事件
            /// </summary>
            public event MeasureDirectionHandler handler;

            /// <summary>
            /// 测量方向响应处理委托
            /// </summary>
            /// <param name="Direction">测量方向</param>
            /// <param name="BasePosition">基础位置</param>
            public delegate void MeasureDirectionHandler(int Direction, double BasePosition);
            /// <summary>
            /// 触发测量方向配置事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Direction is passed as the raw byte. The settings handler treats only 1 as
                    // one direction and every other value as the other.
                    int Direction = (message.data[0]);
                    // BasePosition is a 24-bit little-endian value scaled by 10000. Bytes 98 3A 00
                    // give 15000 and so 1.5. Bit 23 is not treated as a sign, so the raw range is
                    // 0 to 16777215 before scaling.
                    double BasePosition = (message.data[1] | (message.data[2] << 8) | (message.data[3] << 16)) / 10000.0;

                    handler(Direction, BasePosition);
                }
            }
        }

        /// <summary>
        /// 红点激光配置事件类
        /// 处理红点激光器开关控制响应
        /// </summary>
        public class RedLaserEvent
        {
            /// <summary>
            /// 红点激光配置响应处理事件
            /// </summary>
            public event RedLaserHandler handler;

            /// <summary>
            /// 红点激光配置响应处理委托
            /// </summary>
            /// <param name="State">激光器状态(True=开启,False=关闭)</param>
            public delegate void RedLaserHandler(bool State);
            /// <summary>
            /// 触发红点激光配置事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Only exactly 0x01 reads as on. Any other byte, not only 0x00, reads as off.
                    bool State = message.data[0] == 0x01;
                    handler(State);
                }
            }
        }

        /// <summary>
        /// 参数保存事件类
        /// 处理配置参数保存到设备的响应
        /// </summary>
        public class SensorParameterSaveEvent
        {
            /// <summary>
            /// 参数保存响应处理事件
            /// </summary>
            public event SaveConfigRecvHandler handler;

            /// <summary>
            /// 参数保存响应处理委托
            /// </summary>
            public delegate void SaveConfigRecvHandler();
            /// <summary>
            /// 触发参数保存事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The save reply has no decoded payload: receipt alone raises the event.
                    handler();
                }
            }
        }

        /// <summary>
        /// 获取传感器配置事件类
        /// 处理传感器配置参数读取响应
        /// </summary>
        public class GetSensorSettingsEvent
        {
            /// <summary>
            /// 传感器配置读取响应处理事件
            /// </summary>
            public event ReadConfigRecvHandler handler;

            /// <summary>
            /// 传感器配置读取响应处理委托
            /// </summary>
            /// <param name="SerialBaudRate">串口波特率</param>
            /// <param name="SerialState">串口状态</param>
            /// <param name="SerialUploadFrequency">串口上报频率</param>
            /// <param name="Modbusid">Modbus从机地址</param>
            /// <param name="ProtocolType">协议类型</param>
            /// <param name="CANBaudRate">CAN波特率</param>
            /// <param name="CANId">CAN ID</param>
            /// <param name="CANState">CAN状态</param>
            /// <param name="CANFrequency">CAN频率</param>
            /// <param name="CANResolution">CAN分辨率</param>
            /// <param name="MeasurePeriod">测量周期</param>
            /// <param name="BaseVol">基础电压</param>
            /// <param name="StepVol">步进电压</param>
            /// <param name="MeasureDirection">测量方向</param>
            /// <param name="BasePosition">基础位置</param>
            /// <param name="RedLaserState">红点激光状态</param>
            /// <param name="DebugModeState">调试模式状态</param>
            /// <param name="PWC_State">脉宽校正状态</param>
            /// <param name="TC_State">温度校正状态</param>
            /// <param name="DC_State">距离校正状态</param>
            /// <param name="HvControlMode">高压控制模式</param>
            /// <param name="HvFixVol">高压固定电压</param>
            public delegate void ReadConfigRecvHandler(
                int SerialBaudRate,
                bool SerialState,
                int SerialUploadFrequency,
                int Modbusid,
                int ProtocolType,
                int CANBaudRate,
                int CANId,
                bool CANState,
                int CANFrequency,
                int CANResolution,
                int MeasurePeriod,
                int BaseVol,
                int StepVol,
                int MeasureDirection,
                int BasePosition,
                bool RedLaserState,
                bool DebugModeState,
                bool PWC_State,
                bool TC_State,
                bool DC_State,
                int HvControlMode,
                int HvFixVol
                );
            /// <summary>
            /// 触发传感器配置读取事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The 36-byte fixed part is read at fixed offsets: serial settings in 0–6, CAN
                    // settings in 7–16, measurement period in 17–18, the two high-voltage values
                    // in 19–22, direction and position in 23–26, five flags in 27–31, HV mode and
                    // fixed voltage in 32–34, and the Modbus id in 35.
                    int SerialBaudRate = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    bool SerialState = message.data[4] == 0x01;
                    int SerialUploadFrequency = message.data[5] | (message.data[6] << 8);
                    // The CAN baud rate is a full 32-bit little-endian value. The settings handler
                    // divides it by 1000 for display, so 500000 shows as 500.0.
                    int CANBaudRate = message.data[7] | (message.data[8] << 8) | (message.data[9] << 16) | (message.data[10] << 24);
                    int CANId = message.data[11] | (message.data[12] << 8);
                    bool CANState = message.data[13] == 0x01;
                    int CANFrequency = message.data[14] | (message.data[15] << 8);
                    int CANResolution = message.data[16];
                    int MeasurePeriod = message.data[17] | (message.data[18] << 8);
                    int BaseVol = message.data[19] | (message.data[20] << 8);
                    int StepVol = message.data[21] | (message.data[22] << 8);
                    int MeasureDirection = message.data[23];
                    // Unlike MeasureDirectionEvent, this decoder keeps the 24-bit position raw.
                    // The handler applies the divide by 10000 itself.
                    int BasePosition = message.data[24] | (message.data[25] << 8) | (message.data[26] << 16);
                    bool RedLaserState = message.data[27] == 0x01;
                    bool DebugModeState = message.data[28] == 0x01;
                    bool PWC_State = message.data[29] == 0x01;
                    bool TC_State = message.data[30] == 0x01;
                    bool DC_State = message.data[31] == 0x01;
                    int HvControlMode = message.data[32];
                    int HvFixVol = message.data[33] | (message.data[34] << 8);
                    // The Modbus id sits after the high-voltage fields on the wire, but it is
                    // passed fourth to the handler, next to the other serial settings.
                    int Modbusid = message.data[35];
                    // 扩展字节，可能没有的情况
                    int ProtocolType = 1;
                    // framelength counts header, length, command, payload and checksum: 41 for the
                    // 36-byte payload, 42 when the protocol-type byte data[36] follows it.
                    if (message.framelength >= 42)
                    {
                        ProtocolType = message.data[36];
                    }
                    // The handler's parameter order is not the wire order: Modbusid and
                    // ProtocolType come right after the serial fields.
                    handler(SerialBaudRate,
                            SerialState,
                            SerialUploadFrequency,
                            Modbusid,
                            ProtocolType,
                            CANBaudRate,
                            CANId,
                            CANState,
                            CANFrequency,
                            CANResolution,
                            MeasurePeriod,
                            BaseVol,
                            StepVol,
                            MeasureDirection,
                            BasePosition,
                            RedLaserState,
                            DebugModeState,
                            PWC_State,
                            TC_State,
                            DC_State,
                            HvControlMode,
                            HvFixVol);
                }
            }
        }

        /// <summary>
        /// 获取设备信息事件类
        /// 处理设备硬件信息响应
        /// </summary>
        public class GetSensorInfoEvent
        {
            /// <summary>
            /// 设备信息响应处理事件
            /// </summary>
            public event GetSensorInfoHandler handler;

            /// <summary>
            /// 设备信息响应处理委托
            /// </summary>
            /// <param name="Model">设备型号</param>
            /// <param name="SerialNumber">序列号</param>
            public delegate void GetSensorInfoHandler(
                int Model,
                byte[] SerialNumber
                );
            /// <summary>
            /// 触发设备信息读取事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Model is a 16-bit little-endian index. The info handler accepts only indexes
                    // inside SensorModelTable.
                    int Model = message.data[0] | (message.data[1] << 8);
                    byte[] SerialNumber = new byte[6];
                    // BlockCopy copies payload bytes 2 to 7 into a new 6-byte array, so the
                    // handler receives its own copy and not a view of the frame.
                    Buffer.BlockCopy(message.data, 2, SerialNumber, 0, 6);
                    handler(Model, SerialNumber);
                }
            }
        }

        /// <summary>
        /// 设置设备信息事件类
        /// 处理设备安装信息设置响应
        /// </summary>
        public class WriteSensorInfoEvent
        {
            /// <summary>
            /// 设备信息安装响应处理事件
            /// </summary>
            public event WriteSensorInfoHandler handler;

            /// <summary>
            /// 设备信息安装响应处理委托
            /// </summary>
            /// <param name="Model">设备型号</param>
            /// <param name="SerialNumber">序列号</param>
            public delegate void WriteSensorInfoHandler(
                int Model,
                byte[] SerialNumber
                );
            /// <summary>
            /// 触发设备信息安装事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Uses the same layout as the 0x11 info reply: a 16-bit model and then six
                    // serial-number bytes.
                    int Model = (message.data[0] | (message.data[1] << 8));
                    byte[] SerialNumber = new byte[6];
                    Buffer.BlockCopy(message.data, 2, SerialNumber, 0, 6);
                    handler(Model, SerialNumber);
                }
            }
        }

        /// <summary>
        /// 普通数据上报事件类
        /// 处理正常模式下的传感器数据上报
        /// </summary>
        public class NormalDataUploadEvent
        {
            /// <summary>
            /// 普通数据上报处理事件
            /// </summary>
            public event NormalDataUploadHandler handler;

            /// <summary>
            /// 普通数据上报处理委托
            /// </summary>
            /// <param name="Distance">测量距离</param>
            /// <param name="Velocity">速度值</param>
            public delegate void NormalDataUploadHandler(int Distance, int Velocity);
            /// <summary>
            /// 触发普通数据上报事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Distance is 24-bit unsigned, from 0 to 16777215 raw units. The scaling
                    // depends on the connection type and is applied in the handler.
                    int Distance = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16);
                    // The short cast makes Velocity signed. Bytes 18 FC give 0xFC18, which is
                    // -1000, and it stays negative when widened to the int parameter.
                    short Velocity = (short)(message.data[3] | (message.data[4] << 8));
                    handler(Distance, Velocity);
                }
            }
        }

        /// <summary>
        /// 调试模式参数配置事件类
        /// 处理调试模式相关参数的响应
        /// </summary>
        public class DebugModeParameterEvent
        {
            /// <summary>
            /// 调试模式参数响应处理事件
            /// </summary>
            public event DebugModeParameterHandler handler;

            /// <summary>
            /// 调试模式参数响应处理委托
            /// </summary>
            /// <param name="DebugMode_State">调试模式状态</param>
            /// <param name="PWC_State">脉宽校正状态</param>
            /// <param name="TC_State">温度校正状态</param>
            /// <param name="DC_State">距离校正状态</param>
            /// <param name="HvControlMode">高压控制模式</param>
            /// <param name="HvFixVol">高压固定电压</param>
            public delegate void DebugModeParameterHandler(bool DebugMode_State, bool PWC_State, bool TC_State, bool DC_State, int HvControlMode, int HvFixVol);
            /// <summary>
            /// 触发调试模式参数事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Each of the four flags is true only for exactly 0x01.
                    bool DebugMode_State = message.data[0] == 0x01;
                    bool PWC_State = message.data[1] == 0x01;
                    bool TC_State = message.data[2] == 0x01;
                    bool DC_State = message.data[3] == 0x01;
                    int HvControlMode = message.data[4];
                    // The fixed high voltage is unsigned 16-bit little-endian.
                    int HvFixVol = message.data[5] | (message.data[6] << 8);
                    handler(DebugMode_State, PWC_State, TC_State, DC_State, HvControlMode, HvFixVol);
                }
            }
        }

        /// <summary>
        /// 调试数据上报事件类
        /// 处理调试模式下的详细数据上报
        /// </summary>
        public class DebugDataUploadEvent
        {
            /// <summary>
            /// 调试数据上报处理事件
            /// </summary>
            public event DebugDataUploadRecvHandler e;

            /// <summary>
            /// 调试数据上报处理委托
            /// </summary>
            /// <param name="Distance">测量距离</param>
            /// <param name="PulseWidth">脉宽值</param>
            /// <param name="Velocity">速度值</param>
            /// <param name="APD_Temperature">APD温度</param>
            /// <param name="HvVoltage">高压电压</param>
            /// <param name="TDC_Temperature">TDC温度</param>
            /// <param name="TDC_Calibration">TDC校准值</param>            
            public delegate void DebugDataUploadRecvHandler(int Distance, int PulseWidth, short Velocity, short APD_Temperature, int HvVoltage, short TDC_Temperature, ushort TDC_Calibration);
            /// <summary>
            /// 触发调试数据上报事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (e != null)
                {
                    // Distance uses all four bytes, so a top byte of 0x80 or more makes it
                    // negative. The handler scales it by 1/1000000.
                    int Distance = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    // Pulse width is 24-bit unsigned. The handler divides it by 1000.
                    int PulseWidth = message.data[4] | (message.data[5] << 8) | (message.data[6] << 16);
                    short Velocity = (short)(message.data[7] | (message.data[8] << 8));
                    // The temperatures and velocity are signed 16-bit, while HvVoltage and
                    // TDC_Calibration are unsigned. Example: APD bytes 34 08 give 2100, which the
                    // handler shows as 21.00.
                    short APD_Temperature = (short)(message.data[9] | (message.data[10] << 8));
                    int HvVoltage = (message.data[11] | (message.data[12] << 8));
                    short TDC_Temperature = (short)(message.data[13] | (message.data[14] << 8));
                    ushort TDC_Calibration = (ushort)(message.data[15] | (message.data[16] << 8));
                    e(Distance, PulseWidth, Velocity, APD_Temperature, HvVoltage, TDC_Temperature, TDC_Calibration);
                }
            }
        }

        /// <summary>
        /// 写入传感器脉宽校准数据确认响应，通知下一个数据包的发送
        /// </summary>
        public class WritePulseCalibrationDataEvent
        {
            /// <summary>
            /// 脉宽校准写入响应处理事件
            /// </summary>
            public event WritePulseCalibrationDataHandler handler;

            /// <summary>
            /// 脉宽校准写入响应处理委托
            /// </summary>
            /// <param name="Offset">数据偏移</param>
            /// <param name="Len">数据长度</param>
            public delegate void WritePulseCalibrationDataHandler(int Offset, int Len);
            /// <summary>
            /// 触发脉宽校准写入事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The acknowledgement echoes a 4-byte offset and a 1-byte length.
                    // initialize_sensor_event_handlers attaches an empty handler to this event.
                    int Offset = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    int Len = message.data[4];
                    handler(Offset, Len);
                }
            }
        }

        /// <summary>
        /// 写入传感器脉宽校准数据验证响应事件处理类
        /// </summary>
        public class WritePulseCalibrationDataVerifyEvent
        {
            /// <summary>
            /// 脉宽校准数据写入验证响应处理事件
            /// </summary>
            public event WritePulseCalibrationDataVerifyHandler handler;

            /// <summary>
            /// 脉宽校准数据写入验证响应处理委托
            /// </summary>
            /// <param name="Len">数据长度</param>
            /// <param name="CRC">CRC校验码</param>
            public delegate void WritePulseCalibrationDataVerifyHandler(int Len, int CRC);
            /// <summary>
            /// 触发脉宽校准数据写入验证事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The total length is 32-bit, but the CRC is a single byte, 0 to 255.
                    int Len = (message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24));
                    int CRC = (message.data[4]);
                    handler(Len, CRC);
                }
            }
        }

        /// <summary>
        /// 读取传感器脉宽校准数据响应
        /// </summary>
        public class GetPulseCalibrationDataEvent
        {
            /// <summary>
            /// 脉宽校准数据读取响应处理事件
            /// </summary>
            public event GetPulseCalibrationDataHandler handler;

            /// <summary>
            /// 脉宽校准数据读取响应处理委托
            /// </summary>
            /// <param name="Offset">数据偏移</param>
            /// <param name="Len">数据长度</param>
            /// <param name="Data">脉宽校准数据</param>
            public delegate void GetPulseCalibrationDataHandler(int Offset, int Len, byte[] Data);

            /// <summary>
            /// 触发脉宽校准数据读取事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    int Offset = (message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24));
                    int Len = (message.data[4]);
                    // BlockCopy reads Len bytes starting at data[5]. The data array has 123 bytes,
                    // so a Len above 118 throws ArgumentException, which ends the pool task before
                    // the frame is logged or removed from the send queue.
                    byte[] Data = new byte[Len];
                    Buffer.BlockCopy(message.data, 5, Data, 0, Data.Length);
                    handler(Offset, Len, Data);
                }
            }
        }

        /// <summary>
        /// 读取传感器脉宽校准数据验证
        /// </summary>
        public class GetPulseCalibrationDataVerifyEvent
        {
            /// <summary>
            /// 脉宽校准数据验证响应处理事件
            /// </summary>
            public event GetPulseCalibrationDataVerifyHandler handler;

            /// <summary>
            /// 脉宽校准数据验证响应处理委托
            /// </summary>
            /// <param name="Len">数据长度</param>
            /// <param name="CRC">CRC校验码</param>
            public delegate void GetPulseCalibrationDataVerifyHandler(int Len, int CRC);

            /// <summary>
            /// 触发脉宽校准数据验证事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Same layout as the write-verify reply: a 32-bit length and a one-byte CRC.
                    int Len = (message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24));
                    int CRC = (message.data[4]);
                    handler(Len, CRC);
                }
            }
        }

        /// <summary>
        /// 写入传感器距离校准数据确认响应
        /// </summary>
        public class WriteDistanceCalibrationDataEvent
        {
            /// <summary>
            /// 距离校准写入响应处理事件
            /// </summary>
            public event WriteDistanceCalibrationDataHandler handler;

            /// <summary>
            /// 距离校准写入响应处理委托
            /// </summary>
            /// <param name="Offset">数据偏移</param>
            /// <param name="Len">数据长度</param>
            public delegate void WriteDistanceCalibrationDataHandler(int Offset, int Len);

            /// <summary>
            /// 触发距离校准写入事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // initialize_sensor_event_handlers attaches nothing to this event or to the
                    // verify event below, so these decoders return at the null check for now.
                    int Offset = (message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24));
                    int Len = message.data[4];
                    handler(Offset, Len);
                }
            }
        }

        /// <summary>
        /// 写入传感器距离校准数据验证响应事件处理类
        /// </summary>
        public class WriteDistanceCalibrationDataVerifyEvent
        {
            /// <summary>
            /// 距离校准数据写入验证响应处理事件
            /// </summary>
            public event WriteDistanceCalibrationDataVerifyHandler handler;

            /// <summary>
            /// 距离校准数据写入验证响应处理委托
            /// </summary>
            /// <param name="Len">数据长度</param>
            /// <param name="CRC">CRC校验码</param>
            public delegate void WriteDistanceCalibrationDataVerifyHandler(int Len, int CRC);

            /// <summary>
            /// 触发距离校准数据写入验证事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The layout is a 32-bit length followed by a single CRC byte.
                    int Len = (message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24));
                    int CRC = (message.data[4]);
                    handler(Len, CRC);
                }
            }
        }

        /// <summary>
        /// 写入温度校正数据确认响应
        /// </summary>
        public class WriteTemperatureCalibrationDataEvent
        {
            /// <summary>
            /// 温度校准数据写入响应处理事件
            /// </summary>
            public event WriteTemperatureCalibrationDataHandler handler;

            /// <summary>
            /// 温度校准数据写入响应处理委托
            /// </summary>
            /// <param name="Len">数据长度</param>
            public delegate void WriteTemperatureCalibrationDataHandler(int Len);

            /// <summary>
            /// 触发温度校准数据写入事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The acknowledgement carries only the one-byte length that was written.
                    int Len = message.data[0];
                    handler(Len);
                }
            }
        }

        /// <summary>
        /// 读取传感器温度校准参数确认响应事件处理类
        /// </summary>
        public class GetTemperatureCalibrationDataEvent
        {
            /// <summary>
            /// 温度校准参数读取响应处理事件
            /// </summary>
            public event ReadTemperatureCalibrationParameterConfirmRecvHandler handler;

            /// <summary>
            /// 温度校准参数读取响应处理委托
            /// </summary>
            /// <param name="Len">数据长度</param>
            /// <param name="Data">温度校准参数数据</param>
            public delegate void ReadTemperatureCalibrationParameterConfirmRecvHandler(int Len, byte[] Data);
            /// <summary>
            /// 触发温度校准参数读取事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    int Len = message.data[0];
                    // Skip and Take return at most 122 bytes, since the first of the 123 data
                    // bytes is Len, so Data can be shorter than Len. The handler accepts the block
                    // only when Len is 22.
                    byte[] Data = message.data.Skip(1).Take(Len).ToArray();
                    handler(Len, Data);
                }
            }
        }

        /// <summary>
        /// 开始启动固件升级事件类
        /// </summary>
        public class StartTransmitFirmwareDataEvent
        {
            /// <summary>
            /// 固件传输启动响应处理事件
            /// </summary>
            public event StartTransmitFirmwareDataHandler handler;


            /// <summary>
            /// 固件传输启动响应处理委托
            /// </summary>
            /// <param name="FirmwareVersion">固件版本</param>
            /// <param name="FirmwareSize">固件大小</param>
            public delegate void StartTransmitFirmwareDataHandler(int FirmwareVersion, int FirmwareSize);
            /// <summary>
            /// 开始发送固件通知
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // Both fields are 32-bit little-endian. The handler attached in this class is
                    // empty.
                    int FirmwareVersion = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    int FirmwareSize = message.data[4] | (message.data[5] << 8) | (message.data[6] << 16) | (message.data[7] << 24);
                    handler(FirmwareVersion, FirmwareSize);

                }
            }
        }

        /// <summary>
        /// 固件数据包传输确认响应事件处理类
        /// </summary>
        public class TransmitFirmwareDataEvent
        {
            /// <summary>
            /// 固件数据传输响应处理事件
            /// </summary>
            public event TransmitFirmwareDataHandler handler;

            /// <summary>
            /// 固件数据传输响应处理委托
            /// </summary>
            /// <param name="Offset">数据偏移</param>
            /// <param name="Len">数据长度</param>
            public delegate void TransmitFirmwareDataHandler(int Offset, int Len);
            /// <summary>
            /// 触发固件数据传输事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // The acknowledged offset is compared in the handler with MainWindow's
                    // expected download offset. Len is one byte, so a chunk can report at most 255
                    // bytes.
                    int Offset = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    int Len = message.data[4];
                    handler(Offset, Len);
                }
            }
        }

        /// <summary>
        /// 固件数据传输校验结果确认响应
        /// </summary>
        public class VerifyFirmwareDataEvent
        {
            /// <summary>
            /// 固件数据验证响应处理事件
            /// </summary>
            public event VerifyFirmwareDataHandler handler;
            /// <summary>
            /// 固件数据验证响应处理委托
            /// </summary>
            /// <param name="PacketTotalLen">数据包总长度</param>
            /// <param name="PacketCrc">数据包CRC校验</param>
            public delegate void VerifyFirmwareDataHandler(int PacketTotalLen, int PacketCrc);
            /// <summary>
            /// 触发固件数据验证事件
            /// </summary>
            public void OnSerialReceive(Sensor.CommandStruct message)
            {
                if (handler != null)
                {
                    // PacketTotalLen is 32-bit, but PacketCrc is only the low byte. The handler
                    // compares it directly with Firmware_Download_CRC.
                    int PacketTotalLen = message.data[0] | (message.data[1] << 8) | (message.data[2] << 16) | (message.data[3] << 24);
                    int PacketCrc = message.data[4];
                    handler(PacketTotalLen, PacketCrc);
                }
            }
        }
        #endregion

        #region 其他监控属性及方法
        /// <summary>
        /// 传感器是否开启上传数据
        /// </summary>
        public bool sensor_status
        {
            // Set only by the guard timer. It becomes false after 5000 timestamp units without an
            // info reply or data frame while sensor_upload is true, and true otherwise.
            get; private set;
        } = false; //传感器是否开启上传数据

        /// <summary>
        /// 传感器是否开启上传数据开关
        /// </summary>
        public bool sensor_upload
        {
            // Also written by SerialUploadParameter and by the 0x03 reply handler. While it is
            // false, the guard timer treats the sensor as connected no matter how long ago data
            // arrived.
            get; set;
        } = true; //传感器是否开启上传数据开关

        /// <summary>
        /// 传感器序列号
        /// </summary>
        public string SerialNumber
        {
            // An empty string means the identity is unknown. The guard timer clears it on timeout
            // and keeps queueing info requests while it stays empty. Valid 0x11 and 0x12 replies
            // set it from the six serial bytes.
            get; private set;
        } = "";

        /// <summary>
        /// 传感器型号
        /// </summary>
        public string SensorModel
        {
            // Holds one of the SensorModelTable strings. A reply with a model index outside that
            // table leaves it unchanged.
            get; private set;
        } = "";

        /// <summary>
        /// 是否开启固件升级
        /// </summary>
        public bool sensor_firmware_update
        {
            // The 0x71 acknowledgement handler sets this to true when the acknowledged offset
            // matches the one MainWindow expects.
            get; set;
        } = false; //是否开启固件升级
        #endregion

        #region 数据发送
        /// <summary>
        /// Modbus查询命令缓冲区
        /// </summary>
        byte[] modbus_query = new byte[] {
            0x00, 0x03,0x00,0x00,0x00,0x03,0x05,0x9e
        };

        /// <summary>
        /// 缓存数据容量上限
        /// </summary>
        private int maxCacheSize = 1048576 * 100;
        /// <summary>
        /// 串口发送队列
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<CommandEntity> send_queue = new System.Collections.Concurrent.ConcurrentQueue<CommandEntity>();

        /// <summary>
        /// Modbus通信同步信号量
        /// </summary>
        System.Threading.Semaphore sem = new System.Threading.Semaphore(1, 1);

        /// <summary>
        /// 上传数据缓存列表
        /// </summary>
        public List<UploadData> cache { get; } = new List<UploadData>();

        /// <summary>
        /// Modbus从机地址
        /// </summary>
        public int SlaverNumber { get; private set; }

        /// <summary>
        /// 传感器SSI协议分辨率
        /// </summary>
        private double ssi_resolution = 1000.0;
        /// <summary>
        /// 传感器SSI协议分辨率表
        /// </summary>
        private double[] resolution_table = new double[] { 100000.0, 10000.0, 1000.0, 100.0 };

        /// <summary>
        /// 数据发送任务
        /// </summary>
        private Task sensor_data_transmit = null;
        /// <summary>
        /// 传感器保活任务
        /// </summary>
        private Task sensor_keepalive = null;
        /// <summary>
        /// 传感器固件升级运行标志
        /// </summary>
        public bool firmware_upgrade_exec = false;
        /// <summary>
        /// Modbus请求间隔时间
        /// </summary>
        public int FrameInterval;
        /// <summary>
        /// 传感器最后数据上传时间戳
        /// </summary>
        private long sensor_last_upload_tick = 0;
        /// <summary>
        /// 传感器连接类型
        /// </summary>
        private string connectionType;
        /// <summary>
        /// 上一次的传感器连接状态
        /// </summary>
        private bool last_sensor_status = false;
        /// <summary>
        /// 最新距离
        /// </summary>
        private float distance;
        /// <summary>
        /// 最新速度
        /// </summary>
        private float velocity;
        /// <summary>
        /// 最新脉宽
        /// </summary>
        private float pulsewidth;
        /// <summary>
        /// 最新温度
        /// </summary>
        private float temperature;
        /// <summary>
        /// 最新高压
        /// </summary>
        private float hv;
        /// <summary>
        /// 上传数据计数
        /// </summary>
        public int UploadDataCount;
        /// <summary>
        /// 最后一次发送时间戳
        /// </summary>
        private long last_send_tick;
        /// <summary>
        /// 传感器服务关闭标志
        /// </summary>
        private bool close;
        /// <summary>
        /// 串口接收事件
        /// </summary>
        private DeviceSerialReceiveEvent SerialReceiveEvent;
        /// <summary>
        /// One decoder per routed command byte. The fields are public, so more handlers can be
        /// attached next to those added in initialize_sensor_event_handlers.
        /// </summary>
        public GetFirmwareVersionEvent ReceivedFirmwareVersionEvent = new GetFirmwareVersionEvent();
        public SerialUploadParameterEvent ReceivedSerialUploadParameterEvent = new SerialUploadParameterEvent();
        public CANUploadParameterEvent ReceivedCANUploadParameterEvent = new CANUploadParameterEvent();
        public MeasureParameterEvent ReceivedMeasureParameterEvent = new MeasureParameterEvent();
        public HvTemperatureCalibraionEvent ReceivedHvTemperatureCalibraionEvent = new HvTemperatureCalibraionEvent();
        public MeasureDirectionEvent ReceivedMeasureDirectionEvent = new MeasureDirectionEvent();
        public RedLaserEvent ReceivedRedLaserEvent = new RedLaserEvent();
        public SensorParameterSaveEvent ReceivedSensorParameterSave = new SensorParameterSaveEvent();
        public GetSensorSettingsEvent ReceivedGetSensorSettings = new GetSensorSettingsEvent();
        public GetSensorInfoEvent ReceivedGetSensorInfoEvent = new GetSensorInfoEvent();
        public WriteSensorInfoEvent ReceivedWriteSensorInfoEvent = new WriteSensorInfoEvent();
        public NormalDataUploadEvent ReceivedNormalDataUploadEvent = new NormalDataUploadEvent();
        public DebugModeParameterEvent ReceivedDebugModeParameterEvent = new DebugModeParameterEvent();
        public DebugDataUploadEvent ReceivedDebugDataUploadEvent = new DebugDataUploadEvent();
        /// <summary>
        /// The calibration and firmware decoders from here on serve chunked transfers. Each
        /// acknowledgement echoes an offset and a length, which the 0x71 handler compares against
        /// MainWindow's progress.
        /// </summary>
        public WritePulseCalibrationDataEvent ReceivedWritePulseCalibrationDataEvent = new WritePulseCalibrationDataEvent();
        public WritePulseCalibrationDataVerifyEvent ReceivedWritePulseCalibrationDataVerifyEvent = new WritePulseCalibrationDataVerifyEvent();
        public GetPulseCalibrationDataEvent ReceivedGetPulseCalibrationDataEvent = new GetPulseCalibrationDataEvent();
        public GetPulseCalibrationDataVerifyEvent ReceivedGetPulseCalibrationDataVerifyEvent = new GetPulseCalibrationDataVerifyEvent();
        public WriteDistanceCalibrationDataEvent ReceivedWriteDistanceCalibrationDataEvent = new WriteDistanceCalibrationDataEvent();
        public WriteDistanceCalibrationDataVerifyEvent ReceivedWriteDistanceCalibrationDataVerifyEvent = new WriteDistanceCalibrationDataVerifyEvent();
        public WriteTemperatureCalibrationDataEvent ReceivedWriteTemperatureCalibrationDataEvent = new WriteTemperatureCalibrationDataEvent();
        public GetTemperatureCalibrationDataEvent ReceivedGetTemperatureCalibrationDataEvent = new GetTemperatureCalibrationDataEvent();
        /// <summary>
        /// These three events cover the firmware sequence in order: start (0x70), one 0x71
        /// acknowledgement per chunk, and the final 0x72 verification.
        /// </summary>
        public StartTransmitFirmwareDataEvent ReceivedStartTransmitFirmwareDataEvent = new StartTransmitFirmwareDataEvent();
        public TransmitFirmwareDataEvent ReceivedTransmitFirmwareDataEvent = new TransmitFirmwareDataEvent();
        public VerifyFirmwareDataEvent ReceivedVerifyFirmwareDataEvent = new VerifyFirmwareDataEvent();
        /// <summary>
        /// 脉宽校准表缓冲区
        /// </summary>
        public byte[] PluseCalibrationTable = new byte[1616];
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// 过程：
        /// 1.初始化传感器数据串口，指定数据监听函数
        /// 2.指定接收数据处理回调
        /// 3.定时器监听传感器是否有数据上传并更新显示控件
        /// </summary>
        public Sensor(
            string PortName,
            int BaudRate,
            int DataBits,
            StopBits stopBits,
            Parity parity,
            string connectType
            )
        {
            //初始化串口
            initialize_sensor_port(
                PortName,
                BaudRate,
                DataBits,
                stopBits,
                parity,
                connectType
                );

            //指定接收数据处理回调
            initialize_sensor_event_handlers();

            // The port is already open and the decoders are wired before this timer exists.
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the guard method runs
            // alongside the receive callbacks.
            sensor_guard_timer = new System.Timers.Timer();
            //配置定时器
            sensor_guard_timer.Interval = 500;
            sensor_guard_timer.Elapsed += Sensor_guard_timer_Elapsed;
            // Setting Enabled already starts the timer, so the Start call that follows has no
            // further effect.
            sensor_guard_timer.Enabled = true;
            sensor_guard_timer.Start();

            // connectionType is later read by the guard timer, both background loops and the
            // normal-data handler to pick behaviour and distance scaling.
            connectionType = connectType;
        }

        /// <summary>
        /// 构造函数
        /// 过程：
        /// 1.初始化传感器数据串口，指定数据监听函数
        /// 2.指定接收数据处理回调
        /// 3.定时器监听传感器是否有数据上传并更新显示控件
        /// 4.设置SSI分辨率
        /// </summary>
        public Sensor(
             string PortName,
             int BaudRate,
             int DataBits,
             StopBits stopBits,
             Parity parity,
             string connectType,
             int? resolution
             )
        {
            //初始化串口
            initialize_sensor_port(
                PortName,
                BaudRate,
                DataBits,
                stopBits,
                parity,
                connectType
                );

            //指定接收数据处理回调
            initialize_sensor_event_handlers();

            // Same startup as the first constructor. Only the SSI divisor chosen below differs.
            sensor_guard_timer = new System.Timers.Timer();
            //配置定时器
            sensor_guard_timer.Interval = 500;
            sensor_guard_timer.Elapsed += Sensor_guard_timer_Elapsed;
            sensor_guard_timer.Enabled = true;
            sensor_guard_timer.Start();

            // resolution picks a divisor from resolution_table, where index 0 to 3 gives 100000,
            // 10000, 1000 and 100. null picks index 2, the default of 1000. Any other index throws
            // IndexOutOfRangeException out of the constructor. Example: index 1 sets 10000, so an
            // SSI distance of 25000 displays as 2.5.
            ssi_resolution = resolution_table[resolution == null ? 2 : resolution.Value];

            connectionType = connectType;
        }

        /// <summary>
        /// modbus 专用构造
        /// </summary>
        public Sensor(
            string PortName,
            int BaudRate,
            int DataBits,
            int SlaveNumber,
            int FrameInterval,
            StopBits stopBits,
            Parity parity,
            string connectType
            )
        {
            //初始化串口
            initialize_sensor_port(
                PortName,
                BaudRate,
                DataBits,
                stopBits,
                parity,
                connectType
                );

            //指定接收数据处理回调
            initialize_sensor_event_handlers();

            // Same timer setup as the other constructors.
            sensor_guard_timer = new System.Timers.Timer();
            //配置定时器
            sensor_guard_timer.Interval = 500;
            sensor_guard_timer.Elapsed += Sensor_guard_timer_Elapsed;
            sensor_guard_timer.Enabled = true;
            sensor_guard_timer.Start();

            connectionType = connectType;
            // SlaverNumber goes into the first byte of every Modbus query. A settings reply also
            // overwrites it with the Modbus id the device reports.
            this.SlaverNumber = SlaveNumber;
            // FrameInterval is the Thread.Sleep pause, in milliseconds, between writing a Modbus
            // query and waiting for its reply.
            this.FrameInterval  = FrameInterval;
        }

        /// <summary>
        /// 初始化传感器数据串口，指定数据监听函数
        /// </summary>
        /// <param name="PortName">串口名称</param>
        /// <param name="BaudRate">波特率</param>
        /// <param name="DataBits">数据位</param>
        /// <param name="stopBits">停止位</param>
        /// <param name="parity">校验位</param>
        /// <param name="connectType">连接类型</param>
        public void initialize_sensor_port(
            string PortName,
            int BaudRate,
            int DataBits,
            StopBits stopBits,
            Parity parity,
            string connectType
            )
        {
            // Settings are applied before Open. The guard timer later closes the sensor once this
            // PortName is missing from SerialPort.GetPortNames.
            sensor_port = new SerialPort();
            sensor_port.PortName = PortName;
            sensor_port.BaudRate = BaudRate;
            sensor_port.Parity = parity;
            sensor_port.StopBits = stopBits;
            sensor_port.DataBits = DataBits;

            try
            {
                // The connection type picks the receive parser. GT and Modbus also start the
                // transmit and keep-alive tasks, while the SSI converter only receives. An
                // unrecognised string attaches no parser but still opens the port.
                switch (connectType)
                {
                    case "GT协议":
                        sensor_port.DataReceived += SensorDataReceived_Callback_RS232;
                        initialize_sensor_data_transmit_task();
                        break;
                    case "Modbus":
                        sensor_port.DataReceived += SensorDataReceived_Callback_Modbus;
                        initialize_sensor_data_transmit_task();
                        break;
                    case "SSI Converter":
                        sensor_port.DataReceived += SensorDataReceived_Callback_SSI;
                        break;                    
                }
                // Open throws if the port does not exist or is in use. The message goes to a
                // dialog and the constructor carries on, so the object exists with a closed port.
                sensor_port.Open();
            }
            catch (Exception e)
            {
                Utils.Dialog(e.Message, Utils.InfoType.ERROR);
            }
        }

        /// <summary>
        /// 初始化数据传输任务
        /// </summary>
        public void initialize_sensor_data_transmit_task()
        {
            // StartNew with default options runs each loop as a thread-pool task for the life of
            // the object. The non-Modbus branches of both loops end once Close sets close.
            sensor_data_transmit = Task.Factory.StartNew(
                () =>
                {
                    SensorDataTransmit();
                }
                );

            // The keep-alive loop runs beside the transmit loop. It only adds entries to
            // send_queue and never writes to the port itself.
            sensor_keepalive = Task.Factory.StartNew(
                () =>
                {
                    SensorKeepAlive();
                }
                );
        }
        #endregion

        #region 数据获取、定时器
        /// <summary>
        /// 获取传感器数据
        /// </summary>
        /// <returns>返回包含距离、速度、脉宽、高压、温度的元组</returns>
        public (float distance, float velocity, float pulsewidth, float hv, float temperature) GetSensorData()
        {
            // Only debug-data frames (0x41) assign these five fields. Normal 0x20 frames update
            // the plot, display and cache but not these, so in normal mode this returns the last
            // debug values or zeros.
            return (
                this.distance,
                this.velocity,
                this.pulsewidth,
                this.hv,
                this.temperature
                );
        }

        /// <summary>
        /// 设置定时器保护计时器
        /// 主要功能：
        /// 1.监测传感器是否断开连接
        /// 2.定时获取传感器信息
        /// 3.更新界面状态显示
        /// </summary>
        private void Sensor_guard_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Info replies and data frames refresh sensor_last_upload_tick, so the sensor counts
            // as lost after 5000 timestamp units without either. With sensor_upload false the
            // first test fails and the status stays true. Losing the sensor also clears the serial
            // number and model, which the next block uses as the cue to query again.
            if (Utils.getTimeStamp() - sensor_last_upload_tick >= 5000 && this.sensor_upload == true)
            {
                this.sensor_status = false;
                this.SerialNumber = "";
                this.SensorModel = "";
            }
            else
            {
                this.sensor_status = true;
            }

            // While the sensor is connected but unidentified, identity, settings and firmware
            // version are requested again on every 500 ms tick. This continues until a valid info
            // reply fills in the fields, and it also covers replies whose model index is out of
            // range.
            if (this.sensor_status && SerialNumber == "" && SensorModel == "" && connectionType != "Modbus") // GT协议才需要设置
            {
                GetSensorInfo();
                GetSensorSettings();
                GetFirmwareVersion(); //读取传感器固件版本
            }


            // Only changes of state reach MainWindow, so the UI is not touched on every tick. On a
            // change to connected, the identity and settings are requested as well.
            if (last_sensor_status != sensor_status)
            {
                if (sensor_status == true && connectionType != "Modbus")
                {
                    GetSensorInfo();
                    GetSensorSettings();
                    GetFirmwareVersion(); //读取传感器固件版本
                }
                MainWindow.getInstance().UpdateSensorStatus(sensor_status);
                last_sensor_status = sensor_status;
            }

            // When the port name disappears from the system's list, Close stops this timer and
            // closes the port.
            if (!SerialPort.GetPortNames().Contains(sensor_port.PortName))
            {
                Close();
            }
        }
        #endregion

        #region 串口接收数据和校验

        /// <summary>
        /// 传感器数据接收回调函数
        /// 过程：
        /// 1.读取最新的串口数据
        /// 2.校验数据格式是否符合协议格式
        /// 3.校验校验和是否匹配
        /// 4.通过委托刷新文件或图形控件
        /// </summary>
        private void SensorDataReceived_Callback_RS232(object sender, SerialDataReceivedEventArgs e)
        {
            // Close sets is_serial_closing and then spins until is_serial_listening is false.
            // Every exit from this callback must therefore clear the listening flag, as this early
            // return and the finally block do.
            if (is_serial_closing == true)
            {
                is_serial_listening = false;
                return;
            }
            // Marks the callback as active so that Close waits for it before closing the port.
            is_serial_listening = true;

            try
            {
                // Reads whatever has arrived. A frame can be split across callbacks; the wait loop
                // further down reads more bytes into the same buffer when a header's length points
                // past the end.
                int ByteToRead = sensor_port.BytesToRead;
                byte[] rxbuf = new byte[ByteToRead];
                this.sensor_port.Read(rxbuf, 0, ByteToRead);

                // Scans each offset for the 5A 5A header. A match needs a third byte for the
                // length, so offsets within two bytes of the end fail the bounds test and are
                // skipped.
                for (int i = 0; i < rxbuf.Length; i++)
                {
                    //找协议头5A 5A
                    for (int j = 0; j < Sensor.ProtocolHead.Length; j++)
                    {
                        //出界或不等于5A 5A继续向后移动1字节
                        if ((i + 2) > (rxbuf.Length - 1) || (rxbuf[i + j] != Sensor.ProtocolHead[j]))
                        {
                            // break leaves only the header test for this offset, and the outer
                            // loop moves on to the next byte.
                            break;
                        }

                        //等于5A 5A，取出数据长度
                        if (j == 1 && (i + 2) <= (rxbuf.Length - 1))
                        {
                            // The length byte counts the whole frame, header and checksum
                            // included. A frame starting at i therefore ends at i + datalength -
                            // 1.
                            int datalength = rxbuf[i + 2];
                            int remainlength = i + datalength;
                            // 数据包还没收完，继续收数据
                            while (rxbuf.Length < (i + datalength) && !is_serial_closing)
                            {
                                // Keeps reading until the buffer holds at least i + datalength
                                // bytes or Close begins. BytesToRead is polled with no delay
                                // between reads.
                                int currbufflen = rxbuf.Length;
                                int BytesToRead = sensor_port.BytesToRead;
                                byte[] buf = new byte[BytesToRead];
                                this.sensor_port.Read(buf, 0, BytesToRead);
                                rxbuf = rxbuf.Concat(buf).ToArray();

                            }

                            // Byte addition wraps, so the running sum below is the sum of the
                            // frame bytes modulo 256.
                            byte checksum = 0x00; //用于保存校验值
                                                  //获取包数量

                            int cnt = rxbuf[i + 2];
                            // cnt equals datalength. Take returns fewer bytes if the wait loop
                            // stopped early because Close began.
                            byte[] cur_frame = rxbuf.Skip(i)
                                                    .Take(cnt)
                                                    .ToArray();

                            //cur_frame不完整
                            if (cur_frame.Length != 0)
                            {
                                // (byte)'Z' is 0x5A, the same value as the header bytes.
                                if (cur_frame.Last() == (byte)'Z')
                                {
                                    // A checksum of 0x5A would pair with the next frame's header,
                                    // so the frame is cut from the buffer and the scan goes on at
                                    // the byte that now follows it.
                                    List<byte> result = rxbuf.ToList();
                                    result.RemoveRange(i, cnt);
                                    rxbuf = result.ToArray();
                                    i--;
                                }
                                //数据位
                                byte[] buff = cur_frame.Concat(new byte[Math.Max(128 - cnt, 0)]).ToArray();
                                // The zero padding brings the frame up to the 128 bytes of
                                // CommandStruct (2 header bytes, length, command, 123 payload
                                // bytes, checksum). When cnt exceeds 128, no padding is added. The
                                // struct's own checksum field then holds a padding byte, which is
                                // why it is reassigned from buff below.
                                CommandStruct data = (CommandStruct)Utils.BytesToStruct(buff, typeof(CommandStruct));

                                //根据帧格式，帧长度最长为128
                                if (data.framelength != 0 && data.framelength < 128)
                                {
                                    //获取一帧数据中的最后1字节，这是校验值
                                    data.checksum = buff[data.framelength - 1];
                                    //校验值比较，将一帧数据中的前Len - 1字节求和，与校验值对比
                                    for (int index = 0; index < data.framelength - 1; index++)
                                    {
                                        // Example: for the frame 5A 5A 07 05 E8 03 CS, framelength
                                        // is 7, so bytes 0 to 5 are summed. The total 0x1AB wraps
                                        // to 0xAB, and the frame is accepted only if CS is 0xAB.
                                        checksum += buff[index];
                                    }

                                    //如果计算校验和与传感器发过来的相同，则更新值
                                    if (checksum == data.checksum)
                                    {
                                        // Dispatch moves to a pool task so the serial callback can
                                        // keep parsing. data and buff are declared inside the loop
                                        // body, so each task captures its own frame. Frames may
                                        // still be handled out of arrival order.
                                        Task.Factory.StartNew(() =>
                                        {
                                            this.SerialReceiveEvent.OnSerialReceive(data);
                                            // The filter's Id chooses what reaches the log: 0 logs
                                            // every frame, 1 logs only data reports 0x20 and 0x41,
                                            // and anything else logs only non-data frames. A null
                                            // selection also falls into that last branch.
                                            if (MainWindow.getInstance().dataFilterType?.Id == 0)
                                            {
                                                //将完整数据包发送到日志窗口
                                                Utils.LogOnTextBox(
                                                    true,
                                                    buff.Take((int)data.framelength).ToArray(),
                                                    false);
                                            }
                                            else if (MainWindow.getInstance().dataFilterType?.Id == 1) //数据过滤
                                            {
                                                if (data.cmd_type == 0x20 || data.cmd_type == 0x41)
                                                {
                                                    //将完整数据包发送到日志窗口
                                                    Utils.LogOnTextBox(
                                                        true,
                                                        buff.Take((int)data.framelength).ToArray(),
                                                        false);
                                                }
                                            }
                                            else //返回除数据上报之外的所有数据
                                            {
                                                if (data.cmd_type != 0x20 && data.cmd_type != 0x41)
                                                {
                                                    //将完整数据包发送到日志窗口
                                                    Utils.LogOnTextBox(
                                                        true,
                                                        buff.Take((int)data.framelength).ToArray(),
                                                        false);
                                                }
                                            }
                                            //如果接收到的是队首命令的应答，就将该命令从队列删除
                                            if (data.cmd_type != 0x20 && data.cmd_type != 0x41 && send_queue.TryPeek(out CommandEntity head) && head.pack.cmd == data.cmd_type)
                                            {
                                                // A reply is matched to the queued command by
                                                // command byte alone, not by payload. Data reports
                                                // are excluded because the device sends them
                                                // unprompted.
                                                CommandEntity tmp;
                                                send_queue.TryDequeue(out tmp);
                                            }
                                        });

                                    }

                                    // continue ends the header loop, because j is already at its
                                    // last index, so the outer scan resumes one byte further on.
                                    continue;
                                }
                                else
                                {
                                    // A zero or over-long length makes this offset fail, and
                                    // scanning continues at the next byte.
                                    break;
                                }
                            }
                            else
                            {
                                // An empty frame comes from a length byte of zero. The header loop
                                // ends and the outer scan moves on.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared on every exit path, including exceptions swallowed by the catch above,
                // so the wait loop in Close can finish.
                is_serial_listening = false;
            }
        }

        /// <summary>
        /// 传感器数据接收回调函数
        /// 过程：
        /// 1.读取最新的串口数据
        /// 2.校验数据格式是否符合协议格式
        /// 3.校验校验和是否匹配
        /// 4.通过委托刷新文件或图形控件
        /// </summary>
        private void SensorDataReceived_Callback_Modbus(object sender, SerialDataReceivedEventArgs e)
        {
            // The same closing handshake as the GT parser: returning early while Close runs must
            // leave the listening flag cleared.
            if (is_serial_closing == true)
            {
                is_serial_listening = false;
                return;
            }
            // A 1 ms pause lets more of the reply arrive before BytesToRead is sampled, since
            // DataReceived can fire while only part of the reply is in.
            Thread.Sleep(1);

            // After Close the port may already be shut while a DataReceived event is still
            // pending. This check skips reading in that case.
            if (sensor_port.IsOpen)
            {
                is_serial_listening = true;
                try
                {

                    // Only an 11-byte read is parsed. Fewer bytes stay in the driver buffer for a
                    // later event, and more are discarded by the branch below.
                    int ByteToRead = sensor_port.BytesToRead;
                    //使用modbus的时候是，第一个字节误判成为0x5a，所以需要加一个判断
                    if (ByteToRead == 11)
                    {
                        byte[] rxbuf = new byte[ByteToRead];
                        this.sensor_port.Read(rxbuf, 0, ByteToRead);

                        //crc校验
                        int checksum = (rxbuf[rxbuf.Length - 1] << 8) | rxbuf[rxbuf.Length - 2];
                        // The received CRC is taken from the last two bytes, low byte first, and
                        // compared with Utils.modbus_crc16 over the first nine. A mismatch skips
                        // parsing but still reaches the semaphore release below.
                        if (checksum == Utils.modbus_crc16(rxbuf, rxbuf.Length - 2))
                        {

                            // Bytes 3 to 6 hold two 16-bit big-endian words: the first gives the
                            // low half of peak_value and the second the high half. Example: 03 E8
                            // 00 01 gives 1000 + 65536 = 66536.
                            int peak_value = (rxbuf[4] | (rxbuf[3] << 8) | (((rxbuf[6] | (rxbuf[5] << 8)) << 16)));
                            // Bytes 7 and 8 form a big-endian word, so 01 F4 gives 500.
                            int pulse_width = (rxbuf[8] | (rxbuf[7] << 8));
                            // The reading is repackaged as a 10-byte 0x20 frame so the normal-data
                            // decoder can process it. That decoder reads payload bytes 0–2 as
                            // Distance and 3–4 as the signed Velocity. Only the low 24 bits of
                            // peak_value are kept, and pulse_width arrives in the Velocity slot,
                            // negative above 32767.
                            byte[] frame = new byte[]
                            {
                                0x5a,
                                0x5a,
                                0x0a,
                                0x20,
                                (byte)peak_value,
                                (byte)((int)peak_value >> 8),
                                (byte)((int)peak_value >> 16),
                                (byte)pulse_width,
                                (byte)((int)pulse_width >> 8),
                                0x00
                            };
                            // The checksum is computed after the payload has been filled in, over
                            // the first nine bytes.
                            frame[9] = Utils.GetCheckSum(frame, 9);
                            // 118 zero bytes pad the 10-byte frame to the 128 bytes of
                            // CommandStruct.
                            var buff = frame.Concat(new byte[118]).ToArray();

                            CommandStruct data = (CommandStruct)Utils.BytesToStruct(buff, typeof(CommandStruct));
                            //根据帧格式，帧长度最长为128
                            if (data.framelength != 0 && data.framelength < 128)
                            {
                                //获取一帧数据中的最后1字节，这是校验值
                                data.checksum = buff[data.framelength - 1];

                                //如果计算校验和与传感器发过来的相同，则更新值
                                if (Utils.GetCheckSum(frame, 9) == data.checksum)
                                {
                                    // Handled on a pool thread like the GT path. The Modbus
                                    // transmit loop never reads send_queue, so there is no
                                    // acknowledgement step here.
                                    Task.Factory.StartNew(() =>
                                    {

                                        this.SerialReceiveEvent.OnSerialReceive(data);
                                        if (MainWindow.getInstance().dataFilterType?.Id == 0)
                                        {
                                            //将完整数据包发送到日志窗口
                                            Utils.LogOnTextBox(
                                                true,
                                                buff.Take((int)data.framelength).ToArray(),
                                                false);
                                        }
                                        else if (MainWindow.getInstance().dataFilterType?.Id == 1) //数据过滤
                                        {
                                            if (data.cmd_type == 0x20 || data.cmd_type == 0x41)
                                            {
                                                //将完整数据包发送到日志窗口
                                                Utils.LogOnTextBox(
                                                    true,
                                                    buff.Take((int)data.framelength).ToArray(),
                                                    false);
                                            }
                                        }
                                        else //返回除数据上报之外的所有数据
                                        {
                                            if (data.cmd_type != 0x20 && data.cmd_type != 0x41)
                                            {
                                                //将完整数据包发送到日志窗口
                                                Utils.LogOnTextBox(
                                                    true,
                                                    buff.Take((int)data.framelength).ToArray(),
                                                    false);
                                            }
                                        }
                                    });
                                }
                            }
                        }
                        // Releasing here lets the transmit loop send the next query without
                        // waiting for its 200 ms timeout. It comes after the parse, because a
                        // release when the count is already full throws.
                        sem.Release();
                    }
                    else if (ByteToRead > 11)
                    {
                        // A partial reply stays in the buffer until the rest arrives. Oversized
                        // input is dropped so the next 11-byte reply starts at a clean buffer.
                        sensor_port.DiscardInBuffer();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cleared on every path, so Close can stop waiting even after an exception.
                    is_serial_listening = false;
                }
            }
        }

        /// <summary>
        /// 传感器数据接收回调函数
        /// 过程：
        /// 1.读取最新的串口数据
        /// 2.校验数据格式是否符合协议格式
        /// 3.校验校验和是否匹配
        /// 4.通过委托刷新文件或图形控件
        /// </summary>
        private void SensorDataReceived_Callback_SSI(object sender, SerialDataReceivedEventArgs e)
        {
            // The same closing handshake as the other parsers.
            if (is_serial_closing == true)
            {
                is_serial_listening = false;
                return;
            }
            // A 2 ms pause lets the rest of a 4-byte word arrive before the count is checked.
            Thread.Sleep(2);
            if (sensor_port.IsOpen)
            {
                is_serial_listening = true;
                try
                {
                    // A word only partly received stays in the buffer until the rest arrives.
                    if (sensor_port.BytesToRead < 4)
                    {
                        // This return still passes through the finally block below, which clears
                        // is_serial_listening.
                        return;
                    }
                    byte[] rxbuf = new byte[sensor_port.BytesToRead];

                    this.sensor_port.Read(rxbuf, 0, rxbuf.Length);

                    // Only a read of exactly 4 bytes is used. A larger amount is read and
                    // dropped.
                    if (rxbuf.Length == 4)
                    {
                        // SSI应答为4字节大端数据
                        int value = (rxbuf[3] | (rxbuf[2] << 8) | (rxbuf[1] << 16) | (rxbuf[0] << 24));
                        // The lowest bit of the word is discarded. Example: 00 00 27 10 is 10000,
                        // which becomes 5000 after the shift. The normal-data handler then divides
                        // it by ssi_resolution, giving 5.0 at the default of 1000.
                        int distance = value >> 1;
                        // Only three distance bytes go into the frame, so bits above 23 are
                        // dropped, and the velocity bytes are zero.
                        byte[] frame = new byte[] {
                            0x5a,
                            0x5a,
                            0x0a,
                            0x20,
                            (byte)distance,
                            (byte)(distance >> 8),
                            (byte)(distance >> 16),
                            (byte)(0x00),
                            (byte)(0x00),
                            (byte)(0x00) };
                        // The checksum covers the first nine bytes, as in the Modbus repackaging.
                        frame[9] = Utils.GetCheckSum(frame, 9);
                        // 128 - 10 = 118 zero bytes make up the size of CommandStruct.
                        var buff = frame.Concat(new byte[128 - 10]).ToArray();
                        CommandStruct data = (CommandStruct)Utils.BytesToStruct(buff, typeof(CommandStruct));

                        if (data.framelength != 0 && data.framelength < 128)
                        {
                            //获取一帧数据中的最后1字节，这是校验值
                            data.checksum = buff[data.framelength - 1];

                            //如果计算校验和与传感器发过来的相同，则更新值
                            if (Utils.GetCheckSum(frame, 9) == data.checksum)
                            {
                                // No send queue is involved, because SSI mode starts no transmit
                                // task.
                                Task.Factory.StartNew(() =>
                                {
                                    this.SerialReceiveEvent.OnSerialReceive(data);
                                    if (MainWindow.getInstance().dataFilterType?.Id == 0)
                                    {
                                        //将完整数据包发送到日志窗口
                                        Utils.LogOnTextBox(
                                            true,
                                            buff.Take((int)data.framelength).ToArray(),
                                            false);
                                    }
                                    else if (MainWindow.getInstance().dataFilterType?.Id == 1) //数据过滤
                                    {
                                        if (data.cmd_type == 0x20 || data.cmd_type == 0x41)
                                        {
                                            //将完整数据包发送到日志窗口
                                            Utils.LogOnTextBox(
                                                true,
                                                buff.Take((int)data.framelength).ToArray(),
                                                false);
                                        }
                                    }
                                    else //返回除数据上报之外的所有数据
                                    {
                                        if (data.cmd_type != 0x20 && data.cmd_type != 0x41)
                                        {
                                            //将完整数据包发送到日志窗口
                                            Utils.LogOnTextBox(
                                                true,
                                                buff.Take((int)data.framelength).ToArray(),
                                                false);
                                        }
                                    }
                                });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cleared on every path, including the early return for a short read.
                    is_serial_listening = false;
                }
            }
        }
        #endregion

        #region 串口发送数据和校验

        /// <summary>
        /// 数据发送任务
        /// </summary>
        public void SensorDataTransmit()
        {
            // For non-Modbus connections this loop runs until close is set. Commands go out one at
            // a time: the head stays in the queue until a reply removes it in the RS232 parser or
            // it has been written three times. While the queue is empty, the loop iterates without
            // sleeping.
            while (true)
            {
                // connectionType is read on each pass. Modbus polling never reads send_queue, so
                // command methods called in that mode only add entries to the queue.
                if (connectionType != "Modbus")
                {
                    if (close)
                    {
                        break;
                    }
                    //发送队列不为0，且串口为打开状态
                    if (send_queue.Count > 0)
                    {
                        if (sensor_port.IsOpen)
                        {
                            CommandEntity cmd = null;
                            // TryPeek leaves the entry in place. A reply handled on a pool thread
                            // can dequeue it at any moment, in which case a later pass sees the
                            // next command.
                            send_queue.TryPeek(out cmd);
                            if (cmd != null)
                            {
                                //超时重发
                                if (cmd.SendCnt < 3)
                                {
                                    // Each write counts toward the limit of three. With the 50 ms
                                    // sleep after each write, an unanswered command is written
                                    // three times at least 50 ms apart and dropped on the fourth
                                    // pass.
                                    cmd.SendCnt++;
                                    cmd.timestamp = Utils.getTimeStamp();


                                    // The checksum is recomputed before every write, from the
                                    // first getLengthWithoutChecksum bytes of the serialized
                                    // frame. The checksum byte itself is excluded, so its stale
                                    // value has no effect.
                                    cmd.pack.checksum = Utils.GetCheckSum(cmd.pack.toBytes(), cmd.pack.getLengthWithoutChecksum());
                                    byte[] buf = cmd.pack.toBytes();
                                    // Sent bytes are logged before the write. The first argument
                                    // is false here and true in the receive callbacks.
                                    Utils.LogOnTextBox(false, buf.Take(buf.Length).ToArray(), true);
                                    last_send_tick = Utils.getTimeStamp();
                                    sensor_port.Write(buf, 0, buf.Length);
                                    sensor_port.BaseStream.Flush();
                                    // The 50 ms pause gives the device time to answer before the
                                    // head entry is looked at again.
                                    Thread.Sleep(50);
                                }
                                else //重发超过3次，删除重发队列
                                {
                                    CommandEntity tmp;
                                    // After three writes the entry is discarded without notice,
                                    // and no reply event fires for it.
                                    send_queue.TryDequeue(out tmp);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The query is refreshed on every pass. Byte 0 takes the current SlaverNumber,
                    // which a settings reply can change, and the CRC over the first six bytes is
                    // stored low byte first in the last two.
                    modbus_query[0] = (byte)SlaverNumber;
                    var checksum = Utils.modbus_crc16(modbus_query, modbus_query.Length - 2);
                    modbus_query[modbus_query.Length - 2] = (byte)(checksum);
                    modbus_query[modbus_query.Length - 1] = (byte)(checksum >> 8);

                    sensor_port.Write(modbus_query, 0, modbus_query.Length);
                    // Flush pushes the query out before the sleep that follows, so the reply
                    // interval starts from the write.
                    sensor_port.BaseStream.Flush();


                    // When replies arrive within FrameInterval, the wait below returns at once.
                    // Example: a FrameInterval of 50 then gives roughly 20 queries per second.
                    Thread.Sleep(FrameInterval);

                    // Waits up to 200 ms for the Modbus callback to release the semaphore. A reply
                    // ends the wait early, and without one the next query goes out after the
                    // timeout. The result is not checked.
                    sem.WaitOne(200);
                }
            }
        }

        /// <summary>
        /// 保持存活
        /// </summary>
        public void SensorKeepAlive()
        {
            // Every second, while the port is open and no firmware upgrade is running, a
            // device-info request is queued. Its reply refreshes sensor_last_upload_tick, which
            // keeps the guard timer from declaring the sensor lost when no data frames arrive.
            while (true)
            {
                if (connectionType != "Modbus")
                {
                    if (close)
                    {
                        break;
                    }
                    if (sensor_port.IsOpen)
                    {
                        // While firmware_upgrade_exec is true, no info requests are queued, so the
                        // send queue holds only firmware commands. The 0x72 verify handler sets it
                        // back to false.
                        if (!firmware_upgrade_exec)
                        {
                            Thread.Sleep(1000); // 定时查询:1秒
                            //使用命令读取传感器信息，以检查是否已连接
                            GetSensorInfo();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 发送获取固件版本命令
        /// </summary>
        public void GetFirmwareVersion()
        {
            // Command methods only queue packets. SensorDataTransmit fills in the checksum, and
            // the reply comes back through the matching decoder. An empty payload gives the 5-byte
            // frame 5A 5A 05 01 followed by the checksum.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetFirmwareVersion,//0x01
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            // Queue order is send order, because the transmit loop only ever writes the head
            // entry.
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 软件重启传感器
        /// </summary>
        public void SoftReset()
        {
            // SerialReceiveEvent_handler has no case for 0x02, so a reply raises no event, though
            // it still removes this entry from the queue.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.SoftReset, // 0x02
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 串口上报参数 : BaudRate（需要重启自动生效），Frequency，State
        /// </summary>
        public void SerialUploadParameter(int BaudRate, int Frequency, int SlaveNumber, int ProtocolType, bool State)
        {
            // The payload is 9 bytes: baud rate little-endian in 0–3, enable flag in 4, frequency
            // in 5–6, then the Modbus slave number and the protocol type. Example: 115200 is sent
            // as 00 C2 01 00. The 0x03 reply decoder reads only the first seven bytes.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.SerialUploadParameter, // 0x03
                data = {
                    (byte)BaudRate,
                    (byte)(BaudRate >> 8),
                    (byte)(BaudRate >> 16),
                    (byte)(BaudRate >> 24),
                    (byte)(State == true? 0x01:0x00),
                    (byte)(Frequency),
                    (byte)(Frequency >> 8),
                    (byte)(SlaveNumber),
                    (byte)(ProtocolType),

                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);

            // sensor_upload changes locally before the device answers. While it is false, the
            // guard timer no longer times the sensor out.
            this.sensor_upload = State;
        }

        /// <summary>
        /// CAN上报参数 : BaudRate（需要重启自动生效），ID（需要重启自动生效），State，Frequency，Resolution
        /// </summary>
        public void CANUploadParameter(int BaudRate, int Frequency, int Id, int Resolution, bool State)
        {
            // 10 bytes: baud rate in 0–3, id in 4–5, flag in 6, frequency in 7–8 and the
            // resolution byte in 9. This is the layout CANUploadParameterEvent decodes.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.CANUploadParameter, // 0x04
                data = {
                    (byte)BaudRate,
                    (byte)(BaudRate>>8),
                    (byte)(BaudRate>>16),
                    (byte)(BaudRate>>24),
                    (byte)Id,
                    (byte)(Id>>8),
                    (byte)(State == true? 0x01:0x00),
                    (byte)(Frequency),
                    (byte)(Frequency>>8),
                    (byte)Resolution,
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 测量参数配置 : Period
        /// </summary>
        public void MeasureParameter(int Period)
        {
            // Period goes out as two bytes little-endian, so values above 65535 lose their upper
            // bits.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.MeasureParameter, // 0x05
                data = {
                    (byte)Period,
                    (byte)(Period>>8)
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 高压补偿配置 : BaseVol（最小值5v,除以100之后展示），StepVol（最小值10mv,除以100之后展示）
        /// </summary>
        public void HvTemperatureCalibraion(int BaseVol, int StepVol)
        {
            // Following the summary, these are hundredths: 500 means 5.00 and is sent as F4 01.
            // Each value keeps only its low 16 bits.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.HvTemperatureCalibraion, // 0x06
                data = {
                    (byte)BaseVol,
                    (byte)(BaseVol>>8),
                    (byte)StepVol,
                    (byte)(StepVol>>8)
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 设置测量参照方向 : Direction（0,1）,BasePosition（BasePosition = BasePositionInt/10000.0）  
        /// </summary>
        public void MeasureDirection(int Direction, int BasePosition)
        {
            //  BasePositionInt = BasePosition*10000
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.MeasureDirection, //  0x07
                data = {
                    (byte)Direction,
                    (byte)(BasePosition),
                    (byte)(BasePosition>>8),
                    (byte)(BasePosition>>16),
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            // BasePosition is sent as three bytes little-endian, so after the 10000 scaling it
            // must fit 0 to 16777215, that is, up to 1677.7215. Example: 1.5 becomes 15000 and is
            // sent as 98 3A 00.
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 设置红色指示灯 : State = 0 ， State = 1  
        /// </summary>
        public void RedLaser(bool State)
        {
            // One byte, 0x01 for on and 0x00 for off, as RedLaserEvent decodes it.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.RedLaser, // 0x08
                data = {
                    (byte)(State == true? 0x01:0x00),
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 保存设备配置
        /// </summary>
        public void SensoParameterSave()
        {
            // The 0x0E reply raises SensorParameterSaveEvent, whose handler shows a completion
            // dialog.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.SensorParameterSave, // 0x0E
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 恢复出厂设置
        /// </summary>
        public void SensoRestoreSettings()
        {
            // SerialReceiveEvent_handler has no case for 0x0F, so completion shows only as this
            // entry leaving the queue.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.SensoRestoreSettings, // 0x0F
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取传感器配置
        /// </summary>
        public void GetSensorSettings()
        {
            // The reply feeds UpdateSettingSlot in MainWindow and sets SlaverNumber.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetSensorSettings, // 0x10
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取设备信息
        /// </summary>
        public void GetSensorInfo()
        {
            // Queued every second by SensorKeepAlive and by the guard timer. Its reply marks the
            // sensor alive, whether or not the model is valid.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetSensorInfo, // 0x11
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }


        /// <summary>
        /// 设置设备信息
        /// </summary>
        public void WriteSensorInfo(int Model,byte[] SerialNumber)
        {
            // The frame carries two model bytes and the whole SerialNumber array. The info
            // decoders read six serial bytes, so a 6-byte array matches their layout.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WriteSensorInfo, // 0x12
                data = {
                    (byte)Model,
                    (byte)(Model >> 8),
                },
            };

            pack.data.AddRange(SerialNumber.ToList());

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 设置工作模式
        /// DebugMode_State
        /// PWC_State
        /// TC_State
        /// DC_State
        /// HvControlMode
        /// HvFixVol
        /// </summary>
        public void DebugModeParameter(bool State, bool PWC_State, bool TC_State, bool DC_State, int HvMode, int HvFixedVol)
        {

            // Seven bytes: four flags as 0x01 or 0x00, then the mode byte, then the fixed voltage
            // little-endian.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.DebugModeParameter,//  0x40
                data = {
                    (byte)(State == true? 0x01:0x00),
                    (byte)(PWC_State == true? 0x01:0x00),
                    (byte)(TC_State == true? 0x01:0x00),
                    (byte)(DC_State == true? 0x01:0x00),
                    (byte)HvMode,
                    (byte)(HvFixedVol),
                    (byte)(HvFixedVol>>8)
                },
            };

            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 写入传感器脉宽校准数据
        /// </summary>
        /// <param name="Offset">偏移，一次只能上传MTU大小</param>
        /// <param name="Len">数据长度</param>
        /// <param name="data">数据内容</param>
        public void WritePulseCalibrationData(int Offset, int Len, byte[] data)
        {
            // The prefix is the offset in four bytes and Len in one, followed by the data bytes.
            // Len is written as given, separately from data. Example: offset 256 and 64 bytes give
            // 00 01 00 00 40 and then the data, a 74-byte frame.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WritePulseCalibrationData, //0x50
                data = {
                    (byte)Offset,
                    (byte)(Offset>>8),
                    (byte)(Offset>>16),
                    (byte)(Offset>>24),
                    (byte)Len
                },
            };
            pack.data.AddRange(data.ToList());
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 写入传感器脉宽校准数据验证
        /// </summary>
        /// <param name="Len">数据长度</param>
        /// <param name="CRC">CRC校验码</param>
        public void WritePulseCalibrationDataVerify(int Len, int CRC)
        {
            // Len is the total byte count in four bytes. Only the low byte of CRC is sent,
            // matching the one-byte CRC in the 0x51 reply.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WritePulseCalibrationDataVerify, //0x51
                data = {
                    (byte)Len,
                    (byte)(Len>>8),
                    (byte)(Len>>16),
                    (byte)(Len>>24),
                    (byte)(CRC)
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取传感器脉宽校准数据
        /// </summary>
        /// <param name="Offset">偏移，一次只能读取MTU大小</param>
        /// <param name="Len">数据长度</param>
        public void GetPulseCalibrationData(int Offset, int Len)
        {
            // Each reply carries at most 118 data bytes, the most GetPulseCalibrationDataEvent can
            // copy out of the 123-byte payload.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetPulseCalibrationData, // 0x52
                data = {
                    (byte)Offset,
                    (byte)(Offset>>8),
                    (byte)(Offset>>16),
                    (byte)(Offset>>24),
                    (byte)Len
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取传感器脉宽校准数据验证
        /// </summary>
        /// <param name="Len">数据长度</param>
        public void GetPulseCalibrationDataVerify(int Len)
        {
            // A four-byte length with no CRC. The device's reply returns the length and a one-byte
            // CRC.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetPulseCalibrationDataVerify, // 0x53
                data = {
                    (byte)Len,
                    (byte)(Len>>8),
                    (byte)(Len>>16),
                    (byte)(Len>>24),
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 写入传感器距离校准数据
        /// </summary>
        /// <param name="Offset">偏移，一次只能上传MTU大小</param>
        /// <param name="Len">数据长度</param>
        /// <param name="data">数据内容</param>
        public void WriteDistanceCalibrationData(int Offset, int Len, byte[] data)
        {
            // Uses the same offset, length and data layout as the pulse-calibration write.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WriteDistanceCalibrationData, // 0x58
                data = {
                    (byte)Offset,
                    (byte)(Offset>>8),
                    (byte)(Offset>>16),
                    (byte)(Offset>>24),
                    (byte)(Len)
                },
            };
            pack.data.AddRange(data.ToList());
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 写入传感器距离校准数据验证
        /// </summary>
        /// <param name="Len">数据长度</param>
        /// <param name="CRC">CRC校验码</param>
        public void WriteDistanceCalibrationDataVerify(int Len, int CRC)
        {
            // Only the low byte of CRC is sent.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WriteDistanceCalibrationDataVerify, // 0x59
                data = {
                    (byte)Len,
                    (byte)(Len>>8),
                    (byte)(Len>>16),
                    (byte)(Len>>24),
                    (byte)(CRC)
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取传感器距离校准数据
        /// </summary>
        /// <param name="Offset">偏移，一次只能读取MTU大小</param>
        /// <param name="Len">数据长度</param>
        public void GetDistanceCalibrationData(int Offset, int Len)
        {
            // SerialReceiveEvent_handler has no case for 0x5A, so the data in its reply raises no
            // event.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetDistanceCalibrationData, // 0x5A
                data = {
                    (byte)Offset,
                    (byte)(Offset>>8),
                    (byte)(Offset>>16),
                    (byte)(Offset>>24),
                    (byte)Len
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取传感器距离校准数据验证
        /// </summary>
        /// <param name="Len">数据长度</param>
        public void VerifyDistanceCalibrationData(int Len)
        {
            // 0x5B likewise has no dispatch case, so its reply is logged and clears the queue head
            // but is not decoded.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.VerifyDistanceCalibrationData, // 0x5B
                data = {
                    (byte)Len,
                    (byte)(Len>>8),
                    (byte)(Len>>16),
                    (byte)(Len>>24),
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 写入温度校正数据
        /// </summary>
        /// <param name="Len">数据长度</param>
        /// <param name="data">温度校准参数数据</param>
        public void SetTemperatureCalibrationData(int Len, byte[] data)
        {
            // The payload is Len followed by the data. For the linear temperature table that is 22
            // bytes, the Pack = 1 size of TemperatureLinearCalibrationParaStruct (4 + 4 + 8 + 2 +
            // 4).
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.WriteTemperatureCalibrationData, // 0x5C
                data = {
                    (byte)Len
                },
            };
            
            pack.data.AddRange(data.ToList());
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 读取温度校正数据
        /// </summary>
        /// <param name="Len">数据长度</param>
        public void GetTemperatureCalibrationData(int Len)
        {
            // The reply handler accepts only a length of 22, so any other request length gets no
            // dialog.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.GetTemperatureCalibrationData, // 0x5D
                data = {
                    (byte)Len
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 开始启动固件升级
        /// </summary>
        /// <param name="Version">固件版本</param>
        /// <param name="Size">固件大小</param>
        public void StartTransmitFirmwareData(int Version, int Size)
        {
            // Version and Size each go out as four bytes little-endian.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.StartTransmitFirmwareData, //  0x70
                data = {
                    (byte)Version,
                    (byte)(Version >> 8),
                    (byte)(Version >> 16),
                    (byte)(Version >> 24),
                    (byte)Size,
                    (byte)(Size >> 8),
                    (byte)(Size >> 16),
                    (byte)(Size >> 24),
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 固件数据包传输
        /// </summary>
        /// <param name="Offset">数据偏移</param>
        /// <param name="Len">数据长度</param>
        /// <param name="data">数据内容</param>
        public void TransmitFirmwareData(int Offset, int Len, byte[] data)
        {
            // The 0x71 acknowledgement advances MainWindow's Firmware_Donwload_Offset only when
            // its offset matches, and then releases Firmware_Donwload_Semaphore.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.TransmitFirmwareData, //  0x71
                data = {
                    (byte)Offset,
                    (byte)(Offset >> 8),
                    (byte)(Offset >> 16),
                    (byte)(Offset >> 24),
                    (byte)Len
                },
            };

            pack.data.AddRange(data.ToList());
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }

        /// <summary>
        /// 固件数据传输校验
        /// </summary>
        /// <param name="Len">数据长度</param>
        /// <param name="CRC">CRC校验码</param>
        public void VerifyFirmwareData(int Len, int CRC)
        {
            // Only the low byte of CRC is sent. The reply's CRC byte is then compared with
            // Firmware_Download_CRC.
            Packet pack = new Packet()
            {
                cmd = (byte)CommandCode.VerifyFirmwareData, //  0x72
                data = {
                    (byte)Len,
                    (byte)(Len >> 8),
                    (byte)(Len >> 16),
                    (byte)(Len >> 24),
                    (byte)CRC
                },
            };
            //最新的数据包加入发送队列
            CommandEntity cmd = new CommandEntity(pack, Utils.getTimeStamp());
            send_queue.Enqueue(cmd);
        }
        #endregion

        #region 事件处理

        /// <summary>
        /// 初始化事件处理函数
        /// 处理流程：
        /// 1.获取Message的命令ID
        /// 2.通过命令ID判断是执行逻辑
        /// </summary>
        public void initialize_sensor_event_handlers()
        {
            //接收串口数据处理事件
            this.SerialReceiveEvent = new DeviceSerialReceiveEvent();
            // SerialReceiveEvent must exist before any frame is dispatched. The receive callbacks
            // call it from pool threads, so every handler below runs on such a thread, and some
            // reach the UI through MainWindow's Dispatcher.
            this.SerialReceiveEvent.handler += new DeviceSerialReceiveEvent.SerialDataHandler(this.SerialReceiveEvent_handler);

            //接收串口数据处理事件
            this.ReceivedFirmwareVersionEvent.handler += new GetFirmwareVersionEvent.GetFirmwareVersionHandler((Major, Minor, Revision) =>
            {
                // Major 1, minor 2 and revision 3 render as V1.2.3.
                string version = $"V{Major}.{Minor}.{Revision}";
                MainWindow.getInstance().UpdateFirmwareInfo(version);
            });
            this.ReceivedSerialUploadParameterEvent.handler += new SerialUploadParameterEvent.SerialUploadParameterHandler((State, BaudRate, Frequency) =>
            {
                // Copies the device's enable flag into sensor_upload, which decides whether the
                // guard timer can time the sensor out.
                this.sensor_upload = State;

                MainWindow.getInstance().Dispatcher.BeginInvoke(
                       new Action(() =>
                       {
                           // The dialog appears only while the settings tab is selected, detected
                           // by comparing the selected item's ToString text. A different header
                           // text no longer matches.
                           if (MainWindow.getInstance().SensorTabControl.SelectedItem?.ToString() == "System.Windows.Controls.TabItem 标头:传感器设置 内容:")
                           {
                               Utils.Dialog("设置串口参数完成", Utils.InfoType.INFO);
                           }
                       })
                       );
            });

            this.ReceivedCANUploadParameterEvent.handler += new CANUploadParameterEvent.CANUploadParameterRecvHandler((State, BaudRate, Frequency, Resolution, Id) =>
            {
                // Shown on every 0x04 reply, whatever the reported values.
                Utils.Dialog("设置CAN参数完成", Utils.InfoType.INFO);
            });

            // The period reply is accepted without any UI feedback.
            this.ReceivedMeasureParameterEvent.handler += new MeasureParameterEvent.SetMeasureRecvHandler((Period) =>
            {
            });

            this.ReceivedHvTemperatureCalibraionEvent.handler += new HvTemperatureCalibraionEvent.HvTemperatureCalibraionHandler((BaseVol, StepVol) =>
            {
                Utils.Dialog("设置高压步进值完成", Utils.InfoType.INFO);
            });

            this.ReceivedMeasureDirectionEvent.handler += new MeasureDirectionEvent.MeasureDirectionHandler((Direction, BasePosition) =>
            {
                Utils.Dialog("测量参考位置与方向配置完成", Utils.InfoType.INFO);
            });

            this.ReceivedRedLaserEvent.handler += new RedLaserEvent.RedLaserHandler((State) =>
            {
                Utils.Dialog("红点指示激光器配置完成", Utils.InfoType.INFO);
            });

            this.ReceivedSensorParameterSave.handler += new SensorParameterSaveEvent.SaveConfigRecvHandler(() =>
            {
                Utils.Dialog("保存设备配置完成", Utils.InfoType.INFO);
            });

            this.ReceivedGetSensorSettings.handler += new GetSensorSettingsEvent.ReadConfigRecvHandler(
                (
                    SerialBaudRate,
                    SerialState,
                    SerialUploadFrequency,
                    ModbusId,
                    ProtocolType,
                    CANBaudRate,
                    CANId,
                    CANState,
                    CANFrequency,
                    CANResolution,
                    MeasurePeriod,
                    BaseVol,
                    StepVol,
                    MeasureDirection,
                    BasePosition,
                    RedLaserState,
                    DebugModeState,
                    PWC_State,
                    TC_State,
                    DC_State,
                    HvControlMode,
                    HvFixVol
                    ) =>
            {
                // A direction byte of 1 maps to true, and any other value, including 0, maps to
                // false.
                bool Direction = (MeasureDirection == 1 ? true : false);
                // Example: a raw 15000 becomes 1.5.
                double position = BasePosition / 10000.0;
                // The device's Modbus id replaces SlaverNumber, which the Modbus poll writes into
                // each query.
                SlaverNumber = ModbusId;
                // The CAN baud rate is shown in thousands (500000 becomes 500.0) and the two
                // voltages in hundredths (500 becomes 5.00).
                MainWindow.getInstance().UpdateSettingSlot(
                    Direction,
                    position,
                    SerialState,
                    SerialBaudRate,
                    SerialUploadFrequency,
                    ModbusId,
                    ProtocolType,
                    CANState,
                    CANBaudRate / 1000.0f,
                    CANId,
                    CANResolution,
                    BaseVol / 100.0,
                    StepVol / 100.0,
                    RedLaserState,
                    DebugModeState,
                    PWC_State,
                    TC_State,
                    DC_State,
                    HvControlMode,
                    HvFixVol
                    );

                // Dispatcher.Invoke blocks this pool thread until the UI thread has run the check.
                // The dialog shows only when tab index 1 is selected.
                MainWindow.getInstance().Dispatcher.Invoke(new Action(() =>
                {
                    if (MainWindow.getInstance().SensorTabControl.SelectedIndex == 1)
                    {
                        Utils.Dialog("设置读取成功！", Utils.InfoType.INFO);
                    }
                }));
            });

            this.ReceivedGetSensorInfoEvent.handler += new GetSensorInfoEvent.GetSensorInfoHandler((Model, SerialNumber) =>
            {
                // Refreshed before the model check, so any 0x11 reply, even one with an unknown
                // model, keeps the sensor alive for the guard timer.
                this.sensor_last_upload_tick = Utils.getTimeStamp();
                // SensorModelTable has two entries, so only model 0 or 1 updates the identity.
                // Other values leave the stored identity as it was.
                if (Model >= 0 && Model < Sensor.SensorModelTable.Length)
                {
                    string str_Model = Sensor.SensorModelTable[Model];
                    string str_SerialNumber = Utils.Bytes2HexNoSpace(SerialNumber);
                    this.SerialNumber = str_SerialNumber;
                    this.SensorModel = str_Model;
                    MainWindow.getInstance().UpdateSensorInfo(str_Model, str_SerialNumber);
                }
            });

            this.ReceivedWriteSensorInfoEvent.handler += new WriteSensorInfoEvent.WriteSensorInfoHandler((Model, SerialNumber) =>
            {
                // Same model check as the info reply, but this reply does not refresh
                // sensor_last_upload_tick.
                if (Model >= 0 && Model < Sensor.SensorModelTable.Length)
                {
                    string str_Model = Sensor.SensorModelTable[Model];
                    string str_SerialNumber = Utils.Bytes2HexNoSpace(SerialNumber);
                    this.SerialNumber = str_SerialNumber;
                    this.SensorModel = str_Model;
                    MainWindow.getInstance().UpdateSensorInfo(str_Model, str_SerialNumber);
                    Utils.Dialog("传感器信息设置完成", Utils.InfoType.INFO);
                }
            });

            this.ReceivedNormalDataUploadEvent.handler += new NormalDataUploadEvent.NormalDataUploadHandler((Distance, Velocity) =>
            {
                // Data frames count as signs of life for the guard timer.
                sensor_last_upload_tick = Utils.getTimeStamp();
                // An unrecognised connection type leaves the distance at 0.
                float fDistance = 0.0f;
                if (connectionType == "GT协议")
                {
                    // GT frames carry 1/10000 units, so 123456 shows as 12.3456.
                    fDistance = Distance / 10000.0f;
                }
                if (connectionType == "SSI Converter")
                {
                    // Example: 5000 with the default ssi_resolution of 1000 shows as 5.0.
                    fDistance = (float)(Distance / ssi_resolution);
                }

                if (connectionType == "Modbus")
                {
                    // Modbus readings are divided by 1000, so a peak_value of 66536 shows as
                    // 66.536.
                    fDistance = (float)(Distance / 1000.0f);
                }

                // Velocity is in thousandths in every mode: -1000 shows as -1.0. SSI frames always
                // carry 0.
                float fVelocity = Velocity / 1000.0f;

                // Normal frames have no pulse width, temperature or voltage, so zeros fill those
                // plot and display slots.
                MainWindow.getInstance().UpdateSensorDataPlot(fDistance, 0.0f, fVelocity, 0.0f, 0.0f);
                MainWindow.getInstance().UpdateSensorData(fDistance, fVelocity, 0.0, 0.0, 0.0);

                // 各上报帧在各自的线程池任务中处理，缓存的增删与计数须加锁
                lock (cache)
                {
                    // Both data handlers increment UploadDataCount under this lock, giving each
                    // cached sample its own increasing index.
                    cache.Add(
                          new UploadData(
                          this.UploadDataCount++,
                          fDistance,
                          fVelocity,
                          0.0f,
                          0.0f,
                          0.0f
                          )
                        );

                    //如果内存中的数据超过 100MB，那么就删除前 1MB
                    if (cache.Count * Marshal.SizeOf(typeof(UploadData)) >= this.maxCacheSize)
                    {
                        // Example: if Marshal.SizeOf reports 24 bytes, the 104857600-byte limit is
                        // reached at 4369067 entries, and each trim removes the 43690 oldest
                        // entries from the front.
                        int count = (int)(1048576 / Marshal.SizeOf(typeof(UploadData)));
                        cache.RemoveRange(0, (int)count);
                    }
                }
            });

            this.ReceivedDebugModeParameterEvent.handler += new DebugModeParameterEvent.DebugModeParameterHandler((DebugMode_State, PWC_State, TC_State, DC_State, HvControlMode, HvFixVol) =>
            {
                // Shown on every 0x40 reply, whatever the reported values.
                Utils.Dialog("模式设置完成", Utils.InfoType.INFO);
            });

            this.ReceivedDebugDataUploadEvent.e += new DebugDataUploadEvent.DebugDataUploadRecvHandler((Distance, PulseWidth, Velocity, APD_Temperature, HvVoltage, TDC_Temperature, TDC_Calibration) =>
            {
                // Debug frames also count as signs of life for the guard timer.
                sensor_last_upload_tick = Utils.getTimeStamp();

                // Debug distance uses 1/1000000 units, finer than the 1/10000 of GT normal frames:
                // 1500000 shows as 1.5.
                float fDistance = Distance / 1000000.0f;
                float fPulseWidth = PulseWidth / 1000.0f;
                float fVelocity = Velocity / 1000.0f;
                // APD temperature and high voltage are in hundredths, so 2100 shows as 21.00.
                // TDC_Temperature and TDC_Calibration are decoded but not used here.
                float fAPD_Temperature = APD_Temperature / 100.0f;
                float fHvVoltage = HvVoltage / 100.0f;

                // These five fields are what GetSensorData returns.
                this.distance = fDistance;
                this.velocity = fVelocity;
                this.pulsewidth = fPulseWidth;
                this.hv = fHvVoltage;
                this.temperature = fAPD_Temperature;


                // The argument order differs between the two calls: the plot takes the voltage
                // last, while the display takes the temperature last.
                MainWindow.getInstance().UpdateSensorDataPlot(fDistance, fPulseWidth, fVelocity, fAPD_Temperature, fHvVoltage);
                MainWindow.getInstance().UpdateSensorData(fDistance, fVelocity, fPulseWidth, fHvVoltage, fAPD_Temperature);

                lock (cache)
                {
                    // Cached in the order count, distance, velocity, pulse width, temperature,
                    // voltage.
                    cache.Add(
                          new UploadData(
                          this.UploadDataCount++,
                          fDistance,
                          fVelocity,
                          fPulseWidth,
                          fAPD_Temperature,
                          fHvVoltage
                          )
                        );

                    //如果内存中的数据超过 100MB，那么就删除前 1MB
                    if (cache.Count * Marshal.SizeOf(typeof(UploadData)) >= this.maxCacheSize)
                    {
                        int count = (int)(1048576 / Marshal.SizeOf(typeof(UploadData)));
                        cache.RemoveRange(0, (int)count);
                    }
                }
            });

            // The pulse-calibration acknowledgements and the start-of-firmware reply are decoded,
            // but their handlers here are empty.
            this.ReceivedWritePulseCalibrationDataEvent.handler += new WritePulseCalibrationDataEvent.WritePulseCalibrationDataHandler((Offset, Len) =>
            {
            });

            this.ReceivedWritePulseCalibrationDataVerifyEvent.handler += new WritePulseCalibrationDataVerifyEvent.WritePulseCalibrationDataVerifyHandler((Len, CRC) =>
            {
            });

            this.ReceivedGetPulseCalibrationDataEvent.handler += new GetPulseCalibrationDataEvent.GetPulseCalibrationDataHandler((Offset, Len, Data) =>
            {
            });

            this.ReceivedGetPulseCalibrationDataVerifyEvent.handler += new GetPulseCalibrationDataVerifyEvent.GetPulseCalibrationDataVerifyHandler((Len, CRC) =>
            {
            });

            this.ReceivedWriteTemperatureCalibrationDataEvent.handler += new WriteTemperatureCalibrationDataEvent.WriteTemperatureCalibrationDataHandler((Len) =>
            {
                // Shown on every 0x5C reply, whatever length it echoes.
                Utils.Dialog("写入线性温度校准参数完成", Utils.InfoType.INFO);
            });

            this.ReceivedGetTemperatureCalibrationDataEvent.handler += new GetTemperatureCalibrationDataEvent.ReadTemperatureCalibrationParameterConfirmRecvHandler((Len, Data) =>
            {

                // 22 is the Pack = 1 size of TemperatureLinearCalibrationParaStruct (4 + 4 + 8 + 2
                // + 4). A block of any other length is ignored without a dialog.
                if (Len == 22)
                {
                    TemperatureLinearCalibrationParaStruct tdata = (TemperatureLinearCalibrationParaStruct)Utils.BytesToStruct(Data, typeof(TemperatureLinearCalibrationParaStruct));
                    Utils.Dialog("读取线性温度校准参数完成", Utils.InfoType.INFO);
                }
            });

            this.ReceivedStartTransmitFirmwareDataEvent.handler += new StartTransmitFirmwareDataEvent.StartTransmitFirmwareDataHandler((FirmwareVersion, FirmwareSize) =>
            {
            });

            this.ReceivedTransmitFirmwareDataEvent.handler += new TransmitFirmwareDataEvent.TransmitFirmwareDataHandler((Offset, Len) =>
            {
                // Only an acknowledgement for the offset MainWindow expects advances the transfer,
                // and a repeat for an earlier chunk is ignored. Example: an expected offset of 256
                // with Len 64 moves the expected offset to 320 and releases the semaphore once.
                if (Offset == MainWindow.getInstance().Firmware_Donwload_Offset)
                {
                    this.sensor_firmware_update = true;
                    MainWindow.getInstance().Firmware_Donwload_Offset += Len;

                    // Firmware_Donwload_Semaphore is released once for each accepted chunk.
                    MainWindow.getInstance().Firmware_Donwload_Semaphore.Release();
                }
            });

            this.ReceivedVerifyFirmwareDataEvent.handler += new VerifyFirmwareDataEvent.VerifyFirmwareDataHandler((Len, CRC) =>
            {
                // Only the one-byte CRC from the reply is compared with Firmware_Download_CRC.
                if (CRC == MainWindow.getInstance().Firmware_Download_CRC)
                {
                    Utils.Dialog("固件下载成功！", Utils.InfoType.INFO);
                }
                else
                {
                    Utils.Dialog("固件下载失败！", Utils.InfoType.ERROR);
                }
                // Either outcome ends the upgrade. Clearing firmware_upgrade_exec lets the
                // keep-alive info requests start again.
                firmware_upgrade_exec = false;
                MainWindow.getInstance().UpdateFirmwareProgressBar(0.0f, "升级未运行");
            });

        }

        /// <summary>
        /// 处理接收到的设备串口消息的方法
        /// </summary>
        /// <param name="message">接收到的命令结构体，包含命令类型等基本信息</param>
        private void SerialReceiveEvent_handler(Sensor.CommandStruct message)
        {
            // Routes on the command byte alone. 0x02, 0x0F, 0x5A and 0x5B have no case, so their
            // replies stop here, though the GT parser still uses them to clear the send-queue
            // head.
            switch (message.cmd_type)
            {
                case (byte)(0x01):
                    ReceivedFirmwareVersionEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x03):
                    ReceivedSerialUploadParameterEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x04):
                    ReceivedCANUploadParameterEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x05):
                    ReceivedMeasureParameterEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x06):
                    ReceivedHvTemperatureCalibraionEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x07):
                    ReceivedMeasureDirectionEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x08):
                    ReceivedRedLaserEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x0E):
                    ReceivedSensorParameterSave.OnSerialReceive(message);
                    break;
                case (byte)(0x10):
                    ReceivedGetSensorSettings.OnSerialReceive(message);
                    break;
                case (byte)(0x11):
                    ReceivedGetSensorInfoEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x12):
                    ReceivedWriteSensorInfoEvent.OnSerialReceive(message);
                    break;
                // 0x20 frames also come from the Modbus and SSI parsers, which build them from
                // their own readings.
                case (byte)(0x20):
                    ReceivedNormalDataUploadEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x40):
                    ReceivedDebugModeParameterEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x41):
                    ReceivedDebugDataUploadEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x50):
                    ReceivedWritePulseCalibrationDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x51):
                    ReceivedWritePulseCalibrationDataVerifyEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x52):
                    ReceivedGetPulseCalibrationDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x53):
                    ReceivedGetPulseCalibrationDataVerifyEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x58):
                    ReceivedWriteDistanceCalibrationDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x59):
                    ReceivedWriteDistanceCalibrationDataVerifyEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x5C):
                    ReceivedWriteTemperatureCalibrationDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x5D):
                    ReceivedGetTemperatureCalibrationDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x70):
                    ReceivedStartTransmitFirmwareDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x71):
                    ReceivedTransmitFirmwareDataEvent.OnSerialReceive(message);
                    break;
                case (byte)(0x72):
                    ReceivedVerifyFirmwareDataEvent.OnSerialReceive(message);
                    break;
            }
        }

        #endregion

        #region 关闭传感器服务
        /// <summary>
        /// 关闭传感器服务
        /// 步骤：
        /// 1.停止定时器
        /// 2.等待串口数据接收完毕
        /// 3.关闭串口
        /// 4.更新连接状态
        /// </summary>
        public void Close()
        {
            // Stop prevents further Elapsed events, although one already running on a pool thread
            // can still finish.
            sensor_guard_timer.Stop();

            // close ends the non-Modbus transmit and keep-alive loops on their next pass.
            close = true;
            sensor_guard_timer.Close();

            // is_serial_closing makes new receive callbacks return at once and ends the
            // partial-frame wait in the GT parser. The loop below then waits for any callback that
            // was already past that check.
            is_serial_closing = true;
            //等待所有数据接收完毕
            while (is_serial_listening)
            {
                // DoEvents processes pending window messages on the calling thread while it waits.
                System.Windows.Forms.Application.DoEvents();
            }

            // The null-conditional skips the call if sensor_port was never assigned.
            sensor_port?.Close();

            // The UI refreshes its connection display only after the port is closed.
            MainWindow.getInstance().UpdateConnectStatus();
        }
        #endregion
    }
}
