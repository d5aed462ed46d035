/*
 * Static state shared across one run, read and written directly by SysUtility's helpers: the
 * result code, card identifier, paths, buffers and the fields parsed from the A trigger file.
 * GetExchangeAFile fills the in* fields, and WriteExchangeBFile and WriteLog read them together
 * with ulRtn and MID. Values persist across calls until they are overwritten.
 */
using System;
using System.Collections;

namespace talraVex.Class
{
    class SystemPara
    {
        /// <summary>
        /// Relative path, resolved against the current working directory when GetMessageComment
        /// opens it.
        /// </summary>
        public const string resxFilename = ".\\Message.resx";
        public static int hHandle = 0;
        public static byte bSocket = 0x01;

        /// <summary>
        /// 0 means success. WriteLog and WriteExchangeBFile test only for zero when choosing
        /// Success or Fail, the .txt or _err.txt name and the result text.
        /// </summary>
        public static int ulRtn = 0;
        /// <summary>
        /// File names and log lines use its first eight characters, so it must hold at least eight
        /// before WriteLog runs.
        /// </summary>
        public static string MID = null;
        public static string IssueStatus = null;
        public static byte[] csn = new byte[4];
        public static byte[] MS_SKey = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        public static byte[] ByteSSAM_ICC_Key = new byte[8];
        public static byte[] baRndCode = new byte[4];
        public static string logPath = null;
        public static string Version = null;

        public static byte[] sendAPDUCmd = new byte[256];
        public static int uiSLen = 0;
        public static byte[] baRspAPDU = new byte[256];
        public static int uiRLen = 0;
        public static byte[] SW = new byte[2];
        public static byte[] SXB0Data = new byte[16];
        public static byte[] SXB1Data = new byte[16];
        public static byte[] SXB2Data = new byte[16];
        public static int EV = 0;
        public static int BEV = 0;

        //AB檔
        public static string AFilePath = null;
        public static string BFilePath = null;
        /// <summary>
        /// Set from the first character of the A file. WriteExchangeBFile writes a detail record
        /// only when it is "2".
        /// </summary>
        public static string inCmdType = null;
        public static bool inUIFlag;
        public static byte inAreaCode;
        /// <summary>
        /// Parsed from two hex characters of the A file; m_genIssueStatus maps it to an issue
        /// status.
        /// </summary>
        public static byte inTicketType;
        public static string inPerID;
        public static string inVeriCode;
        /// <summary>
        /// Stays at DateTime.MinValue when the A-file date does not parse, which WriteExchangeBFile
        /// treats as no expiry.
        /// </summary>
        public static DateTime inProfileExpireDate;
        public static String Profile;

        public static ArrayList trad_trano = new ArrayList();
        public static ArrayList trad_date = new ArrayList();
        public static ArrayList trad_type = new ArrayList();
        public static ArrayList trad_money = new ArrayList();
        public static ArrayList trad_moneyleft = new ArrayList();
        public static ArrayList trad_sys = new ArrayList();
        public static ArrayList trad_mcno = new ArrayList();
        public static ArrayList trad_loc = new ArrayList();
        public static string add_trano = null;
        public static string add_date = null;
        public static string add_type = null;
        public static string add_money = null;
        public static string add_moneyleft = null;
        public static string add_sys = null;
        public static string add_mcno = null;
        public static string add_loc = null;

        /// <summary>
        /// Result codes returned by the helpers. Each name is the entry of Message.resx that holds
        /// the code's message.
        /// </summary>
        public enum msgCode
        {
            NO_ERR = 0,
            SAM_MODULE_POWER_ON_ERR = -1,
            SELECT_AID_ERR = -2,
            GET_DATA_ERR = -3,
            GET_RANDOM_ERR = -4,
            RESET_ERR = -5,
            GET_SESSION_KEY_ERR = -6,
            POLLING_NO_CARD = -7,
            GET_MIFAREKEY_ERR = -8,
            MIFARE_LOADKEY_ERR = -9,
            MIFARE_AUTH_ERR = -10,
            MIFARE_READBLOCK_ERR = -11,
            MIFARE_WRITEBLOCK_ERR = -12,
            MIFARE_AreaCode_ERR = -13,
            MIFARE_CardType_ERR = -14,
            File_Input_ERR = -15,
            File_NoExist_ERR = -16,
            MIFARE_ProfExpiryDate_Null = -17,
            MIFARE_MID_A_B = -18,
            MIFARE_IssueStatus_ERR = -19,
            MIFARE_IssueStatus_ERR_Already_Open = -20,
            System_Exception = -98
        }
    }
}
