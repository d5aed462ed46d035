/*
 * Static helpers for a card issue/exchange run. They convert between hex text and bytes, pack a
 * ten-character ID into six bytes and unpack it, build and read 4-byte Unix timestamps shifted by
 * a fixed eight hours, turn card codes into display text, look up resource comments and filter
 * path characters. GetExchangeAFile reads a one-line trigger file into SystemPara's in* fields,
 * and WriteExchangeBFile later reads those same fields along with SystemPara.ulRtn and MID to
 * write the result file and delete the trigger, so the reader has to run before the writer.
 * WriteLog and both file helpers build their paths at call time from SystemPara.MID, AFilePath,
 * BFilePath and logPath.
 */
using System;
using System.Text;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Collections;
using System.Security.Cryptography;

namespace talraVex.Class
{
    /// <summary>
    /// Every member is static; the class keeps no state of its own and works only on its arguments
    /// and on SystemPara's static fields.
    /// </summary>
    class SysUtility
    {
        #region ==============  ByteArrayToHexString >>轉型(Byte[]->HexString) ==============

        /// <summary>
        /// Writes each byte as two uppercase hex digits with no separator, so {0x0A, 0xFF} gives
        /// "0AFF". Convert.ToString(b, 16) yields lowercase text without a leading zero, which is
        /// why PadLeft and the final ToUpper are needed. An empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
            }
            return sb.ToString().ToUpper();
        }
        #endregion

        #region =============  HexStringToByteArray >>轉型(HexString->Byte[])  =============

        /// <summary>
        /// Inverse of ByteArrayToHexString. Spaces are stripped first, so "0A FF" and "0AFF" both
        /// give {0x0A, 0xFF}. Each pair is parsed base 16 in either letter case. A non-hex pair
        /// throws FormatException, and an odd length makes the last Substring throw.
        /// </summary>
        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
            {
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }
            return buffer;
        }
        #endregion
        #region 社會保險初換卡
        #region ==============  m_getIssueStatus>>轉譯初換卡狀態 ==============
        /// <summary>
        /// Maps a card issue-status byte to display text. Unknown codes come back as 未定義 followed
        /// by the code as two hex digits, so 0x10 gives 未定義(10).
        /// </summary>
        public static string m_getIssueStatus(byte pCode)
        {
            switch (Convert.ToInt32(pCode))
            {
                case 0: return "未初始化";
                case 1: return "已初始化";
                case 2: return "已個人化";
                case 255: return "已停用";
                default: return "未定義(" + pCode.ToString("X2") + ")";
            }
        }
        #endregion
        #region ==============  m_genIssueStatus >>轉譯票種代碼(將票證代碼轉換成傳換結果) ==============

        /// <summary>
        /// Picks the issue status from SystemPara.inTicketType, so GetExchangeAFile must have
        /// filled that field first. The listed ticket types yield 2 and every other type yields 1;
        /// these are the codes m_getIssueStatus shows as personalized and initialized. Ticket type
        /// 4, for example, yields 1.
        /// </summary>
        public static byte m_genIssueStatus()
        {
            switch (SystemPara.inTicketType)
            {
                case 1:
                case 2:
                case 3:
                case 5:
                case 7:
                case 12:
                case 22:
                case 23:
                    return 2;

                default:
                    return 1;
            }
        }
        #endregion
        #region ==============  SetS1B0CheckCode >>設定S1B0區塊CRC Check ==============

        /// <summary>
        /// Byte 15 is set to the XOR of bytes 0 to 14, whatever it held before.
        /// </summary>
        public static void SetS1B0CheckCode(ref byte[] s1b0Block)
        {
            // Byte 15 is cleared first because ^= accumulates into it; otherwise the old check
            // byte would be folded into the new one. Example: bytes 0x01 and 0x02 with the rest
            // zero give 0x03.
            s1b0Block[15] = 0;
            for (int i = 0; i < 15; i++)
            {
                s1b0Block[15] ^= s1b0Block[i];
            }
        }
        #endregion
        #region ==============  ParseUnixTimeToString>>Unix時間轉Datetime ==============

        /// <summary>
        /// Reads four bytes at srcIndex as an unsigned little-endian count of seconds since the
        /// Unix epoch, then adds eight hours so the text shows UTC+8 local time. Example: 80 51 01
        /// 00 is 86400 seconds, one day after the epoch, and shows 08:00:00. srcIndex + 3 must lie
        /// inside the array.
        /// </summary>
        public static string ParseUnixTimeToString(byte[] unixTime, int srcIndex)
        {
            DateTime unixtimestamp = new DateTime(1970, 1, 1, 0, 0, 0);
            double doubletime = unixTime[srcIndex] +
                                (unixTime[srcIndex + 1] * Math.Pow(256, 1)) +
                                (unixTime[srcIndex + 2] * Math.Pow(256, 2)) +
                                (unixTime[srcIndex + 3] * Math.Pow(256, 3));

            DateTime dt = unixtimestamp.AddSeconds(doubletime);
            dt = dt.AddHours(8);
            return dt.ToString("yyyy/MM/dd HH:mm:ss");
        }
        #endregion
        #region ==============  m_genTimes >>轉換日期型態(過日產生UnixTime 23:59:59秒時間共4Byte) ==============

        /// <summary>
        /// Turns an int in yyyyMMdd form into the last second of that day in UTC+8, returned as
        /// four bytes of Unix seconds from BitConverter in machine byte order. For a day whose UTC
        /// midnight is S seconds, the result is S - 28800 + 86399 = S + 57599. Zero or a negative
        /// value skips parsing and returns four zero bytes. A value that is not a valid yyyyMMdd
        /// makes ParseExact throw FormatException.
        /// </summary>
        public static byte[] m_genTimes(int pDate)
        {
            uint dtimestamp = 0;
            if (pDate > 0)
            {
                DateTime dtTemp = DateTime.ParseExact(pDate.ToString(), "yyyyMMdd", null);
                // Subtracting eight hours converts local UTC+8 midnight to UTC before the time is
                // measured from the epoch.
                DateTime dtNew = dtTemp.AddHours(-8);
                // Moving to the next midnight and back one second lands on 23:59:59 of the same
                // local day.
                dtNew = dtNew.AddDays(1).AddSeconds(-1);
                dtimestamp = (uint)(dtNew - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            }
            return BitConverter.GetBytes(dtimestamp);
        }
        #endregion
        #region ==============  GetSocialSecurityCode >>取得身分證字號並轉成空白AID格式 ==============

        /// <summary>
        /// Packs a ten-character ID into six bytes: the uppercased first letter as ASCII, then
        /// either a two-digit number or an uppercased second letter, then three two-digit numbers,
        /// then a last number of one or two digits so the input stays ten characters. Example:
        /// "A123456789" gives 41 0C 22 38 4E 09. Any other length returns six zero bytes. A
        /// non-digit where a number is expected makes Convert.ToInt32 throw FormatException.
        /// BindSocialSecurityCode reverses this.
        /// </summary>
        public static byte[] GetSocialSecurityCode(string strSSC)
        {
            byte[] SocialSecurityCodeForEF = new byte[6];
            if (strSSC.Length.Equals(10))
            {
                //每一位數放入一個BYTE
                string startByte_A = strSSC.Substring(0, 1).ToUpper();
                byte[] Start_A = Encoding.ASCII.GetBytes(startByte_A);
                int numByte_B;
                byte[] Num_B;
                int numByte_C;
                int numByte_D;
                int numByte_E;
                int numByte_F;
                // When the second character is not a letter, positions 1-2 form the first number,
                // which leaves a single digit, position 9, for the last field.
                if (!Char.IsLetter(Convert.ToChar(strSSC.Substring(1, 1))))
                {
                    numByte_B = Convert.ToInt32(strSSC.Substring(1, 2));
                    Num_B = BitConverter.GetBytes(numByte_B);

                    //只有此區是數字，故不用轉ASCII 
                    numByte_C = Convert.ToInt32(strSSC.Substring(3, 2));
                    numByte_D = Convert.ToInt32(strSSC.Substring(5, 2));
                    numByte_E = Convert.ToInt32(strSSC.Substring(7, 2));
                    numByte_F = Convert.ToInt32(strSSC.Substring(9, 1));
                }
                else
                {
                    // A letter in position 1 shifts every number one place left, so the last field
                    // takes two digits, positions 8-9.
                    string startByte_B = strSSC.Substring(1, 1).ToUpper();
                    Num_B = Encoding.ASCII.GetBytes(startByte_B);

                    numByte_C = Convert.ToInt32(strSSC.Substring(2, 2));
                    numByte_D = Convert.ToInt32(strSSC.Substring(4, 2));
                    numByte_E = Convert.ToInt32(strSSC.Substring(6, 2));
                    numByte_F = Convert.ToInt32(strSSC.Substring(8, 2));
                }

                // Only the first byte of each BitConverter result is kept, which is the low byte
                // on little-endian hardware. Each value here comes from at most two digits, so it
                // is at most 99 and fits in one byte.
                byte[] Num_C = BitConverter.GetBytes(numByte_C);
                byte[] Num_D = BitConverter.GetBytes(numByte_D);
                byte[] Num_E = BitConverter.GetBytes(numByte_E);
                byte[] Num_F = BitConverter.GetBytes(numByte_F);

                byte byte_A = Start_A[0];
                byte byte_B = Num_B[0];
                byte byte_C = Num_C[0];
                byte byte_D = Num_D[0];
                byte byte_E = Num_E[0];
                byte byte_F = Num_F[0];

                byte[] byteSSC = { byte_A, byte_B, byte_C, byte_D, byte_E, byte_F };
                SocialSecurityCodeForEF = byteSSC;
            }
            return SocialSecurityCodeForEF;
        }
        #endregion
        #region ==============  BindSocialSecurityCode >>將資料轉換成身份證字號 ==============

        /// <summary>
        /// Reverses GetSocialSecurityCode. A second byte from 'A' to 'Z' is taken as a letter, and
        /// otherwise it is taken as a two-digit number. A number from 65 to 90 packs to the same
        /// byte as a letter, so it comes back as that letter.
        /// </summary>
        public static string BindSocialSecurityCode(byte[] byteSSC)
        {
            string strSSC = "";
            //將ByteArray轉成HexString
            string strHS = ByteArrayToHexString(byteSSC);
            strHS = strHS.Replace(" ", "");

            //將asc值轉成字母
            byte[] A, B;
            char[] a, b;
            byte[] temp = new byte[4];


            // Each byte is re-read from its two hex characters. byteSSC must therefore hold at
            // least six bytes or Substring throws; any extra bytes are ignored.
            A = HexStringToByteArray(strHS.Substring(0, 2));
            a = Encoding.ASCII.GetChars(A);
            foreach (char c in a)
            {
                strSSC = strSSC + c.ToString();
            }

            //B區塊為1位字母+1位數字
            B = HexStringToByteArray(strHS.Substring(2, 2));
            // The range test uses the byte's value. A byte outside 0x41-0x5A is printed as a
            // zero-padded decimal, so 0x0C gives "12".
            if (B[0].CompareTo(Convert.ToByte(Convert.ToChar("A"))) < 0 || B[0].CompareTo(Convert.ToByte(Convert.ToChar("Z"))) > 0)
            {
                temp[0] = B[0];
                // temp has four bytes and only byte 0 is set, so ToInt32 returns the byte value
                // 0-255 on little-endian hardware. temp is reused below and its upper bytes stay
                // zero.
                strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString().PadLeft(2, '0');
            }
            else
            {
                b = Encoding.ASCII.GetChars(B);
                foreach (char c in b)
                {
                    strSSC = strSSC + c.ToString();
                }
            }

            //後6位數字
            byte[] Hex_C = HexStringToByteArray(strHS.Substring(4, 2));
            temp[0] = Hex_C[0];
            strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString().PadLeft(2, '0');

            byte[] Hex_D = HexStringToByteArray(strHS.Substring(6, 2));
            temp[0] = Hex_D[0];
            strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString().PadLeft(2, '0');

            byte[] Hex_E = HexStringToByteArray(strHS.Substring(8, 2));
            temp[0] = Hex_E[0];
            strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString().PadLeft(2, '0');

            byte[] Hex_F = HexStringToByteArray(strHS.Substring(10, 2));
            temp[0] = Hex_F[0];

            // A numeric second field makes the text nine characters at this point (1 + 2 + 6), so
            // the last field is a single digit. A letter second field makes eight, so the last
            // field is padded to two. Example: 41 0C 22 38 4E 09 gives "A12345678", then "9" is
            // appended, rebuilding "A123456789".
            if (strSSC.Length.Equals(9))   //當總長度為9時為第1個為01
            {
                strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString();
            }
            else
            {
                strSSC = strSSC + BitConverter.ToInt32(temp, 0).ToString().PadLeft(2, '0');
            }
            return strSSC;
        }
        #endregion
        #region ==============  BindVeriCode >>將資料轉換成卡片認證碼 ==============

        /// <summary>
        /// Renders the verification-code bytes as uppercase hex, two characters per byte.
        /// </summary>
        public static string BindVeriCode(byte[] byteVeriCode)
        {
            //將ByteArray轉成HexString
            return ByteArrayToHexString(byteVeriCode);
        }
        #endregion
        #region ==============  GenTimesByte >>轉換日期型態(過日產生UnixTime 23:59:59秒時間共4Byte) Function(return Byte[]) ==============

        /// <summary>
        /// 轉換日期型態(過日產生Unixtime 23:59:59:秒時間共Byte)
        /// </summary>
        /// <param name="pDate"></param>
        /// <returns></returns>
        public static byte[] GenTimesByte(DateTime pDate)
        {

            uint dtimestamp = 0;
            // Same arithmetic as m_genTimes but starting from a DateTime: back eight hours,
            // forward one day, back one second. Any time of day in pDate is kept, so callers pass
            // a midnight value (DateTime.Today or .Date) to get 23:59:59 UTC+8 of that day.
            DateTime dtNew = pDate.AddHours(-8);
            dtNew = dtNew.AddDays(1).AddSeconds(-1);
            dtimestamp = (uint)(dtNew - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            return BitConverter.GetBytes(dtimestamp);
        }
        #endregion
        #region ==============  GetExchangeAFile >>初換代收 - 讀取A檔觸發檔案(.\AFile) ==============
        /// <summary>
        /// Reads the first line of AFilePath + MID + ".txt" into SystemPara's in* fields. Returns 0
        /// on success, File_NoExist_ERR when the file is missing, and File_Input_ERR otherwise. The
        /// line must be exactly 29 characters ending in "X", laid out as: position 0 command type,
        /// 1 UI flag, 2-3 area code and 4-5 ticket type as hex, 6-15 ID, 16-19 verification code,
        /// 20-27 expiry as yyyyMMdd. Fields are assigned as they are read, so an early error return
        /// leaves the earlier ones set.
        /// </summary>
        public static int GetExchangeAFile()
        {
            String readFile = SystemPara.AFilePath + SystemPara.MID + ".txt";
            string data = String.Empty;
            int iRetn = (int)SystemPara.msgCode.File_Input_ERR;

            if (File.Exists(readFile))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(readFile))
                    {
                        // An empty file makes ReadLine return null. The Length check below then
                        // throws, and the catch turns that into File_Input_ERR.
                        data = sr.ReadLine();
                    }
                    if (data.Length.Equals(29) && data.EndsWith("X"))
                    {
                        SystemPara.inCmdType = data.Substring(0, 1);
                        // Only command type "2" is accepted; any other value returns
                        // File_Input_ERR, although inCmdType keeps what was read.
                        if (SystemPara.inCmdType.Equals("2"))
                        {
                            // Any character other than "1" sets the flag to false.
                            SystemPara.inUIFlag = data.Substring(1, 1).Equals("1");
                            // Parsed as hex, so "0A" gives area code 10. Non-hex text throws and
                            // is caught as File_Input_ERR.
                            SystemPara.inAreaCode = Convert.ToByte(data.Substring(2, 2), 16);
                            SystemPara.inTicketType = Convert.ToByte(data.Substring(4, 2), 16);
                            // The ID is trimmed, so an all-space field becomes empty and is
                            // accepted. A non-empty ID must fill all ten characters.
                            SystemPara.inPerID = data.Substring(6, 10).Trim();
                            if (!SystemPara.inPerID.Length.Equals(0))
                            {
                                if (!SystemPara.inPerID.Length.Equals(10))
                                {
                                    return (int)SystemPara.msgCode.File_Input_ERR;
                                }
                            }
                            // Same rule as the ID: empty after trimming, or exactly four
                            // characters.
                            SystemPara.inVeriCode = data.Substring(16, 4).Trim();
                            if (!SystemPara.inVeriCode.Length.Equals(0))
                            {
                                if (!SystemPara.inVeriCode.Length.Equals(4))
                                {
                                    return (int)SystemPara.msgCode.File_Input_ERR;
                                }
                            }
                            // A failed date parse is not treated as an error. TryParseExact leaves
                            // DateTime.MinValue, whose year is below 1970, so WriteExchangeBFile
                            // later writes blanks for the expiry.
                            DateTime.TryParseExact(data.Substring(20, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out SystemPara.inProfileExpireDate);
                            iRetn = 0;
                        }
                        else
                        {
                            iRetn = (int)SystemPara.msgCode.File_Input_ERR;
                        }
                    }
                    else
                    {
                        iRetn = (int)SystemPara.msgCode.File_Input_ERR;
                    }
                }
                catch (Exception)
                {
                    iRetn = (int)SystemPara.msgCode.File_Input_ERR;
                }
            }
            else
            {
                //程式結束
                return (int)SystemPara.msgCode.File_NoExist_ERR;
            }

            return iRetn;
        }
        #endregion
        #region ==============  WriteExchangeBFile >>初換代收 - 寫入B檔consum(.\BFile) ==============
        /// <summary>
        /// Writes the result file into BFilePath, then deletes the trigger file from AFilePath.
        /// Returns 0, or System_Exception if anything throws. The file name is the first eight
        /// characters of MID, or "NoFileEx" when MID is null or empty; a MID shorter than eight
        /// characters throws and yields System_Exception. The record begins with a four-character
        /// result code followed by that card number.
        /// </summary>
        public static int WriteExchangeBFile()
        {
            try
            {
                string cardNo = string.Empty;
                if ((string.IsNullOrEmpty(SystemPara.MID)))
                {
                    cardNo = "NoFileEx";
                }
                else
                {
                    cardNo = SystemPara.MID.Substring(0, 8);
                }
                StringBuilder outData = new StringBuilder();
                // A zero code becomes "0000". Other codes use D3, so each negative msgCode value
                // also takes four characters: File_Input_ERR (-15) becomes "-015".
                if (SystemPara.ulRtn.Equals(0))
                {
                    outData.Append(SystemPara.ulRtn.ToString("D4"));
                }
                else
                {
                    outData.Append(SystemPara.ulRtn.ToString("D3"));
                }
                outData.Append(cardNo);

                string dPathFile = SystemPara.BFilePath + cardNo;
                // A full detail record with a .txt name is written only when the run succeeded and
                // the command type is "2". In every other case only the code and card number go to a
                // file ending in _err.txt.
                if (SystemPara.ulRtn.Equals(0) && SystemPara.inCmdType.Equals("2"))
                {
                    // The detail fields have fixed widths. The issue time is 8 hex characters
                    // (today at 23:59:59 UTC+8), then MID, then the packed ID as 12 hex characters
                    // or 12 spaces, then the expiry as 8 hex characters or 8 spaces, with runs of
                    // blanks between them.
                    dPathFile += ".txt";

                    //固定
                    outData.Append("D");
                    //票卡編號
                    outData.Append(cardNo);
                    //2 byte空白
                    outData.Append(new string(' ', 4));
                    //卡片發行日
                    outData.Append(ByteArrayToHexString(GenTimesByte(DateTime.Today)));
                    //卡片訂戶代號
                    outData.Append(SystemPara.MID);
                    //50 Byte 空白
                    outData.Append(new string(' ', 50));
                    //A-C
                    if (!string.IsNullOrEmpty(SystemPara.inPerID))
                    {
                        // GetSocialSecurityCode returns six bytes, so this is 12 characters and
                        // matches the 12-space fallback. An ID with a non-digit where a number
                        // belongs throws here, and the whole write returns System_Exception.
                        outData.Append(ByteArrayToHexString(GetSocialSecurityCode(SystemPara.inPerID)));
                    }
                    else
                    {
                        outData.Append(new string(' ', 12));
                    }
                    //空白
                    outData.Append(new string(' ', 30));
                    //有效期限
                    if (SystemPara.inProfileExpireDate.Year >= 1970)
                    {
                        // An expiry that was never parsed from the A file stays at
                        // DateTime.MinValue, year 1, and takes the 8-space branch instead.
                        outData.Append(ByteArrayToHexString(GenTimesByte(SystemPara.inProfileExpireDate.Date)));
                    }
                    else
                    {
                        outData.Append(new string(' ', 8));
                    }
                    //空白
                    outData.Append(new string(' ', 148));
                }
                else
                {
                    dPathFile += "_err.txt";
                }

                // An existing file of the same name is removed first, so the file holds only this
                // run's line.
                if (File.Exists(dPathFile))
                    File.Delete(dPathFile);

                using (System.IO.StreamWriter fs = new StreamWriter(dPathFile))
                {
                    fs.WriteLine(outData.ToString());
                }

                // The trigger file is named with the same eight-character card number. It matches
                // the file GetExchangeAFile read only when MID is exactly eight characters long.
                dPathFile = SystemPara.AFilePath + cardNo + ".txt";
                if (File.Exists(dPathFile))
                    File.Delete(dPathFile);
                return 0;
            }
            catch (Exception)
            {
                return (int)SystemPara.msgCode.System_Exception;
            }
        }
        #endregion
        #region ==============  WriteLog>>Log紀錄 ==============

        /// <summary>
        /// Appends one line to logPath\yyyyMMdd.dat: time with milliseconds ～ MID ～ Success: or
        /// Fail: plus the first eight MID characters ～ pEventMsg. When ulRtn is nonzero, ".err" is
        /// added to the file name. MID must be non-null and at least eight characters, or Substring
        /// throws; exceptions are not caught here. The StreamWriter is in append mode and creates
        /// the file if it is absent.
        /// </summary>
        public static void WriteLog(string pEventMsg)
        {
            StringBuilder logMessage = new StringBuilder();
            string transFlag = string.Empty;
            string tSplit = "～";
            if (SystemPara.ulRtn.Equals(0))
            {
                transFlag = "Success:" + SystemPara.MID.Substring(0, 8);
            }
            else
            {
                transFlag = "Fail:" + SystemPara.MID.Substring(0, 8);
            }
            //時間
            logMessage.Append(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            //詳細時間
            logMessage.Append(tSplit);
            logMessage.Append(SystemPara.MID);
            logMessage.Append(tSplit);
            //交易結果
            logMessage.Append(transFlag);
            logMessage.Append(tSplit);
            //錯誤詳細碼
            logMessage.Append(pEventMsg);

            string logFilePath = SystemPara.logPath + "\\" + DateTime.Today.ToString("yyyyMMdd") + ".dat";

            if (transFlag.StartsWith("Fail:"))
            {
                logFilePath += ".err";
            }
            using (StreamWriter sw = new StreamWriter(logFilePath, true))
            {
                sw.WriteLine(logMessage.ToString());
            }
        }
        #endregion
        #region ==============  GetMessageComment >>取得Message Resx內的Comment ==============
        /// <summary>
        /// Scans the .resx file named by SystemPara.resxFilename for the first entry whose name
        /// equals msgVal and returns its comment. Returns "" when the entry is absent or has no
        /// comment. UseResXDataNodes must be set before enumerating so values come back as
        /// ResXDataNode objects that carry Comment; without it the cast below fails. The file is
        /// read again on every call.
        /// </summary>
        public static string GetMessageComment(string msgVal)
        {
            //讀取使用ResXResourceReader
            ResXResourceReader resxr = new ResXResourceReader(SystemPara.resxFilename);
            resxr.UseResXDataNodes = true;
            IDictionaryEnumerator resxn = resxr.GetEnumerator();
            while (resxn.MoveNext())
            {

                ResXDataNode node = (ResXDataNode)resxn.Value;
                //填入值
                if (node.Name.Equals(msgVal))
                {
                    // The reader is closed here because returning from inside the loop skips the
                    // Close after it.
                    resxr.Close();

                    if (string.IsNullOrEmpty(node.Comment))
                    {
                        return "";
                    }
                    else
                    {
                        return node.Comment;
                    }
                }
            }
            resxr.Close();
            return "";
        }
        #endregion

        #region ==============  m_getTicketType>>轉譯票種代碼 ==============

        /// <summary>
        /// Ticket-type names for display. Codes without a case, such as 6, give 未定義(06).
        /// </summary>
        public static string m_getTicketType(byte pCode)
        {
            switch (Convert.ToInt32(pCode))
            {
                case 1: return "敬老卡";
                case 2: return "愛心卡";
                case 3: return "愛陪卡";
                case 4: return "一般、寶貝、原民";
                case 5: return "聯名卡";
                case 7: return "數位學生證";
                case 13: return "計次折扣卡";
                default: return "未定義(" + pCode.ToString("X2") + ")";
            }
        }
        #endregion
        #region ==============  m_getAreaCode>>轉譯縣市地區代碼 ==============

        /// <summary>
        /// 轉譯縣市地區代碼
        /// </summary>
        /// <param name="pCode"></param>
        /// <returns></returns>
        public static string m_getAreaCode(byte pCode)
        {
            // Case labels are written in hex, so an area byte read from the A file as "04" shows
            // 台南市.
            switch (Convert.ToInt32(pCode))
            {
                case 0x04: return "台南市";
                case 0x23: return "台南市大專院校";
                case 0x24: return "台南市高中職(青少年優待卡)";
                case 0x25: return "台南市國中";
                case 0x26: return "台南市國小(兒童優待卡)";
                case 0x74: return "宜蘭縣";
                default: return "未定義(" + pCode.ToString("X2") + ")";
            }
        }
        #endregion
        #region ==============  m_getProfile>>轉譯使用者設定檔代碼 ==============

        /// <summary>
        /// 轉譯使用者設定檔代碼
        /// </summary>
        /// <param name="pCode"></param>
        /// <returns></returns>
        public static string m_getProfile(byte pCode)
        {
            // Profile codes 0-8 have names; anything else falls to the hex default.
            switch (Convert.ToInt32(pCode))
            {
                case 0: return "一般";
                case 1: return "兒童";
                case 2: return "學生";
                case 3: return "老人";
                case 4: return "老人2";
                case 5: return "身心障礙";
                case 6: return "愛心陪伴";
                case 7: return "高捷員工";
                case 8: return "高雄輕軌員工";
                default: return "未定義(" + pCode.ToString("X2") + ")";
            }
        }
        #endregion
        #region ==============  Convert4BytesToInt 轉換Byte[]為整數型態(Return Int32) ==============

        /// <summary>
        /// 轉換Byte[]為整數型態(Return Int32)
        /// </summary>
        /// <param name="srcData"></param>
        /// <returns></returns>
        public static int Convert4BytesToInt(byte[] srcData)
        {
            int Rtncode = 0;
            byte[] databuf = new byte[4];
            // Only the first four bytes are used, read in machine byte order: 10 27 00 00 gives
            // 10000 on little-endian hardware. An array shorter than four bytes makes Array.Copy
            // throw.
            Array.Copy(srcData, 0, databuf, 0, 4);
            Rtncode = BitConverter.ToInt32(databuf, 0);
            return Rtncode;
        }
        #endregion
        #region ==== ParseByteToInteger 將byte[]轉型成int ====

        /// <summary>
        /// Copies srcLen bytes, at most 4, starting at srcOffset into the low end of a
        /// little-endian int. A 2- or 3-byte value whose top byte is 0xFF is negative and is
        /// sign-extended; a single byte stays 0 to 255.
        /// </summary>
        public static int ParseByteToInteger(Byte[] srcByte, int srcOffset, int srcLen)
        {
            int rtnInt = 0;
            Byte[] int4Byte = new Byte[4];
            // Bytes keep their order, so srcByte[srcOffset] becomes the lowest byte. Example: FE
            // FF with srcLen 2 gives FE FF 00 00, the step below fills in FF FF, and the result is
            // -2. A single FF stays 255 because length 1 is excluded from the extension.
            for (int i = srcOffset + srcLen - 1; i >= srcOffset; i--)
            {
                int4Byte[i - srcOffset] = srcByte[i];
            }
            //如果長度是負的做進位
            if ((srcLen > 1) && (srcLen < 4) && (int4Byte[srcLen - 1] == 0xff))
            {
                for (int i = srcLen; i < 4; i++)
                {
                    int4Byte[i] = 0xff;
                }
            }
            rtnInt = BitConverter.ToInt32(int4Byte, 0);
            return rtnInt;
        }
        #endregion
        #region ==============  m_getTransactionType>>轉譯交易類型代碼 ==============

        public static string m_getTransactionType(byte pCode)
        {
            // The code is compared as two uppercase hex digits, so byte 0x3D matches "3D". An
            // unknown byte such as 0x05 returns 未定義(05).
            string rtnTransaction = pCode.ToString("X2");

            switch (rtnTransaction)
            {
                case "00":
                    return "不扣款/不扣點進場/進場";
                case "01":
                    return "電子票值扣款進站/進場";
                case "02":
                    return "電子票卡扣點進站/進場";
                case "03":
                    return "電子票卡定期票查核進站/進場";
                case "10":
                    return "不扣款/不扣點出站/出場";
                case "11":
                    return "電子票值扣款出站/出場";
                case "12":
                    return "電子票值扣點出站/出場";
                case "13":
                    return "電子票卡定期票查核出站/出場";
                case "19":
                    return "電子票值加值交易";
                case "20":
                    return "電子票值扣款交易";
                case "21":
                    return "電子票值扣點交易";
                case "22":
                    return "電子票值扣款和扣點交易";
                case "30":
                    return "現金加值";
                case "31":
                    return "金融卡轉帳加植";
                case "32":
                    return "信用卡轉帳加值";
                case "33":
                    return "記帳式加值";
                case "34":
                    return "優惠積點轉換為電子票值加值";
                case "3D":
                    return "進出碼(罰款)";
                case "40":
                    return "金融卡轉帳自動加值";
                case "41":
                    return "信用卡轉帳自動加值";
                case "42":
                    return "記帳式自動加值";
                case "50":
                    return "電子票卡購票交易";
                case "51":
                    return "電子票卡退票交易";
                case "87":
                    return "取消加值";
                case "88":
                    return "取消購貨加值";
                case "89":
                    return "退貨加值";
                case "90":
                    return "退貨加點交易";
                case "91":
                    return "退貨加值和退貨加點交易";
                case "97":
                    return "取消扣款";
                case "A0":
                    return "異常交易處理-電子票值增加";
                case "A1":
                    return "異常交易處理-電子票值減少";
                case "A2":
                    return "異常交易處理-電子票卡票點增加";
                case "A3":
                    return "異常交易處理-電子票卡票點減少";
                default:
                    return "未定義(" + rtnTransaction + ")";
            }
        }
        #endregion
        #region ==============  m_getTransactionSystem>>轉譯交易系統代碼 ==============

        /// <summary>
        /// 轉譯使用機碼
        /// </summary>
        /// <param name="pCode"></param>
        public static string m_getTransactionSystem(byte pCode)
        {
            // Uses the same hex-text matching as m_getTransactionType. 0xFF has its own entry and
            // does not fall to the default.
            string rtnTransaction = pCode.ToString("X2");
            switch (rtnTransaction)
            {
                case "00":
                    return "卡片管理系統";
                case "01":
                    return "高速公路電子收費系統";
                case "02":
                    return "台北大眾捷運系統";
                case "03":
                    return "台北聯營公車系統";
                case "04":
                    return "台北市公有路外停車場系統";
                case "05":
                    return "金門公共車船管理系統";
                case "06":
                    return "台灣鐵路客運系統";
                case "07":
                    return "台灣汽車客運系統";
                case "08":
                    return "台灣高速鐵路客運系統";
                case "09":
                    return "臺灣高速鐵路停車場系統";
                case "0A":
                    return "南臺灣交通卡系統";
                case "0B":
                    return "高雄捷運系統";
                case "0C":
                    return "高雄公車渡輪客運系統";
                case "0F":
                    return "台北市計程車收費管理系統";
                case "17":
                    return "軌道系統";
                case "23":
                    return "台中大眾捷運";
                case "31":
                    return "基隆市區公車客運系統";
                case "41":
                    return "南區路外收費停車場系統";
                case "42":
                    return "新區路外收費停車場系統";
                case "49":
                    return "中區路外收費停車場系統";
                case "4E":
                    return "路邊停車收費系統";
                case "51":
                    return "金融體系系統";
                case "A1":
                    return "小額消費通路購物暨醫院掛號系統";
                case "A2":
                    return "自行車租賃系統";
                case "A3":
                    return "離線加值系統";
                case "A4":
                    return "計程車系統";
                case "A5":
                    return "觀光景點系統";
                case "A6":
                    return "公共事業代收系統";
                case "A7":
                    return "政府繳費系統";
                case "A8":
                    return "校務系統";
                case "A9":
                    return "醫院掛號系統";
                case "AA":
                    return "台南市區公車客運系統";
                case "AF":
                    return "小額消費通路購物";
                case "B1":
                    return "大高雄國道公車客運系統";
                case "B2":
                    return "渡輪客運系統";
                case "FF":
                    return "高雄公車渡輪客運系統(無高市轉乘特別群組)*";

                default:
                    return "未定義(" + rtnTransaction + ")";
            }
        }
        #endregion
        #region ==============  cleanPathString 去除敏感字元 ==============
        /// <summary>
        /// Returns null for null or empty input, for any text containing C:\WINDOWS in any letter
        /// case, or when an exception occurs. Otherwise it returns a string of the same length in
        /// which every character cleanChar rejects is replaced by '%'. Example: "a*b.txt" gives
        /// "a%b.txt".
        /// </summary>
        public static string cleanPathString(string str)
        {
            try
            {
                string newString = "";
                if (String.IsNullOrEmpty(str))
                {
                    return null;
                }
                else
                {
                    if (str.ToUpper().Contains("C:\\WINDOWS"))
                    {
                        return null;
                    }
                    else
                    {
                        char[] chars = str.ToCharArray(0, str.Length);
                        foreach (char aChar in chars)
                        {
                            newString += cleanChar(aChar);
                        }

                        return newString;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps ASCII digits and letters (code points 48-57, 65-90 and 97-122) and the characters
        /// / . - _ space \ : unchanged. Everything else, including non-ASCII letters, maps to '%'.
        /// </summary>
        private static char cleanChar(char aChar)
        {
            //0 - 9
            for (int i = 48; i < 58; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }
            //A - Z
            for (int i = 65; i < 91; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }
            //a - z
            for (int i = 97; i < 123; ++i)
            {
                if (aChar == i)
                {
                    return (char)i;
                }
            }
            //其他合法字元
            switch (aChar)
            {
                case '/': return '/';
                case '.': return '.';
                case '-': return '-';
                case '_': return '_';
                case ' ': return ' ';
                case '\\': return '\\';
                case ':': return ':';
            }
            return '%';
        }
        #endregion
        #endregion
    }
}
