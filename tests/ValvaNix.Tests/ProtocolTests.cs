/*
 * xUnit tests that drive the Sensor reply-event classes and the Utils helpers the way the app
 * calls them. Most tests build a reply frame with Reply, which adds header, length, command,
 * payload and sum checksum, pads the frame to 128 bytes and marshals it into CommandStruct. They
 * pass it to an event's OnSerialReceive, capture what the handler is given, and compare it with
 * the decoded values. Other tests check the checksum routines against known vectors, firmware
 * block splitting, the CSV layout and text round trips. Each test builds its own event object, so
 * no state carries between tests.
 */
using System.IO.Ports;
using PulseWidthCalibrationToolingApp;
using Xunit;
using static PulseWidthCalibrationToolingApp.Sensor;

namespace ValvaNix.Tests
{
    /// <summary>
    /// 协议帧、应答解析、校验与文件输出：按程序自身的调用方式经过 Sensor 与 Utils
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// 按接收回调的方式生成应答：5A 5A len cmd payload sum，补足 128 字节后转换为 CommandStruct
        /// </summary>
        private static CommandStruct Reply(byte cmd, params byte[] payload)
        {
            // The length byte counts header 2 + length 1 + command 1 + checksum 1 + payload, e.g.
            // a 1-byte payload gives 6. The trailing 0 reserves the checksum slot.
            byte[] frame = new byte[] { 0x5A, 0x5A, (byte)(payload.Length + 5), cmd }.Concat(payload).Append((byte)0).ToArray();
            // The sum covers every byte except the checksum slot itself.
            frame[^1] = Utils.GetCheckSum(frame, frame.Length - 1);
            // Zero padding gives BytesToStruct enough bytes; a payload over 123 bytes would make
            // the pad length negative and throw.
            byte[] buff = frame.Concat(new byte[128 - frame.Length]).ToArray();
            CommandStruct data = (CommandStruct)Utils.BytesToStruct(buff, typeof(CommandStruct));
            // The checksum's position depends on payload length, so it is read from buff at
            // framelength - 1 and stored in the struct.
            data.checksum = buff[data.framelength - 1];
            return data;
        }

        [Fact]
        public void CommandFrameIsBuiltAsTheTransmitLoopSendsIt()
        {
            Packet pack = new Packet() { cmd = (byte)CommandCode.RedLaser, data = { 0x01 } };
            // toBytes is called before checksum is set, and getLengthWithoutChecksum limits the
            // sum to the bytes ahead of it: 5A+5A+06+08+01 = 0x1C3, kept as 0xC3.
            pack.checksum = Utils.GetCheckSum(pack.toBytes(), pack.getLengthWithoutChecksum());
            Assert.Equal(new byte[] { 0x5A, 0x5A, 0x06, 0x08, 0x01, 0xC3 }, pack.toBytes());

            // With no data the frame is 5 bytes long, and its sum is 5A+5A+05+01 = 0x1BA, giving
            // 0xBA.
            Packet bare = new Packet() { cmd = (byte)CommandCode.GetFirmwareVersion };
            bare.checksum = Utils.GetCheckSum(bare.toBytes(), bare.getLengthWithoutChecksum());
            Assert.Equal(new byte[] { 0x5A, 0x5A, 0x05, 0x01, 0xBA }, bare.toBytes());
        }

        [Theory]
        [InlineData(36, 1)]
        [InlineData(37, 0)]
        public void SettingsReplyIsParsedAndReadsTheProtocolByteOnlyWhenSent(int payloadLength, int expectedProtocol)
        {
            // Bytes not set below stay zero; a 37-byte payload adds one zero byte at index 36.
            byte[] payload = new byte[payloadLength];
            new byte[] { 0x00, 0xC2, 0x01, 0x00, 0x01, 0x0A, 0x00 }.CopyTo(payload, 0);   // 115200, 打开, 10
            new byte[] { 0x20, 0xA1, 0x07, 0x00, 0x84, 0x01, 0x01 }.CopyTo(payload, 7);   // 500000, 0x0184, 打开
            new byte[] { 0x39, 0x30, 0x00 }.CopyTo(payload, 24);                           // 12345
            payload[35] = 0x05;
            CommandStruct message = Reply((byte)CommandCode.GetSensorSettings, payload);

            // protocol starts at -1 so that an expected 0 cannot pass by default.
            int baud = 0, canBaud = 0, canId = 0, modbusId = 0, protocol = -1, basePosition = 0;
            bool serialState = false;
            GetSensorSettingsEvent settings = new GetSensorSettingsEvent();
            // The handler takes 22 arguments; only the seven checked below are kept.
            settings.handler += (SerialBaudRate, SerialState, SerialUploadFrequency, Modbusid, ProtocolType, CANBaudRate, CANId, CANState,
                CANFrequency, CANResolution, MeasurePeriod, BaseVol, StepVol, MeasureDirection, BasePosition, RedLaserState,
                DebugModeState, PWC_State, TC_State, DC_State, HvControlMode, HvFixVol) =>
            {
                (baud, serialState, canBaud, canId, modbusId, protocol, basePosition) =
                    (SerialBaudRate, SerialState, CANBaudRate, CANId, Modbusid, ProtocolType, BasePosition);
            };
            settings.OnSerialReceive(message);

            // 00 C2 01 read little-endian is 0x01C200 = 115200, and 39 30 00 is 0x3039 = 12345;
            // the Modbus id 5 comes from payload[35].
            Assert.Equal((115200, true, 500000, 0x0184, 5, 12345), (baud, serialState, canBaud, canId, modbusId, basePosition));
            // The expected values show that without a 37th byte the handler reports 1, and with it
            // the zero byte is read as 0.
            Assert.Equal(expectedProtocol, protocol);
        }

