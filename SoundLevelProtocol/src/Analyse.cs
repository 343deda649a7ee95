/*
 * Builds fixed-length 65-byte command frames for a sound level meter and decodes its replies into
 * _Member records. Each request frame starts with a zero byte and a command byte, then pads with
 * the value 35. WriteSettings packs Mode, Max, Weighting and Range into the third byte. The reply
 * parsers read the same layout from one status byte: bit 7 is Bat, bit 6 is FAST or SLOW, bit 5 is
 * MAX, bit 4 is C or A, and the low nibble is Range. IsCorrect and AnswerBackHistory only compare
 * the second reply byte with a fixed value.
 */
using System;
using System.Collections.Generic;


namespace SoundLevelProtocol
{
    public class Analyse
    {
        /// <summary>
        /// Holds the meter state that is decoded or requested. AnalysisReadPoint and
        /// AnalysisReadHistoryHeader fill only the fields they parse and leave the rest at their
        /// defaults: null strings, zero and false.
        /// </summary>
        public class _Member
        {
            public UInt16 NO { get; set; }
            public float MeaValue { get; set; }
            public byte Bat { get; set; }
            public string Mode { get; set; }
            public string Max { get; set; }
            public string Weighting { get; set; }
            public byte Range { get; set; }
            public string Time { get; set; }
            public string Date { get; set; }
            public bool LowEffect { get; set; }
            public bool HighEffect { get; set; }
        }

        /// <summary>
        /// อ่านข้อมูล เครื่องวัด
        /// </summary>
         public static List<byte> ReadPoint()
         {
             byte[] buffer = { 0x00, 0xb3, };
             List<byte> bytesToSend = new List<byte>();

             #region "Create buffer"

             bytesToSend.Add(buffer[0]);
             bytesToSend.Add(buffer[1]);
             // Indexes 2 through 64 add 63 bytes of 35, which makes the frame 65 bytes long.
             for (int i = 2; i < 65; i++)
                 bytesToSend.Add(35);
             #endregion

             return bytesToSend;
         }

         /// <summary>
         /// วิเคราะห์ อ่านข้อมูล เครื่องวัด
         /// </summary>
         public static _Member AnalysisReadPoint(byte[] buffer)
         {
             _Member temp = new _Member();
             // buffer[1] is the high byte and buffer[2] the low byte. buffer[0] is not read, and
             // the buffer needs at least four bytes.
             UInt16 meaValue = buffer[1];
             meaValue = (ushort)(meaValue << 8);
             meaValue += buffer[2];

             // The cast to Int16 makes values from 0x8000 up read as negative before scaling to
             // tenths. For example, 0x02,0x8A gives 650 and then 65.0, while 0xFF,0xF6 gives -10
             // and then -1.0.
             temp.MeaValue = (float) ((Int16)meaValue / 10.0);
             temp.Bat = (byte)((buffer[3] & 0x80) >> 7 );
             if ((buffer[3] & 0x40) == 0)
                 temp.Mode = "SLOW";
             else
                 temp.Mode = "FAST";

             if ((buffer[3] & 0x20) == 0)
                 temp.Max = "";
             else
                 temp.Max = "MAX";

             if ((buffer[3] & 0x10) == 0)
                 temp.Weighting = "A";
             else
                 temp.Weighting = "C";
             // Range keeps only the low four bits, so it is 0 to 15.
             temp.Range = (byte)(buffer[3] & 0x0f);

             return temp;
         }

        /// <summary>
        /// กำหนด set
        /// </summary>
         public static List<byte> WriteSettings(_Member set)
         {
             List<byte> bytesToSend = new List<byte>();
             byte mode = 0;

             bytesToSend.Add(0x00);
             bytesToSend.Add(0x56);
             // Comparisons are exact and case-sensitive. Any other text, or null, leaves the bit
             // clear, which matches the SLOW, empty and A results of the parsers.
             if (set.Mode == "FAST")
                 mode = (byte)(mode | 0x40);

             if (set.Max == "MAX")
                 mode = (byte)(mode | 0x20);

             if (set.Weighting == "C")
                 mode = (byte)(mode | 0x10);

             // Range is ORed without a mask, so only values 0 to 15 leave the flag bits above it
             // intact. Bit 7, which the parsers read into Bat, is never set here.
             mode = (byte)(mode | set.Range);
             bytesToSend.Add(mode);

             // Starting at 3 adds 62 bytes of 35, so this frame is also 65 bytes long.
             for (int i = 3; i < 65; i++)
                 bytesToSend.Add(35);

             return bytesToSend;
         }

