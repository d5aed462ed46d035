/*
 * Runs one card job chosen by the first argument. It connects the reader, initializes the SAM and
 * then processes the card, each step running only when the one before left SystemPara.ulRtn at 0,
 * and any exception in that chain becomes System_Exception. For command "2" the B file is written
 * afterwards even when an earlier step failed, and a nonzero result from that write replaces the
 * run's code. The final code is turned into a message through its enum name, shown on the display
 * and the console, and logged only when a card number was read. A successful "1" also prints the
 * card's fields.
 */
using System;
using System.Configuration;
using talraVex.Class;

namespace talraVex
{
    class Program
    {
        /// <summary>
        /// talraVex 1 reads the card on the reader; talraVex 2 issues/exchanges it from its A file
        /// and writes the B file. The exit code is the msgCode of the run.
        /// </summary>
        static int Main(string[] args)
        {
            // With no argument cmdType is null, so neither the B file write nor the card printout
            // below runs.
            string cmdType = args.Length > 0 ? args[0] : null;
            try
            {
                // SystemPara is static and shared by every helper, so the command type, paths and
                // return code are set here before any reader call.
                SystemPara.inCmdType = cmdType;
                SystemPara.AFilePath = SysUtility.cleanPathString(ConfigurationManager.AppSettings["AFilePath"]);
                SystemPara.BFilePath = SysUtility.cleanPathString(ConfigurationManager.AppSettings["BFilePath"]);
                SystemPara.logPath = SysUtility.cleanPathString(ConfigurationManager.AppSettings["logPath"]);

                SystemPara.ulRtn = RWUtility.ReaderQ3KConn();
                if (SystemPara.ulRtn == 0)
                    SystemPara.ulRtn = RWUtility.Q3KSAMInit();
                if (SystemPara.ulRtn == 0)
                    SystemPara.ulRtn = RWUtility.ExcuteCardData();
            }
            catch (Exception)
            {
                // Catching everything lets the reporting below still run. The exception detail is
                // dropped and only the code survives.
                SystemPara.ulRtn = (int)SystemPara.msgCode.System_Exception;
            }

            if (cmdType == "2")
            {
                // This sits outside the "ulRtn == 0" chain, so failed exchange runs also produce a
                // B file; the tests expect a <card>_err.txt or NoFileEx_err.txt there.
                int bRtn = SysUtility.WriteExchangeBFile();
                if (bRtn != 0)
                    SystemPara.ulRtn = bRtn;
            }

            //結果訊息
            string message = SysUtility.GetMessageComment(((SystemPara.msgCode)SystemPara.ulRtn).ToString());
            // For example, a run that stops at the first SAM step prints "-2 " followed by its
            // message, which is what the SAM-failure tests search for.
            string result = SystemPara.ulRtn + " " + message;
            RWUtility.Display_Show(message, true, 0, 0);
            Console.WriteLine(result);
            // Runs that never set a card number write no log line.
            if (!string.IsNullOrEmpty(SystemPara.MID))
                SysUtility.WriteLog(result);

            //讀卡結果
            if (SystemPara.ulRtn == 0 && cmdType == "1")
            {
                Console.WriteLine("卡號：" + SystemPara.MID);
                Console.WriteLine("票種：" + SysUtility.m_getTicketType(SystemPara.inTicketType));
                Console.WriteLine("地區：" + SysUtility.m_getAreaCode(SystemPara.inAreaCode));
                Console.WriteLine("發行狀態：" + SystemPara.IssueStatus);
                Console.WriteLine("身分別：" + SystemPara.Profile);
                Console.WriteLine("有效期限：" + SystemPara.inProfileExpireDate.ToString("yyyy/MM/dd"));
                Console.WriteLine("身分證字號：" + SystemPara.inPerID);
                Console.WriteLine("認證碼：" + SystemPara.inVeriCode);
                Console.WriteLine("餘額：" + SystemPara.EV);
                Console.WriteLine("備份餘額：" + SystemPara.BEV);
                Console.WriteLine("最後加值：" + string.Join(" ", SystemPara.add_trano, SystemPara.add_date, SystemPara.add_type,
                    SystemPara.add_money, SystemPara.add_moneyleft, SystemPara.add_sys, SystemPara.add_mcno, SystemPara.add_loc));
                // The trad_* lists are parallel and indexed by trad_trano's count, so each of the
                // others must hold at least as many entries.
                for (int i = 0; i < SystemPara.trad_trano.Count; i++)
                {
                    Console.WriteLine("交易紀錄：" + string.Join(" ", SystemPara.trad_trano[i], SystemPara.trad_date[i], SystemPara.trad_type[i],
                        SystemPara.trad_money[i], SystemPara.trad_moneyleft[i], SystemPara.trad_sys[i], SystemPara.trad_mcno[i], SystemPara.trad_loc[i]));
                }
            }
            // Negative codes are returned as they are; on Unix the caller sees them modulo 256.
            return SystemPara.ulRtn;
        }
    }
}