        [Fact]
        public void NormalUploadKeepsTheSignOfVelocity()
        {
            int distance = 0, velocity = 0;
            NormalDataUploadEvent upload = new NormalDataUploadEvent();
            upload.handler += (Distance, Velocity) => (distance, velocity) = (Distance, Velocity);
            // 10 27 00 is 0x002710 = 10000, and FC18 read as a signed 16-bit value is -1000.
            upload.OnSerialReceive(Reply((byte)CommandCode.NormalDataUpload, 0x10, 0x27, 0x00, 0x18, 0xFC));

            Assert.Equal(10000, distance);
            Assert.Equal(-1000, velocity);
        }

        [Fact]
        public void DebugUploadFieldsAreReadAtTheirOffsets()
        {
            (int, int, short, short, int, short, ushort) values = default;
            DebugDataUploadEvent upload = new DebugDataUploadEvent();
            upload.e += (Distance, PulseWidth, Velocity, APD_Temperature, HvVoltage, TDC_Temperature, TDC_Calibration) =>
                values = (Distance, PulseWidth, Velocity, APD_Temperature, HvVoltage, TDC_Temperature, TDC_Calibration);
            // The fields start at payload offsets 0, 4, 7, 9, 11, 13 and 15, 17 bytes in all;
            // pulse width takes three bytes.
            upload.OnSerialReceive(Reply((byte)CommandCode.DebugDataUpload,
                0x40, 0x42, 0x0F, 0x00,     // 1000000
                0x10, 0x27, 0x00,           // 10000
                0x18, 0xFC,                 // -1000
                0xE6, 0x09,                 // 2534
                0x50, 0xC3,                 // 50000
                0xF6, 0xFF,                 // -10
                0x34, 0x12));               // 0x1234

            // Signed fields must come back negative (FFF6 is -10), while the unsigned calibration
            // keeps 0x1234.
            Assert.Equal((1000000, 10000, (short)-1000, (short)2534, 50000, (short)-10, (ushort)0x1234), values);
        }

        [Fact]
        public void SensorInfoReplyGivesModelAndHexSerialNumber()
        {
            int model = -1;
            string serial = "";
            GetSensorInfoEvent info = new GetSensorInfoEvent();
            info.handler += (Model, SerialNumber) => (model, serial) = (Model, Utils.Bytes2HexNoSpace(SerialNumber));
            // The first two bytes 01 00 give model 1; the remaining six serial bytes become
            // uppercase hex with no separators.
            info.OnSerialReceive(Reply((byte)CommandCode.GetSensorInfo, 0x01, 0x00, 0x20, 0x24, 0x0A, 0xBC, 0x00, 0x7F));

            Assert.Equal(1, model);
            Assert.Equal("20240ABC007F", serial);
        }

        [Fact]
        public void TemperatureCalibrationReplyMapsOntoItsStruct()
        {
            // flag, version, timestamp, basetemp and factor sit at offsets 0, 4, 8, 16 and 18;
            // factor at 18 is not 4-aligned, so the test only passes if the struct marshals with
            // no padding.
            byte[] para = new byte[22];
            BitConverter.GetBytes(0xA5A5A5A5u).CopyTo(para, 0);
            BitConverter.GetBytes(3u).CopyTo(para, 4);
            BitConverter.GetBytes(1700000000000ul).CopyTo(para, 8);
            BitConverter.GetBytes((ushort)2500).CopyTo(para, 16);
            BitConverter.GetBytes(1000u).CopyTo(para, 18);

            TemperatureLinearCalibrationParaStruct? tdata = null;
            GetTemperatureCalibrationDataEvent reply = new GetTemperatureCalibrationDataEvent();
            reply.handler += (Len, Data) =>
                tdata = (TemperatureLinearCalibrationParaStruct)Utils.BytesToStruct(Data, typeof(TemperatureLinearCalibrationParaStruct));
            // The leading 22 is the length prefix; the handler gets it as Len, with the 22
            // following bytes as Data.
            reply.OnSerialReceive(Reply((byte)CommandCode.GetTemperatureCalibrationData, new byte[] { 22 }.Concat(para).ToArray()));

            Assert.NotNull(tdata);
            Assert.Equal((0xA5A5A5A5u, 3u, 1700000000000ul, (ushort)2500, 1000u),
                (tdata.Value.flag, tdata.Value.version, tdata.Value.timestamp, tdata.Value.basetemp, tdata.Value.factor));
        }

