/*
 * Builds the byte frames sent to the two devices over the serial link. Most builders pack a
 * payload and hand it to buildCommand, which wraps it with the start byte, device, command code, a
 * big-endian length, a checksum and the end byte. Inside payloads, 16-bit fields are
 * little-endian, and temperatures are multiplied by 100 and truncated to a short, with rgControl
 * using 10. The upgradeStep builders bypass that framing and return bare frames that begin with
 * 0xFF and carry no length or checksum.
 */
using System.Collections.Generic;

namespace As226
{
    public class Protocol
    {
        public const byte start = 0x55;
        public const byte end = 0XAA;
        public const byte DEVICE_MAIN = 0;
        public const byte DEVICE_WKB = 1;
        /// <summary>
        /// The four queries share command 0x2F and differ only in the single sub-code byte, 0 to 3.
        /// </summary>
        public static byte[] queryData(byte device)
        {
            byte[] data = { 0X00 };
            return buildCommand(device, 0X2F, data);
        }

        public static byte[] queryState(byte device)
        {
            byte[] data = { 0X01 };
            return buildCommand(device, 0X2F, data);
        }

        public static byte[] queryVersion(byte device)
        {
            byte[] data = { 0X02 };
            return buildCommand(device, 0X2F, data);
        }

        public static byte[] queryBootState(byte device)
        {
            byte[] data = { 0X03 };
            return buildCommand(device, 0X2F, data);
        }

        public static byte[] querySelfCheck(byte device)
        {
            byte[] data = { 0X18 };
            return buildCommand(device, 0X0C, data);
        }

        /// <summary>
        /// The calibration, temperature and heating commands always go to DEVICE_WKB, whatever
        /// device value exists elsewhere.
        /// </summary>
        public static byte[] queryCalibrationParams(byte model)
        {
            byte[] data = { model };
            return buildCommand(DEVICE_WKB, 0x22, data);
        }