         /// <summary>
         /// ตรวจสอบการเชื่อมต่อ 
         /// </summary>
         public static bool IsCorrect(byte[] buffer)
         {
             // Only the second byte is checked, so the buffer needs at least two bytes.
             if (buffer[1] == 0xc4)
                 return true;
             else
                 return false;
         }

        /// <summary>
        /// เตรียมพร้อมก่อนอ่านข้อมูล History
        /// </summary>
         public static List<byte> HandshakeHistory()
         {
             byte[] buffer = { 0x00, 0xb5, };
             List<byte> bytesToSend = new List<byte>();

             #region "Create buffer"

             bytesToSend.Add(buffer[0]);
             bytesToSend.Add(buffer[1]);
             for (int i = 2; i < 65; i++)
                 bytesToSend.Add(35);
             #endregion

             return bytesToSend;
         }

        /// <summary>
        /// ถามกลับ History
        /// </summary>
         public static bool AnswerBackHistory(byte[] buffer)
         {
             if (buffer[1] == 0xef)
                 return true;
             else
                 return false;
         }

         /// <summary>
         /// อ่านข้อมูล ตัวเลขชุด
         /// </summary>
         public static List<byte> ReadHistory()
         {
             byte[] buffer = { 0x00, 0xc4};
             List<byte> bytesToSend = new List<byte>();

             #region "Create buffer"

             bytesToSend.Add(buffer[0]);
             bytesToSend.Add(buffer[1]);
             for (int i = 2; i < 65; i++)
                 bytesToSend.Add(35);
             #endregion

             return bytesToSend;
         }

         /// <summary>
         /// ตัวย่อ ข้อมูล
         /// </summary>
         public static _Member AnalysisReadHistoryHeader(byte[] buffer)
         {
             _Member temp = new _Member();

             // A buffer that does not start with 0xfd returns a _Member whose strings are all
             // null.
             if (buffer[0] == 0xfd)
             {
                 temp.Bat = (byte)((buffer[1] & 0x80) >> 7);
                 if ((buffer[1] & 0x40) == 0)
                     temp.Mode = "SLOW";
                 else
                     temp.Mode = "FAST";

                 if ((buffer[1] & 0x20) == 0)
                     temp.Max = "";
                 else
                     temp.Max = "MAX";

                 if ((buffer[1] & 0x10) == 0)
                     temp.Weighting = "A";
                 else
                     temp.Weighting = "C";
                 temp.Range = (byte)(buffer[1] & 0x0f);

                 // Each time and date byte holds two decimal digits, one per nibble: the high
                 // nibble times 10 plus the low nibble. Nibbles above 9 are not rejected, so 0x1A
                 // yields 20.
                 byte tens = (byte)(buffer[2] >> 4);
                 int units = buffer[2] % 0x10;
                 tens = (byte)(tens * 10);
                 temp.Time = ":" + (tens + units).ToString();

                 tens = (byte)(buffer[3] >> 4);
                 units = buffer[3] % 0x10;
                 tens = (byte)(tens * 10);
                 // Insert at index 0 prepends, so the final order is
                 // buffer[4]:buffer[3]:buffer[2]. For example, bytes 0x13, 0x05 and 0x09 give
                 // "13:5:9", with no zero padding.
                 temp.Time = temp.Time.Insert(0,":" + (tens + units).ToString());

                 tens = (byte)(buffer[4] >> 4);
                 units = buffer[4] % 0x10;
                 tens = (byte)(tens * 10);
                 temp.Time = temp.Time.Insert(0,(tens + units).ToString());

                 tens = (byte)(buffer[5] >> 4);
                 units = buffer[5] % 0x10;
                 tens = (byte)(tens * 10);
                 temp.Date = "-" + (tens + units).ToString();

                 tens = (byte)(buffer[6] >> 4);
                 units = buffer[6] % 0x10;
                 tens = (byte)(tens * 10);
                 temp.Date = temp.Date.Insert(0, "-" + (tens + units).ToString());

                 tens = (byte)(buffer[7] >> 4);
                 units = buffer[7] % 0x10;
                 tens = (byte)(tens * 10);
                 // The year is buffer[7] plus 2000 and is placed first, giving
                 // year-buffer[6]-buffer[5], again without zero padding.
                 temp.Date = temp.Date.Insert(0, (2000 + tens + units).ToString());
             }

             return temp;
         }
    }
}