        [Fact]
        public void ModbusCrcPutsLowByteFirstAndAcceptsAValidReply()
        {
            byte[] query = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00 };
            // The CRC covers the six data bytes only and is 0xCB05, so the low byte 05 goes first.
            int crc = Utils.modbus_crc16(query, query.Length - 2);
            query[^2] = (byte)crc;
            query[^1] = (byte)(crc >> 8);
            Assert.Equal(new byte[] { 0x05, 0xCB }, query[^2..]);
            // 0x4B37 is the standard check value of CRC-16/MODBUS for "123456789".
            Assert.Equal(0x4B37, Utils.modbus_crc16("123456789"u8.ToArray(), 9));

            // 接收回调的校验：末两字节（低字节在前）与前 9 字节的 CRC 相等
            byte[] reply = { 0x01, 0x03, 0x06, 0x88, 0xB8, 0x00, 0x00, 0x01, 0xF4, 0x9F, 0xF1 };
            // The last two bytes 9F F1 give 0xF19F when assembled low byte first, and that must
            // equal the CRC of the first 9 bytes.
            Assert.Equal((reply[10] << 8) | reply[9], Utils.modbus_crc16(reply, reply.Length - 2));
            // Flipping one bit of the data must change the CRC.
            reply[4] ^= 0x01;
            Assert.NotEqual((reply[10] << 8) | reply[9], Utils.modbus_crc16(reply, reply.Length - 2));
        }

        [Fact]
        public void FirmwareIsSplitInto64ByteBlocksAndVerifiedByCrc8()
        {
            // Offset 1 and length 9 skip the 'x' and 'y', so this is the standard CRC-8 check over
            // "123456789".
            Assert.Equal(0xF4, Utils.GetBytesArrayCRC8Result("x123456789y"u8.ToArray(), 1, 9));

            // 130 bytes valued 0 to 129 make the last block a short one.
            byte[] binaryData = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
            List<List<byte>> blocks = Utils.GetBlockList<byte>(binaryData.ToList(), 64);
            Assert.Equal(new[] { 64, 64, 2 }, blocks.Select(b => b.Count));
            // Joining the blocks back must give the original bytes in order.
            Assert.Equal(binaryData, blocks.SelectMany(b => b));

            // 校验应答只带回 1 字节 CRC，须与整个文件的 CRC8 相等
            int crc = Utils.GetBytesArrayCRC8Result(binaryData, 0, binaryData.Length);
            int replied = -1;
            VerifyFirmwareDataEvent verify = new VerifyFirmwareDataEvent();
            verify.handler += (PacketTotalLen, PacketCrc) => replied = PacketCrc;
            // The payload carries the total length 130 as four little-endian bytes, then the one
            // CRC byte.
            verify.OnSerialReceive(Reply((byte)CommandCode.VerifyFirmwareData, 130, 0, 0, 0, (byte)crc));
            Assert.Equal(crc, replied);
        }

        [Fact]
        public void SavedCsvReadsBackInFieldOrder()
        {
            // GetTempFileName creates an empty file, which SaveFile then overwrites.
            string path = Path.GetTempFileName();
            try
            {
                Utils.SaveFile(new List<UploadData>
                {
                    new UploadData(0, 1.5f, -0.25f, 12.5f, 25.34f, 150.5f),
                    new UploadData(1, 2f, 0f, 0f, 0f, 0f),
                }, path);

                // 25.34f prints as "25.34" and 2f as "2", shortest round-trip form with '.' as the
                // decimal point; ReadAllLines drops the UTF-8 byte-order mark.
                Assert.Equal(new[]
                {
                    "index,distance,velocity,pulsewidth,temperature,hv",
                    "0,1.5,-0.25,12.5,25.34,150.5",
                    "1,2,0,0,0,0",
                }, File.ReadAllLines(path));
            }
            finally
            {
                // The temp file is deleted even when an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void CanIdAndConnectControlStringsRoundTrip()
        {
            // 与 UpdateSettingSlot 显示、WriteCanUploadButton 读回的方式相同
            int CanId = 0x0184;
            // The high byte comes first, so 0x0184 becomes "01" + "84".
            string text = "0x" + Utils.Bytes2Hex([(byte)(CanId >> 8), (byte)CanId]);
            Assert.Equal("0x0184", text);
            // The "0x" prefix must be removed because FromHexString accepts only hex digits.
            byte[] can_id_bytes = Utils.Hex2Bytes(text.Replace("0x", ""));
            // Bytes are rebuilt high byte first, giving (0x01 << 8) | 0x84 = 0x0184.
            Assert.Equal(CanId, (can_id_bytes[0] << 0x08) | (can_id_bytes[1] & 0xFF));

            // "1" has no case of its own and reaches One through the default branch, as "None"
            // does for Parity.
            Assert.Equal(new[] { StopBits.One, StopBits.OnePointFive, StopBits.Two },
                new[] { "1", "1.5", "2" }.Select(Utils.Str2StopBits));
            Assert.Equal(new[] { Parity.None, Parity.Odd, Parity.Even, Parity.Mark, Parity.Space },
                new[] { "None", "Odd", "Even", "Mark", "Space" }.Select(Utils.Str2Parity));
        }
    }
}
