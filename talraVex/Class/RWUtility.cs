/*
 * Drives a USB card reader through the native EZPROXAPI.dll. It opens the reader, runs a challenge
 * exchange with the SAM in socket SystemPara.bSocket to derive a session key, and then reads
 * Mifare sectors on a contactless card, also writing some blocks when SystemPara.inCmdType is "2".
 * All state is shared through static SystemPara fields: the handle, the APDU send and response
 * buffers, the status word SW, MS_SKey, and the SXB0Data–SXB2Data block buffers that every sector
 * read overwrites. Calls must run in order: ReaderQ3KConn sets the handle, Q3KSAMInit sets
 * MS_SKey, and ExcuteCardData then uses that key through GetNPutKey and GetMifareKey to get each
 * card's sector keys. Failures return SystemPara.msgCode values cast to int, and 0 means success.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;


namespace talraVex.Class
{
  /// <summary>
  /// Every method is static and reads or writes SystemPara, so calls are not independent and two
  /// callers at once would share the same buffers and handle.
  /// </summary>
  class RWUtility
  {

    /// <summary>
    /// Each entry point below takes the handle filled in by CAS_OpenUSB. Arrays are passed as ref
    /// to element 0, so the native side gets the start of the buffer and may fill the bytes after
    /// it; the caller must size the array.
    /// </summary>
    [DllImport(".\\EZPROXAPI.dll")]
    public static extern int CAS_GetCommunicationMode();

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern void CAS_SetCommunicationMode(Byte bType);

    /// <summary>
    /// The handle is written back through the ref argument; 0 means success here, as every caller
    /// in this class assumes.
    /// </summary>
    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_OpenUSB(ref Int32 hHandle);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_CloseUSB(Int32 hHandle);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_ICCInitial(Int32 hHandle);                 // ICC Set Initial

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_ICCheckInsert(Int32 hHandle, Byte bSocketID);   // ICC Card Insert

    /// <summary>
    /// uiRLen receives the response length; the response holds any data bytes followed by the two
    /// status bytes that callers copy into SystemPara.SW.
    /// </summary>
    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_ICCSendAPDU(Int32 hHandle, Byte bSocketID, ref Byte baAPDU, Int32 uiSLen, ref Byte baRBuf, ref Int32 uiRLen);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_ICCPowerOn(Int32 hHandle, Byte bSocketID, Byte bVoltage, Byte bEMV, Byte bPTS, Byte bIFSD, ref Byte baATR, ref Int32 uiRLen);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_ICCPowerOff(Int32 hHandle, Byte bSocketID);

    /// <summary>
    /// Fills ATQA, SAK, the CSN length and the CSN itself; ExcuteCardData keeps only the first four
    /// CSN bytes.
    /// </summary>
    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_TypeA_ActiveIdle(Int32 hHandle, Byte bBaudRate, ref Byte baATQA, ref Byte bSAK, ref Byte bCSN_Length, ref Byte baCSN);

    /// <summary>
    /// Authenticates one block with whichever key CAS_MifareLoadKey last loaded, using bKeyType to
    /// choose key A or B.
    /// </summary>
    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_MifareAuth(Int32 hHandle, Byte bKeyType, Byte bNBlock, ref Byte baCSN);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_MifareLoadKey(Int32 hHandle, ref Byte baKey);  // Mifare Load key 

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_MifareReadBlock(Int32 hHandle, Byte bNBlock, ref Byte baData);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_MifareWriteBlock(Int32 hHandle, Byte bNBlock, ref Byte baData);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_SetLED(Int32 hHandle, Byte bIndex, Byte bOnOff);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_SetLEDTwinkle(Int32 hHandle, Byte bIndex, Byte bOnOff, Byte bBackLight, Byte bBuzzer, UInt16 usFreq, UInt16 usDuration, ref Byte baMsgBuf, UInt32 uiSLen);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_Display(Int32 hHandle, Byte bFlag, Byte bX, Byte bY, ref Byte baMsgBuf, Int32 uiSLen);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_SetLCDBackLight(Int32 hHandle, Byte bOnOff);

    [DllImport(".\\EZPROXAPI.dll")]
    public static extern Int32 CAS_SwitchToAdministrativeMode(Int32 hHandle, Byte bMode, ref Byte baBuf);

    /// <summary>
    /// Reopens the reader and returns 0 on success or -1 if the open fails. It leaves the new
    /// handle in SystemPara.hHandle for every later call.
    /// </summary>
    public static int ReaderQ3KConn()
    {
      int dwResult;

      // An earlier session is closed first; any exception is swallowed and its result code is
      // overwritten below, so a stale or zero handle does not block the open.
      try
      {
        dwResult = CAS_CloseUSB(SystemPara.hHandle);
      }
      catch
      {
        // Do Nothing.
      }
      
      dwResult = CAS_OpenUSB(ref SystemPara.hHandle);
      if (dwResult != 0)
      {
        return (-1);
      }

      // LED 1 on and LED 4 off mark a connected reader; these two results are not checked and do
      // not affect the return value.
      LED_OnOff(1,true);
      LED_OnOff(4,false);
      
      return (0);
    }

    /// <summary>
    /// Encodes the text as Big5 and sends it to the reader display at the given position, returning
    /// the native result code.
    /// </summary>
    public static int Display_Show(string Message, Boolean ClearScreen, byte row, byte col)
    {
      System.Text.Encoding big5 = System.Text.Encoding.GetEncoding("big5");
      byte[] messageBuffer = big5.GetBytes(Message);

      byte flag = 0;
      // The length is taken before the resize, so the extra zero byte is never counted: an empty
      // message sends length 0.
      Int32 msgBufferLenth = messageBuffer.Length;
      Array.Resize(ref messageBuffer, msgBufferLenth + 1); // 空訊息(只清畫面)時也有 messageBuffer[0] 可傳

      
      if (ClearScreen)
      {
        flag = 0x01; //  Clear Screen, Last Line Clear and asterisk display
      }
      else
      {
        flag = 0x00;
      }

      // col is passed as the X argument and row as the Y argument, the reverse of this method's
      // parameter order.
      return CAS_Display(SystemPara.hHandle, flag, col, row, ref messageBuffer[0], msgBufferLenth);

    }

    /// <summary>
    /// Authenticates with the SAM in four APDU exchanges and ends by setting SystemPara.MS_SKey.
    /// Each step rewrites SystemPara.sendAPDUCmd and returns its own msgCode on failure, so a
    /// failure stops the sequence before MS_SKey changes.
    /// </summary>
    public static int Q3KSAMInit()
    {
      int dwResult;
      Byte[] baATR = new Byte[40];
      int iLen = 0;
      Byte[] szRnd_t = new Byte[8];
      Byte[] rndCipher = new Byte[16];

      // Fixed 16-byte key, used in step 1-3 and again to build rndR_t for the final session key.
      Byte[] A3_KeyMS = new Byte[16] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 
                                             0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };

      Byte[] rndCipher_t = new Byte[16];
      Byte[] ciphERND_ICC = new Byte[8];

      Byte[] ciphERND_ICC_t = new Byte[8];
      Byte[] rndR_t = new Byte[8];


      Byte[] rnd_plaintext = new Byte[8];



      //-----------------------------------------------
      //              ADF-519
      //-----------------------------------------------

      dwResult = CAS_ICCPowerOn(SystemPara.hHandle, SystemPara.bSocket, 02, 0x00, 0x00, 0, ref baATR[0], ref iLen);
      // If the SAM cannot be powered on, the method returns before any APDU is sent.
      if (dwResult != 0)
      {
        return (int)SystemPara.msgCode.SAM_MODULE_POWER_ON_ERR;
      }
      //--------------------------------------------
      //   Step 1-1: Select File(ADF-519)
      //-------------------------------------------
      SystemPara.uiSLen = 17;
      // A 5-byte header whose last byte, 0x0C, announces 12 data bytes at offsets 5 to 16, giving
      // the 17 bytes set in uiSLen.
      SystemPara.sendAPDUCmd[0] = 0x00;
      SystemPara.sendAPDUCmd[1] = 0xA4;
      SystemPara.sendAPDUCmd[2] = 0x04;
      SystemPara.sendAPDUCmd[3] = 0x00;
      SystemPara.sendAPDUCmd[4] = 0x0C;
      SystemPara.sendAPDUCmd[5] = 0xA0;
      SystemPara.sendAPDUCmd[6] = 0x00;
      SystemPara.sendAPDUCmd[7] = 0x00;
      SystemPara.sendAPDUCmd[8] = 0x02;
      SystemPara.sendAPDUCmd[9] = 0x83;
      SystemPara.sendAPDUCmd[10] = 0x00;
      SystemPara.sendAPDUCmd[11] = 0x00;
      SystemPara.sendAPDUCmd[12] = 0x08;
      SystemPara.sendAPDUCmd[13] = 0x12;
      SystemPara.sendAPDUCmd[14] = 0x01;
      SystemPara.sendAPDUCmd[15] = 0x07;
      SystemPara.sendAPDUCmd[16] = 0x00;

      dwResult = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0], SystemPara.uiSLen, ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      // Selecting returns no data, so the status word sits at offsets 0 and 1, and 0x90 0x00 is
      // the standard success status.
      Array.Copy(SystemPara.baRspAPDU, 0, SystemPara.SW, 0, 2);
      if (dwResult != 0 || SystemPara.SW[0] != 0x90 || SystemPara.SW[1] != 0x00)
      {
        return (int)SystemPara.msgCode.SELECT_AID_ERR;
      }

      //-------------------------------------------------------
      //  Step 1-2: get Random Number 
      //------------------------------------------------------- 

      Array.Clear(SystemPara.sendAPDUCmd, 0, 256);
      // A 5-byte command whose last byte asks for 8 bytes; the reply is those 8 random bytes
      // followed by the status at offsets 8 and 9.
      SystemPara.sendAPDUCmd[0] = 0xA4;
      SystemPara.sendAPDUCmd[1] = 0x18;
      SystemPara.sendAPDUCmd[2] = 0x01;
      SystemPara.sendAPDUCmd[3] = 0x00;
      SystemPara.sendAPDUCmd[4] = 0x08;
      SystemPara.uiSLen = 5;

      
      dwResult = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0],
                                                   SystemPara.uiSLen, ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      Array.Clear(SystemPara.SW, 0, 2);
      Array.Copy(SystemPara.baRspAPDU, szRnd_t, 8);
      Array.Copy(SystemPara.baRspAPDU, 8, SystemPara.SW, 0, 2);
      if (dwResult != 0)
      {
        return (int)SystemPara.msgCode.GET_DATA_ERR;
      }



      //--------------------------------------------
      // Step 1-3: encrypt random  
      //--------------------------------------------
      Array.Copy(szRnd_t, rndCipher, 8);


      // rndCipher is 16 bytes and only the first 8 hold the random value, so bytes 8 to 15 stay
      // zero when it is passed with A3_KeyMS and ByteSSAM_ICC_Key to EncryptTripleDesCbcMode,
      // which writes rndCipher_t.
      SecurityDll.SecurityClass sc = new SecurityDll.SecurityClass();
      sc.EncryptTripleDesCbcMode(ref rndCipher_t, rndCipher, A3_KeyMS, SystemPara.ByteSSAM_ICC_Key);



      //--------------------------------------------
      // Step 2: Authenticate IC
      //--------------------------------------------
      Array.Clear(SystemPara.sendAPDUCmd, 0, 256);
      // Asks for 8 bytes, which come back as ciphERND_ICC_t before the status at offsets 8 and 9.
      SystemPara.sendAPDUCmd[0] = 0xA4;
      SystemPara.sendAPDUCmd[1] = 0x0A;
      SystemPara.sendAPDUCmd[2] = 0x00;
      SystemPara.sendAPDUCmd[3] = 0x00;
      SystemPara.sendAPDUCmd[4] = 0x08;
      SystemPara.uiSLen = 5;

      dwResult = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0], SystemPara.uiSLen, ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      Array.Clear(SystemPara.SW, 0, 2);
      Array.Copy(SystemPara.baRspAPDU, ciphERND_ICC_t, 8);
      Array.Copy(SystemPara.baRspAPDU, 8, SystemPara.SW, 0, 2);
      if (dwResult != 0 || SystemPara.SW[0] != 0x90 || SystemPara.SW[1] != 0x00)
      {
        return (int)SystemPara.msgCode.GET_RANDOM_ERR;
      }
      // rndCipher_t from step 1-3 is passed as the last argument and also receives this call's
      // output, so its earlier value is lost after this line.
      sc.EncryptTripleDesEcbMode(ref rndCipher_t, ciphERND_ICC_t, rndCipher_t);


      // Only bytes 2 to 5 are kept: if rndCipher_t starts 10 11 12 13 14 15, baRndCode becomes 12
      // 13 14 15.
      Array.Copy(rndCipher_t, 2, SystemPara.baRndCode, 0, 4);

      //--------------------------------------------
      // Step 3:  
      //--------------------------------------------
      Array.Clear(SystemPara.sendAPDUCmd, 0, 256);
      // The byte 0x18 announces 24 data bytes: 12 zeros at offsets 5 to 16, baRndCode at 17 to 20
      // and 8 zeros at 21 to 28, so 5 + 24 gives the 29 bytes in uiSLen.
      SystemPara.sendAPDUCmd[0] = 0xA4;
      SystemPara.sendAPDUCmd[1] = 0x01;
      SystemPara.sendAPDUCmd[2] = 0x00;
      SystemPara.sendAPDUCmd[3] = 0x00;
      SystemPara.sendAPDUCmd[4] = 0x18;
      for (int i = 0; i < 12; i++)
      {
        SystemPara.sendAPDUCmd[i + 5] = 0x00;
      }
      for (int i = 0; i < 4; i++)
      {
        SystemPara.sendAPDUCmd[i + 17] = SystemPara.baRndCode[i];
      }
      for (int i = 0; i < 8; i++)
      {
        SystemPara.sendAPDUCmd[i + 21] = 0x00;
      }


      SystemPara.uiSLen = 29;

      dwResult = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0],
                                 SystemPara.uiSLen, ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      Array.Clear(SystemPara.SW, 0, 2);
      // The status is taken from offsets 8 and 9 of the response buffer.
      Array.Copy(SystemPara.baRspAPDU, 8, SystemPara.SW, 0, 2);
      if (dwResult != 0 || SystemPara.SW[0] != 0x90 || SystemPara.SW[1] != 0x00)
      {
        return (int)SystemPara.msgCode.RESET_ERR;
      }

      //--------------------------------------------
      // Step 4: Get random from rcv of ICC
      //--------------------------------------------
      GenRandom(ref rnd_plaintext, 8);


      Array.Clear(SystemPara.sendAPDUCmd, 0, 256);
      // The 8 random bytes go to offsets 5 to 12, and the trailing 0x08 at 13 asks for 8 reply
      // bytes, for 14 bytes in all.
      SystemPara.sendAPDUCmd[0] = 0xA4;
      SystemPara.sendAPDUCmd[1] = 0x02;
      SystemPara.sendAPDUCmd[2] = 0x00;
      SystemPara.sendAPDUCmd[3] = 0x00;
      SystemPara.sendAPDUCmd[4] = 0x08;
      for (int i = 0; i < 8; i++)
      {
        SystemPara.sendAPDUCmd[i + 5] = rnd_plaintext[i];
      }
      SystemPara.sendAPDUCmd[13] = 0x08;


      SystemPara.uiSLen = 14;
      

      dwResult = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0],
                  SystemPara.uiSLen, ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      Array.Clear(SystemPara.SW, 0, 2);
      // The 8 reply bytes become ciphERND_ICC, which feeds the final key step together with
      // rndR_t.
      Array.Copy(SystemPara.baRspAPDU, ciphERND_ICC, 8);
      Array.Copy(SystemPara.baRspAPDU, 8, SystemPara.SW, 0, 2);
      if (dwResult != 0 || SystemPara.SW[0] != 0x90 || SystemPara.SW[1] != 0x00)
      {
        return (int)SystemPara.msgCode.GET_SESSION_KEY_ERR;
      }


      // loading master key to three location to decipher
      sc.EncryptTripleDesEcbMode(ref rndR_t, rnd_plaintext, A3_KeyMS);
      // get master session key
      sc.EncryptDesEcbMode(ref SystemPara.MS_SKey, ciphERND_ICC, rndR_t);

      // Reaching here leaves MS_SKey set. GetMifareKey depends on it, so ExcuteCardData must only
      // follow a successful call.
      return (0);
    }


    /// <summary>
    /// Maps LED numbers 1 to 4 onto the reader's index values 1, 2, 4 and 8, passing the same value
    /// to switch the LED on or 0 to switch it off. For example, LED 3 on calls CAS_SetLED with 4
    /// and 4, and any other number returns -1 without calling the reader.
    /// </summary>
    public static int LED_OnOff(int LED_Number, Boolean On)
    {
      switch (LED_Number)
      {
        case 1:
        case 2:
          if (On) return CAS_SetLED(SystemPara.hHandle, (byte)LED_Number, (byte)LED_Number);
          else return CAS_SetLED(SystemPara.hHandle, (byte)LED_Number, 0x00);
        case 3:
          if (On) return CAS_SetLED(SystemPara.hHandle, 0x04, 0x04);
          else return CAS_SetLED(SystemPara.hHandle, 0x04, 0);
        case 4:
          if (On) return CAS_SetLED(SystemPara.hHandle, 0x08, 0x08);
          else return CAS_SetLED(SystemPara.hHandle, 0x08, 0);
        default:
          return (-1);
      }
    }


    /// <summary>
    /// Detects a card, derives its sector keys, checks or updates its sectors, and fills SystemPara
    /// fields. Command type "2" checks the card's status, ticket type and area code and writes
    /// blocks 4 and 24. Command type "1" also reads the value sector and two record sectors. Any
    /// other type only reads sectors 0, 7, 1 and 6. Each AuthNReadSector call overwrites
    /// SXB0Data–SXB2Data, so every field is parsed right after the read that loaded it.
    /// </summary>
    public static Int32 ExcuteCardData()
    {
      Int32 idx = 0;
      Int32 ret = 0;
      // 0x60 and 0x61 are the Mifare authentication codes for key A and key B, passed unchanged to
      // CAS_MifareAuth.
      Byte bKeyTypeA = 0x60;
      Byte bKeyTypeB = 0x61;
      // Receives three 6-byte keys (18 bytes) from GetMifareKey.
      Byte[] key3Buf = new byte[18];
      Byte[] rData = new Byte[16];
      Byte[] bATQA = new Byte[2];
      Byte bSAK = 0;
      Byte bCSN_Length = 0;

      Byte[] baCSN = new Byte[20];
      // keyList serves only as the scratch buffer where AuthNReadSector builds the 12-byte key for
      // each load.
      Byte[] keyList = new Byte[256];
      // GetNPutKey fills only rows 0 to 7, and the row number is the sector number.
      Byte[,] keyBuf = new Byte[16, 6];
      Byte[] keyMapList = new Byte[256];


      //-------------------------------------------------------
      //  Step 2-1.0: Card Initial
      //-------------------------------------------------------
      for (idx = 0; idx < 3; idx++)
      {
        // Polls up to three times; ret keeps the last result, so the error is returned only if all
        // three polls fail.
        ret = CAS_TypeA_ActiveIdle(SystemPara.hHandle, 0, ref bATQA[0], ref bSAK, ref bCSN_Length, ref baCSN[0]);
        if (ret == 0)
        {
          break;
        }
      }
      if (ret != 0)
      {
        return (int)SystemPara.msgCode.POLLING_NO_CARD;
      }
      // Only the first four CSN bytes are kept, and MID becomes their hex with no dashes, for
      // example 12-AB-00-7F becomes "12AB007F".
      Array.Copy(baCSN, 0, SystemPara.csn, 0, 4);
      SystemPara.MID = BitConverter.ToString(SystemPara.csn).Replace("-", "");

      //-------------------------------------------------------
      //  Step 2-2.0: Get Key and key list
      //-------------------------------------------------------
      ret = GetNPutKey(key3Buf, keyMapList, ref keyBuf);
      if (ret != 0)
      {
        return ret;
      }

      //-------------------------------------------------------
      //  Step 2-2.1: Check card tag
      //-------------------------------------------------------
      if (SystemPara.inCmdType.Equals("2"))
      {
        // Before anything is written, sector 1 is read with key B so that an already initialised
        // or personalised card is rejected.
        SystemPara.ulRtn = AuthNReadSector(1, 1, keyList, keyBuf, bKeyTypeB, baCSN, rData);
        if (SystemPara.ulRtn != 0)
        {
          return SystemPara.ulRtn;
        }
        SystemPara.IssueStatus = SysUtility.m_getIssueStatus(SystemPara.SXB0Data[14]);
        if (SystemPara.IssueStatus.Equals("已初始化") || SystemPara.IssueStatus.Equals("已個人化"))
        {
          return (int)SystemPara.msgCode.MIFARE_IssueStatus_ERR_Already_Open;
        }


        SystemPara.ulRtn = SysUtility.GetExchangeAFile();
        if (SystemPara.ulRtn != 0)
        {
          return SystemPara.ulRtn;
        }
      }

      //-------------------------------------------------------
      //  Step 2-2.2: Get Sextxx block info.(Sect 0 is UID, Sect 7 is card type)
      //-------------------------------------------------------
      SystemPara.ulRtn = AuthNReadSector(0, 1, keyList, keyBuf, bKeyTypeB, baCSN, rData);
      if (SystemPara.ulRtn != 0)
      {
        return SystemPara.ulRtn;
      }

      // MID is replaced by the 32-hex-character form of sector 0 block 0, so the CSN-based value
      // from above does not survive.
      SystemPara.MID = SysUtility.ByteArrayToHexString(SystemPara.SXB0Data);

      // Sector 7 is read with key A; byte 0 of its first block is the ticket type and byte 3 is
      // the area code.
      SystemPara.ulRtn = AuthNReadSector(7, 1, keyList, keyBuf, bKeyTypeA, baCSN, rData);
      if (SystemPara.ulRtn != 0)
      {
        return SystemPara.ulRtn;
      }

      if (SystemPara.inCmdType.Equals("2"))
      {
        if (!SystemPara.inTicketType.Equals(SystemPara.SXB0Data[0]))
        {
          return (int)SystemPara.msgCode.MIFARE_CardType_ERR;
        }
        if (!SystemPara.inAreaCode.Equals(SystemPara.SXB0Data[3]))
        {
          return (int)SystemPara.msgCode.MIFARE_AreaCode_ERR;
        }
      }
      else
      {
        // For other command types the card's own values are adopted, so later steps see what the
        // card holds.
        SystemPara.inTicketType = SystemPara.SXB0Data[0];
        SystemPara.inAreaCode = SystemPara.SXB0Data[3];
      }

		//-------------------------------------------------------
		//  Step 2-2.3: Get Sextxx block info.  ***UPDATE***
		//   if IC status not (abolished, uninitialized, undefined), 
		//    return -19;
		//-------------------------------------------------------
		SystemPara.ulRtn = AuthNReadSector(1, 1, keyList, keyBuf, bKeyTypeB, baCSN, rData);
		if (SystemPara.ulRtn != 0)
		{
			return SystemPara.ulRtn;
		}



		// Byte 14 of sector 1 block 0 holds the issue status.
		SystemPara.IssueStatus = SysUtility.m_getIssueStatus((SystemPara.SXB0Data[14]));

		if (SystemPara.inCmdType.Equals("2"))
		{
			// Only a deactivated, uninitialised or undefined status may be rewritten; every other
			// status ends the call with MIFARE_IssueStatus_ERR.
			if( SystemPara.IssueStatus.Equals("已停用") ||
				SystemPara.IssueStatus.Equals("未初始化") ||
				SystemPara.IssueStatus.StartsWith("未定義") 
			)
			{
				// Block 4 is the first block of sector 1, and writing it works because the read
				// just above authenticated that sector. The check code is recomputed after byte 14
				// changes, and the status is then re-read from the new byte.
				SystemPara.SXB0Data[14] = SysUtility.m_genIssueStatus();
				SysUtility.SetS1B0CheckCode(ref SystemPara.SXB0Data);
				SystemPara.ulRtn = CAS_MifareWriteBlock(SystemPara.hHandle, 4, ref SystemPara.SXB0Data[0]);
				if (SystemPara.ulRtn != 0)
				{
					return (int)SystemPara.msgCode.MIFARE_WRITEBLOCK_ERR;
				}
				SystemPara.IssueStatus = SysUtility.m_getIssueStatus((SystemPara.SXB0Data[14]));
			}
			else
			{
				return (int)SystemPara.msgCode.MIFARE_IssueStatus_ERR;
			}
        }

      // Sector 6 is read with key B. Block 24 is its first block (6 × 4), so the write below
      // relies on this authentication.
      SystemPara.ulRtn = AuthNReadSector(6, 1, keyList, keyBuf, bKeyTypeB, baCSN, rData);
      if (SystemPara.ulRtn != 0)
      {
        return SystemPara.ulRtn;
      }

      if (SystemPara.inCmdType.Equals("2"))
      {
        // Dates before 1970 are not written, which leaves bytes 1 to 4 as the card had them.
        if (SystemPara.inProfileExpireDate.Year >= 1970)
        {
          Array.Copy(SysUtility.GenTimesByte(SystemPara.inProfileExpireDate), 0, SystemPara.SXB0Data, 1, 4);
          // The in-memory date moves to the last second of the same day, so a midnight value
          // becomes 23:59:59.
          SystemPara.inProfileExpireDate = SystemPara.inProfileExpireDate.AddDays(1).AddSeconds(-1);
        }

        // Bytes 5 to 10 hold the encoded personal ID and bytes 14 to 15 the verification code; an
        // empty input leaves those card bytes unchanged.
        if (!string.IsNullOrEmpty(SystemPara.inPerID))
        {
          Array.Copy(SysUtility.GetSocialSecurityCode(SystemPara.inPerID), 0, SystemPara.SXB0Data, 5, 6);
        }

        if (!string.IsNullOrEmpty(SystemPara.inVeriCode))
        {
          Array.Copy(SysUtility.HexStringToByteArray(SystemPara.inVeriCode), 0, SystemPara.SXB0Data, 14, 2);
        }
        SystemPara.ulRtn = CAS_MifareWriteBlock(SystemPara.hHandle, 24, ref SystemPara.SXB0Data[0]);
        if (SystemPara.ulRtn != 0)
        {
          return (int)SystemPara.msgCode.MIFARE_WRITEBLOCK_ERR;
        }
      }
      else
      {
        // The read path parses the same offsets the write path fills: time at 1, personal ID at 5
        // to 10, verification code at 14 to 15.
        SystemPara.inProfileExpireDate = DateTime.ParseExact(SysUtility.ParseUnixTimeToString(SystemPara.SXB0Data, 1), "yyyy/MM/dd HH:mm:ss", null);
        Byte[] baPerID = new Byte[6];
        Array.Copy(SystemPara.SXB0Data, 5, baPerID, 0, 6);
        SystemPara.inPerID = SysUtility.BindSocialSecurityCode(baPerID);

        Byte[] baVeriCode = new Byte[2];
        Array.Copy(SystemPara.SXB0Data, 14, baVeriCode, 0, 2);
        SystemPara.inVeriCode = SysUtility.BindVeriCode(baVeriCode);
      }

      // SXB0Data still holds sector 6 block 0 here, so the profile comes from its byte 0.
      SystemPara.Profile = SysUtility.m_getProfile(SystemPara.SXB0Data[0]);

      //-------------------------------------------------------
      //  Step 2-2.4: Get Sextxx block info.
      //-------------------------------------------------------
      if (SystemPara.inCmdType.Equals("1"))
      {
        // Sector 2 is read with key A, three blocks: block 0 holds EV and block 1 BEV, each from
        // bytes 0 to 3, and block 2 holds the last add-value record.
        SystemPara.ulRtn = AuthNReadSector(2, 3, keyList, keyBuf, bKeyTypeA, baCSN, rData);
        if (SystemPara.ulRtn != 0)
        {
          return SystemPara.ulRtn;
        }

			SystemPara.EV = SysUtility.ParseByteToInteger(SystemPara.SXB0Data, 0, 4);
        SystemPara.BEV = SysUtility.ParseByteToInteger(SystemPara.SXB1Data, 0, 4);
        // Record layout: byte 0 number, 1 to 4 time, 5 type, 6 to 7 amount, 8 to 9 balance, 10
        // system, 12 to 15 machine number shown in hex.
        SystemPara.add_trano = SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 0, 1).ToString();
        SystemPara.add_date = SysUtility.ParseUnixTimeToString(SystemPara.SXB2Data, 1);
        SystemPara.add_type = SysUtility.m_getTransactionType((SystemPara.SXB2Data[5]));
        SystemPara.add_money = SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 6, 2).ToString();
        SystemPara.add_moneyleft = SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 8, 2).ToString();
        SystemPara.add_sys = SysUtility.m_getTransactionSystem((SystemPara.SXB2Data[10]));
        SystemPara.add_mcno = SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 12, 4).ToString("X2");

        // The location uses bytes 10 and 11, so it shares byte 10 with the system field.
        Byte[] baTemp = new Byte[2];
        Array.Copy(SystemPara.SXB2Data, 10, baTemp, 0, 2);
        SystemPara.add_loc = SysUtility.ByteArrayToHexString(baTemp);
      }

      //-------------------------------------------------------
      //  Step 2-2.5: Get Sextxx block info.
      //-------------------------------------------------------
      if (SystemPara.inCmdType.Equals("1"))
      {
        // Sectors 4 and then 5 are read with key B, and each read appends three records, so the
        // trad_ lists gain six entries in sector order.
        SystemPara.ulRtn = AuthNReadSector(4, 3, keyList, keyBuf, bKeyTypeB, baCSN, rData);
        if (SystemPara.ulRtn != 0)
        {
          return SystemPara.ulRtn;
        }
        m_GetTradRecord();
      }

      //-------------------------------------------------------
      //  Step 2-2.6: Get Sextxx block info.
      //-------------------------------------------------------
      if (SystemPara.inCmdType.Equals("1"))
      {
        SystemPara.ulRtn = AuthNReadSector(5, 3, keyList, keyBuf, bKeyTypeB, baCSN, rData);
        if (SystemPara.ulRtn != 0)
        {
          return SystemPara.ulRtn;
        }
        m_GetTradRecord();
      }

      return 0;
    }

    /// <summary>
    /// Appends one entry to each trad_ list for each of the three blocks now in SXB0Data–SXB2Data,
    /// using the same byte layout as the add_ fields. It only appends and never clears the lists;
    /// record numbers are padded to three digits, for example 7 becomes "007".
    /// </summary>
    private static void m_GetTradRecord()
    {
      SystemPara.trad_trano.Add(SysUtility.ParseByteToInteger(SystemPara.SXB0Data, 0, 1).ToString("D3"));
      SystemPara.trad_trano.Add(SysUtility.ParseByteToInteger(SystemPara.SXB1Data, 0, 1).ToString("D3"));
      SystemPara.trad_trano.Add(SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 0, 1).ToString("D3"));
      SystemPara.trad_date.Add(SysUtility.ParseUnixTimeToString(SystemPara.SXB0Data, 1));
      SystemPara.trad_date.Add(SysUtility.ParseUnixTimeToString(SystemPara.SXB1Data, 1));
      SystemPara.trad_date.Add(SysUtility.ParseUnixTimeToString(SystemPara.SXB2Data, 1));
      SystemPara.trad_type.Add(SysUtility.m_getTransactionType((SystemPara.SXB0Data[5])));
      SystemPara.trad_type.Add(SysUtility.m_getTransactionType((SystemPara.SXB1Data[5])));
      SystemPara.trad_type.Add(SysUtility.m_getTransactionType((SystemPara.SXB2Data[5])));

      SystemPara.trad_money.Add(SysUtility.ParseByteToInteger(SystemPara.SXB0Data, 6, 2).ToString());
      SystemPara.trad_money.Add(SysUtility.ParseByteToInteger(SystemPara.SXB1Data, 6, 2).ToString());
      SystemPara.trad_money.Add(SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 6, 2).ToString());
      SystemPara.trad_moneyleft.Add(SysUtility.ParseByteToInteger(SystemPara.SXB0Data, 8, 2).ToString());
      SystemPara.trad_moneyleft.Add(SysUtility.ParseByteToInteger(SystemPara.SXB1Data, 8, 2).ToString());
      SystemPara.trad_moneyleft.Add(SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 8, 2).ToString());
      SystemPara.trad_sys.Add(SysUtility.m_getTransactionSystem((SystemPara.SXB0Data[10])));
      SystemPara.trad_sys.Add(SysUtility.m_getTransactionSystem((SystemPara.SXB1Data[10])));
      SystemPara.trad_sys.Add(SysUtility.m_getTransactionSystem((SystemPara.SXB2Data[10])));
      SystemPara.trad_mcno.Add(SysUtility.ParseByteToInteger(SystemPara.SXB0Data, 12, 4).ToString("X2"));
      SystemPara.trad_mcno.Add(SysUtility.ParseByteToInteger(SystemPara.SXB1Data, 12, 4).ToString("X2"));
      SystemPara.trad_mcno.Add(SysUtility.ParseByteToInteger(SystemPara.SXB2Data, 12, 4).ToString("X2"));

      Byte[] baTemp = new Byte[2];
      Array.Copy(SystemPara.SXB0Data, 10, baTemp, 0, 2);
      SystemPara.trad_loc.Add(SysUtility.ByteArrayToHexString(baTemp));
      Array.Copy(SystemPara.SXB1Data, 10, baTemp, 0, 2);
      SystemPara.trad_loc.Add(SysUtility.ByteArrayToHexString(baTemp));
      Array.Copy(SystemPara.SXB2Data, 10, baTemp, 0, 2);
      SystemPara.trad_loc.Add(SysUtility.ByteArrayToHexString(baTemp));
    }


    /// <summary>
    /// Builds the per-sector key table in keyBuf from the three keys GetMifareKey returns. The
    /// caller's key3Buf and keyList arrays are filled in place, and a key fetch failure returns
    /// GET_MIFAREKEY_ERR.
    /// </summary>
    private static int GetNPutKey(Byte[] key3Buf, Byte[] keyList, ref Byte[,] keyBuf)
    {
      Int32 ret = 0;
      int idx;
      Byte[] szGetMifareData = new Byte[24];



      // GetMifareKey overwrites the first four bytes of this template with the card's CSN before
      // encrypting it.
      szGetMifareData[0] = 0x00;
      szGetMifareData[1] = 0x00;
      szGetMifareData[2] = 0x00;
      szGetMifareData[3] = 0x00;
      szGetMifareData[4] = 0x00;
      szGetMifareData[5] = 0x00;
      szGetMifareData[6] = 0x1A;
      szGetMifareData[7] = 0x00;
      szGetMifareData[8] = 0x00;
      szGetMifareData[9] = 0x00;
      szGetMifareData[10] = 0x1B;
      szGetMifareData[11] = 0x1A;
      szGetMifareData[12] = 0x00;
      szGetMifareData[13] = 0x00;
      szGetMifareData[14] = 0x00;
      szGetMifareData[15] = 0x00;
      szGetMifareData[16] = 0x00;
      szGetMifareData[17] = 0x00;
      szGetMifareData[18] = 0x00;
      szGetMifareData[19] = 0x00;
      szGetMifareData[20] = 0x00;
      szGetMifareData[21] = 0x00;
      szGetMifareData[22] = 0x00;
      szGetMifareData[23] = 0x00;

      // mifareKey refers to the caller's key3Buf array, so the keys arrive in key3Buf without
      // needing the ref.
      ret = GetMifareKey(SystemPara.csn, szGetMifareData, ref key3Buf);
      if (ret != 0)
      {
        return (int)SystemPara.msgCode.GET_MIFAREKEY_ERR;
      }

      //combine key list
      idx = 0;
      // keyList is laid out in 6-byte slots: slots 0, 1 and 3 to 6 get key3Buf bytes 6 to 11, slot
      // 2 gets bytes 0 to 5, and slot 7 gets bytes 12 to 17.
      for (idx = 0; idx < 2; idx++)
      {
        Array.Copy(key3Buf, 6, keyList, (idx * 6), 6);
      }
      Array.Copy(key3Buf, 0, keyList, 12, 6);

      idx = 3;
      for (idx = 3; idx < 7; idx++)
      {
        Array.Copy(key3Buf, 6, keyList, (idx * 6), 6);
      }
      Array.Copy(key3Buf, 12, keyList, 42, 6);

      //mapping key
      for (idx = 0; idx < 8; idx++)
      {
        // Slot n becomes keyBuf row n, so sector 2 uses the first key, sector 7 the third, and
        // every other sector the second.
        for (int j = 0; j < 6; j++)
        {
          keyBuf[idx, j] = keyList[idx * 6 + j];
        }
      }

      // ret is always 0 here, because a failure already returned above.
      return (ret);
    }


    /// <summary>
    /// Loads the key for sector iSect, authenticates the sector's first block (iSect × 4, so sector
    /// 7 uses block 28), and then reads iBlk consecutive blocks. Blocks 0 to 2 are copied into
    /// SXB0Data, SXB1Data and SXB2Data in that order, and the first failing step returns its
    /// msgCode.
    /// </summary>
    private static Int32 AuthNReadSector(Int32 iSect, Int32 iBlk, Byte[] baRBuf, Byte[,] keyBuf, Byte bKeyType, Byte[] baCSN, Byte[] baBBuf)
    {
      Int32 dwResult;

      //mapping key
      for (int i = 0; i < 12; i++)
      {
        if ((i % 2) == 0)
        {
          // Each key byte becomes two bytes, each pairing one nibble with its complement in the
          // high half. For 0x3C the even byte is 0xC3 (inverted high nibble 0xC, then 3) and the
          // odd byte is 0x3C (inverted low nibble 3, then C); the cast to Byte drops the bits
          // shifted above 0xFF.
          baRBuf[i] = (Byte)(((keyBuf[iSect, i / 2] & 0xF0) ^ 0xF0) | (keyBuf[iSect, i / 2] >> 4));
        }
        else
        {
          baRBuf[i] =
            (Byte)((keyBuf[iSect, i / 2] & 0x0F) | (((keyBuf[iSect, i / 2] << 4) ^ 0xF0)));
        }
      }

      // The 12-byte key built above is loaded before authentication, so it must be rebuilt on
      // every call.
      dwResult = CAS_MifareLoadKey(SystemPara.hHandle, ref baRBuf[0]);
      if (dwResult != 0)
      {
        return (int)SystemPara.msgCode.MIFARE_LOADKEY_ERR;
      }

      dwResult = CAS_MifareAuth(SystemPara.hHandle, bKeyType, (byte)(iSect * 4), ref baCSN[0]);
      if (dwResult != 0)
      {
        return (int)SystemPara.msgCode.MIFARE_AUTH_ERR;
      }

      for (int i = 0; i < iBlk; i++)
      {
        // baBBuf is reused for each block and copied out straight away, because the next read
        // overwrites it.
        dwResult = CAS_MifareReadBlock(SystemPara.hHandle, (byte)((iSect * 4) + i), ref baBBuf[0]);
        if (dwResult != 0)
        {
          return (int)SystemPara.msgCode.MIFARE_READBLOCK_ERR;
        }
        switch (i)
        {
          case 0:
            Array.Copy(baBBuf, 0, SystemPara.SXB0Data, 0, 16);
            break;
          case 1:
            Array.Copy(baBBuf, 0, SystemPara.SXB1Data, 0, 16);
            break;
          case 2:
            Array.Copy(baBBuf, 0, SystemPara.SXB2Data, 0, 16);
            break;
        }
      }

      return (0);
    }

    /// <summary>
    /// Fills the first size bytes of randomNo from the cryptographic random generator. A size of
    /// zero or less leaves the array unchanged, and randomNo must hold at least size bytes.
    /// </summary>
    private static void GenRandom(ref Byte[] randomNo, Int32 size)
    {
      if (size <= 0)
      {
        return;
      }
      Byte[] randomBuffer = new Byte[size];
      using (RNGCryptoServiceProvider cRandomNo = new RNGCryptoServiceProvider())
      {
        cRandomNo.GetBytes(randomBuffer);
      }
      for (Int32 idx = 0; idx < size; idx++)
      {
        randomNo[idx] = randomBuffer[idx];
      }
    }

    //get mifare key
    private static int GetMifareKey(Byte[] csn, Byte[] getMifareData, ref Byte[] mifareKey)
    {
      int ret = 0;
      Byte[] inDESKey = new Byte[24];
      // The CSN's four bytes replace the start of the caller's template array, which also changes
      // that array in the caller.
      Array.Copy(csn, getMifareData, 4);

      SecurityDll.SecurityClass sc = new SecurityDll.SecurityClass();
      // The 24-byte template is passed to EncryptDesEcbMode with MS_SKey, so a card's keys depend
      // on both its CSN and this session's SAM key.
      sc.EncryptDesEcbMode(ref inDESKey, getMifareData, SystemPara.MS_SKey);

      // kl rounds the key buffer down to whole 6-byte keys and pl rounds kl up to the next
      // multiple of 8. For 18 bytes, kl = 18 and pl = 18 + 6 = 24; when kl is already a multiple
      // of 8, pl adds a full 8.
      int kl = 6 * (mifareKey.Length / 6);
      int pl = kl + (8 - (kl % 8));

      //-------------------------------------------------------
      //  Step 3: Get mifare key
      //-------------------------------------------------------
      SystemPara.sendAPDUCmd[0x00] = 0xA4;
      SystemPara.sendAPDUCmd[0x01] = 0x07;
      SystemPara.sendAPDUCmd[0x02] = 0x00;
      SystemPara.sendAPDUCmd[0x03] = 0x00;
      SystemPara.sendAPDUCmd[0x04] = 0x18;
      // The encrypted template goes to offsets 5 to 28 after the 5-byte header, and the expected
      // length pl goes at 0x1D, giving the 30 bytes set in uiSLen.
      for (int i = 0; i < 24; i++)
      {
        SystemPara.sendAPDUCmd[i + 5] = inDESKey[i];
      }
      // Convert.ToByte throws if pl goes above 255.
      SystemPara.sendAPDUCmd[0x1D] = Convert.ToByte(pl);

      Byte[] valueCipher = new Byte[pl];
      SystemPara.uiSLen = 30;
      

      ret = CAS_ICCSendAPDU(SystemPara.hHandle, SystemPara.bSocket, ref SystemPara.sendAPDUCmd[0], SystemPara.uiSLen,
        ref SystemPara.baRspAPDU[0], ref SystemPara.uiRLen);
      Array.Clear(SystemPara.SW, 0, 2);
      // The reply holds pl encrypted bytes followed by the status at offsets pl and pl + 1.
      Array.Copy(SystemPara.baRspAPDU, valueCipher, pl);
      Array.Copy((SystemPara.baRspAPDU), pl, SystemPara.SW, 0, 2);


      Byte[] valuePlain = new Byte[pl];
      sc.DecryptDesEcbMode(ref valuePlain, valueCipher, SystemPara.MS_SKey);
      // Only the first kl decrypted bytes are kept, so the padding up to pl is dropped.
      Array.Copy((valuePlain), mifareKey, kl);

      // The value returned is the transport result of CAS_ICCSendAPDU.
      return ret;
    }

  } // RWUtility
} // namespace talraVex.Class
