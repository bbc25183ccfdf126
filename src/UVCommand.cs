/*
 * Defines the 16-byte ASCII frame exchanged with the UV detector and helpers to build, check and
 * decode it. A frame holds a start byte, device id, AI digit, two-digit PFC, six-character value,
 * three-digit checksum and end byte. The checksum is the sum of all preceding bytes modulo 256,
 * written in decimal. Create builds the frames UV sends on its timer, VerifyChecksum(byte[]) gates
 * incoming frames before deserialization, and the Convert methods turn value fields into numbers
 * or entries in a state dictionary.
 */
using Google.Protobuf;
using System.Text;

namespace PelteTor.Modules
{
    /// <summary>
    /// Field lengths add up to 16 bytes, matching the frame size UV.GetMessage accepts.
    /// </summary>
    public class UVCommand
    {
        [BinarySerialization.FieldOrder(0), BinarySerialization.FieldLength(1)]
        public string STX { get; set; }

        [BinarySerialization.FieldOrder(1), BinarySerialization.FieldLength(2)]
        public string ID { get; set; }

        [BinarySerialization.FieldOrder(2), BinarySerialization.FieldLength(1)]
        public string AI { get; set; }

        [BinarySerialization.FieldOrder(3), BinarySerialization.FieldLength(2)]
        public string PFC { get; set; }

        [BinarySerialization.FieldOrder(4), BinarySerialization.FieldLength(6)]
        public string VALUE { get; set; }

        [BinarySerialization.FieldOrder(5), BinarySerialization.FieldLength(3)]
        public string CRC { get; set; }

        [BinarySerialization.FieldOrder(6), BinarySerialization.FieldLength(1)]
        public string ETX { get; set; }
    }

    public class UVHelp
    {
        public static bool VerifyChecksum(string value)
        {
            // Trailing whitespace such as the final newline is trimmed first, so the last three
            // characters are the checksum.
            value = value.TrimEnd();
            byte[] data = Encoding.ASCII.GetBytes(value);
            // 计算校验和
            return Enumerable.Sum(data.Take(data.Length - 3), b => b) % 256 == Convert.ToInt32(Encoding.ASCII.GetString(data.Skip(data.Length-3).Take(3).ToArray()));
        }

        /// <summary>
        /// Here the frame still ends with its newline, so the checksum is the three bytes before
        /// the last one and only the bytes before those are summed. A non-numeric checksum makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public static bool VerifyChecksum(byte[] data)
        {
            // 计算校验和
            return data.Take(data.Length - 4).Sum(b => b) % 256 == Convert.ToInt32(Encoding.ASCII.GetString(data.Skip(data.Length - 4).Take(3).ToArray()));
        }

        public static void Parse(string value)
        {
            
        }

        public static string Create(int deviceId, int ai, int pfc, string value)
        {
            if (value == null)
            {
                value = "";
            }
            // Values shorter than six characters are right-aligned with spaces; longer ones are
            // not cut. Example: device 50, AI 0, PFC 7 and value "1" give "!50007     1", whose
            // bytes sum to 494, so 238 is appended before the newline.
            value = value.PadLeft(6, ' ');
            var message_str = $"!{deviceId}{ai}{pfc.ToString().PadLeft(2, '0')}{value}";

            byte[] data = Encoding.ASCII.GetBytes(message_str);

            int crc = CalculateCrc(data);
            message_str += crc.ToString().PadLeft(3, '0');

            return message_str + "\n";
        }

        private static int CalculateCrc(byte[] data)
        {
            // 计算校验和
            return Enumerable.Sum(data, b => b) % 256;
        }

        /// <summary>
        /// PFC两补码 转 10^-6 AU
        /// </summary>
        public static double ConvertComplementToMicroAU(string hexValue)
        {
            // 将十六进制转换为整数
            int number = Convert.ToInt32(hexValue, 16);

            // 检查最高位是否为1
            if ((number & 0x800000) != 0)
            {
                // 如果最高位为1，则计算负数值
                number = -((~(number - 1)) & 0xFFFFFF);
            }

            // The result is the signed 24-bit count divided by 1000: "0003E8" gives 1.0, while
            // "FFFFFF" becomes -1 and gives -0.001.
            double valueInMicroState = number / Math.Pow(10, 6) * 1000;
            return valueInMicroState;
        }

        public static bool ConvertToUVStatus(Dictionary<string, double> state,string value)
        {
            try
            {
                // The first two characters are binary digits and the next four a decimal
                // wavelength, so "010254" stores lamp 1 and wavelength 254. If parsing fails after
                // the first key, that key stays written.
                state["UV灯状态"] = Convert.ToInt32(value.Substring(0, 2), 2);
                state["UV当前波长"] = Convert.ToInt32(value.Substring(2, 4));
                return true;
            }
            catch (Exception e) { Logger.Log.Error(e); }
            return false;
        }

        public static bool ConvertToWaveLength(Dictionary<string, double> state, string ai, string value, out List<string> arr)
        {
            arr = new List<string>();
            try
            {
                // For AI "0" the first three digits hold wavelength 2 and the last three
                // wavelength 1; AI "1" reads only the last three, and any other AI changes nothing
                // but still returns true. Only positive wavelengths are stored and named in arr,
                // so "254000" with AI "0" sets only UV波长2.
                if (ai == "0")
                {
                    var wavelength2 = Convert.ToInt32(value.Substring(0, 3));
                    if (wavelength2 > 0)
                    {
                        state["UV波长2"] = wavelength2;
                        arr.Add("UV波长2");
                    }
                    var wavelength1 = Convert.ToInt32(value.Substring(3, 3));
                    if (wavelength1 > 0)
                    {
                        state["UV波长1"] = wavelength1;
                        arr.Add("UV波长1");
                    }
            }
                else if(ai == "1")
                {
                    var wavelength3 = Convert.ToInt32(value.Substring(3, 3));
                    if (wavelength3 > 0)
                    {
                        state["UV波长3"] = wavelength3;
                        arr.Add("UV波长3");
                    }
                }
                return true;
            }
            catch (Exception e) { Logger.Log.Error(e); }
            return false;
        }

        public static void ConvertComplementToMicroState(string hexValue)
        {
            // 将十六进制转换为整数
            int number = Convert.ToInt32(hexValue, 16);

            // 检查最高位是否为1
            if ((number & 0x800000) != 0)
            {
                // 如果最高位为1，则计算负数值
                number = -((~(number - 1)) & 0xFFFFFF);
            }
        }
    }


}