        public static byte[] setCalibrationParams(byte model, byte duan, float sdz, float jzz)
        {
            // Both values go out as hundredths: 25.5 becomes 2550 (0x09F6) and is sent as F6 09,
            // after the model, a fixed 0x03 and the duan byte.
            short sdzTemp = (short)(sdz * 100);
            short jzzTemp = (short)(jzz * 100);
            byte[] data = { model, 0x03, duan, (byte)(sdzTemp & 0xff), (byte)((sdzTemp >> 8) & 0xff), (byte)(jzzTemp & 0xff), (byte)((jzzTemp >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x23, data);
        }

        public static byte[] restoreFactory(byte type)
        {
            byte[] data = { type };
            return buildCommand(DEVICE_WKB, 0x1F, data);
        }

        public static byte[] startTemperateCalibration(byte type, float temperature)
        {
            // A short holds hundredths only from -327.68 to 327.67, so larger temperatures do not
            // fit this field.
            short temperatureTemp = (short)(temperature * 100);
            byte[] data = { type, (byte)(temperatureTemp & 0xff), (byte)((temperatureTemp >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x20, data);
        }

        public static byte[] stopTemperateCalibration(byte type, float temperature)
        {
            short temperatureTemp = (short)(temperature * 100);
            byte[] data = { type, (byte)(temperatureTemp & 0xff), (byte)((temperatureTemp >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x21, data);
        }

        public static byte[] wkbCheck()
        {
            // An empty payload still gets a length field of 2.
            byte[] data = { };
            return buildCommand(DEVICE_WKB, 0X4F, data);
        }

        public static byte[] temperatureControl(byte state, int interval)
        {
            // Only the low 16 bits of interval are sent, low byte first.
            byte[] data = { state, (byte)(interval & 0xff), (byte)((interval >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x41, data);
        }

        public static byte[] rgControl(byte state, float temperature, int duration)
        {
            // This field uses tenths, not hundredths: 37.5 becomes 375 and is sent as 77 01.
            short temperatureTemp = (short)(temperature * 10);
            byte[] data = { state, (byte)(temperatureTemp & 0xff), (byte)((temperatureTemp >> 8) & 0xff), (byte)(duration & 0xff), (byte)((duration >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x42, data);
        }

        public static byte[] mkCycleControl(byte state, byte xunHuanJie, float temperature, int duration)
        {
            short temperatureTemp = (short)(temperature * 100);
            byte[] data = { state, xunHuanJie, (byte)(temperatureTemp & 0xff), (byte)((temperatureTemp >> 8) & 0xff), (byte)(duration & 0xff), (byte)((duration >> 8) & 0xff) };
            return buildCommand(DEVICE_WKB, 0x43, data);
        }

        /// <param name="startTemperature">起始温度</param>
        /// <param name="targetTemperature">目标温度</param>
        /// <param name="duration">单段升温时间 单位秒</param>
        /// <param name="taiJieTemperature">台阶温度</param>
        public static byte[] mkRongJieParamsSend(float startTemperature, float targetTemperature, int duration, float taiJieTemperature)
        {
            short startTemperatureTemp = (short)(startTemperature * 100);
            short targetTemperatureTemp = (short)(targetTemperature * 100);
            // The step temperature gets one byte, so as hundredths it only fits 0 to 2.55; 0.5
            // becomes 50.
            byte taiJieTemperatureTemp = (byte)(taiJieTemperature * 100);
            byte[] data = {
                (byte)(startTemperatureTemp & 0xff), (byte)((startTemperatureTemp >> 8) & 0xff),
                (byte)(targetTemperatureTemp & 0xff), (byte)((targetTemperatureTemp >> 8) & 0xff),
                (byte)(duration & 0xff),(byte)((duration >> 8) & 0xff),
                taiJieTemperatureTemp
            };
            return buildCommand(DEVICE_WKB, 0x44, data);
        }

        public static byte[] mkRongJieControl(byte state, byte duanShu)
        {
            // state and duanShu are sent as raw bytes with no scaling.
            byte[] data = { state, duanShu };
            return buildCommand(DEVICE_WKB, 0x45, data);
        }

        /// <summary>
        /// The remaining framed commands go to DEVICE_MAIN.
        /// </summary>
        public static byte[] checkTD()
        {
            byte[] data = { 0x01 };
            return buildCommand(DEVICE_MAIN, 0x04, data);
        }

        public static byte[] responseFluorescence(byte state)
        {
            byte[] data = { state };
            return buildCommand(DEVICE_MAIN, 0x06, data);
        }

        public static byte[] upgradeStep1(byte type, long byteCount)
        {
            // Upgrade frames start with 0xFF, followed by a sub-command that counts up from 0x20
            // to 0x23 across the steps.
            return new byte[] { 255, 0x20, type };
        }

        public static byte[] upgradeStep2()
        {

            return new byte[] { 255, 0x21 };
        }

        public static byte[] upgradeStep3(byte[] content, ushort packetNumber)
        {
            List<byte> buffers = new List<byte>();
            buffers.Add(0xff);
            buffers.Add(0x22);
            // Unlike payload fields, the packet number is written high byte first.
            buffers.Add((byte)((packetNumber >> 8) & 0xff));
            buffers.Add((byte)(packetNumber & 0xff));
            // Every data frame carries exactly 512 bytes: shorter content is padded with 0xFF and
            // longer content is cut to its first 512, giving a 516-byte frame.
            if (content.Length == 512)
            {
                buffers.AddRange(content);
            }
            else
            {
                byte[] buf = new byte[512];
                for (int i = 0; i < 512; i++)
                {
                    if (i < content.Length)
                    {
                        buf[i] = content[i];
                    }
                    else
                    {
                        buf[i] = 0xFF;
                    }
                }
                buffers.AddRange(buf);
            }

            return buffers.ToArray();
        }

        public static byte[] upgradeStep4()
        {
            return new byte[] { 255, 0x23 };
        }

        public static byte[] buildCommand(byte device, byte command, byte[] data)
        {
            List<byte> buffers = new List<byte>();
            buffers.Add(start);
            buffers.Add(device);
            buffers.Add(command);
            // The length counts the payload plus the two checksum bytes.
            short length = (short)(data.Length + 2);
            buffers.Add((byte)((length >> 8) & 0xff));
            buffers.Add((byte)(length & 0xff));
            for (int i = 0; i < data.Length; i++)
            {
                buffers.Add(data[i]);
            }
            // The checksum adds every byte after the start byte and keeps only 16 bits. For
            // queryData(0) the sum is 00+2F+00+03+00 = 0x32, so the frame is 55 00 2F 00 03 00 00
            // 32 AA.
            short crc = 0;
            for (int i = 1; i < buffers.Count; i++)
            {
                crc += buffers[i];
            }
            buffers.Add((byte)((crc >> 8) & 0xff));
            buffers.Add((byte)(crc & 0xff));
            buffers.Add(end);
            return buffers.ToArray();
        }
    }
}
