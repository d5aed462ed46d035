/*
 * Calls SysUtility helpers in-process. Several tests set static SystemPara fields or the current
 * directory, so they rely on the assembly-wide ban on parallel tests. They cover the block check
 * code, ID packing, the end-of-day time bytes, the A file's result codes and message lookup.
 */
using System;
using System.IO;
using talraVex.Class;
using Xunit;

namespace talraVex.Tests
{
    public class SysUtilityTests
    {
        [Fact]
        public void CheckCodeIsTheXorOfBytes0To14WhateverByte15Held()
        {
            // a 已停用 card (status FF, check code FF) reissued to status 2
            byte[] block = new byte[16];
            // With every other byte zero, the XOR of bytes 0 to 14 is 0x02. The old 0xFF in byte
            // 15 is not part of it.
            block[14] = 0x02;
            block[15] = 0xFF;
            SysUtility.SetS1B0CheckCode(ref block);
            Assert.Equal(0x02, block[15]);
        }

        [Fact]
        public void SocialSecurityCodePacksAndComesBack()
        {
            byte[] digit = SysUtility.GetSocialSecurityCode("B123456789");
            // The letter is stored as ASCII 0x42, digit pairs become byte values 12, 34, 56 and
            // 78, and the lone ninth digit is stored as 9.
            Assert.Equal(new byte[] { 0x42, 12, 34, 56, 78, 9 }, digit);
            Assert.Equal("B123456789", SysUtility.BindSocialSecurityCode(digit));

            byte[] letter = SysUtility.GetSocialSecurityCode("AC12345678");
            // With two letters both are stored as ASCII, leaving four digit pairs.
            Assert.Equal(new byte[] { 0x41, 0x43, 12, 34, 56, 78 }, letter);
            Assert.Equal("AC12345678", SysUtility.BindSocialSecurityCode(letter));
        }

        [Fact]
        public void GenTimesByteIsThatDayAt235959()
        {
            byte[] bytes = SysUtility.GenTimesByte(new DateTime(2030, 12, 31));
            Assert.Equal(new byte[] { 0x7F, 0x9B, 0xBC, 0x72 }, bytes);
            Assert.Equal("2030/12/31 23:59:59", SysUtility.ParseUnixTimeToString(bytes, 0));
        }

        [Fact]
        public void ExchangeAFileCodes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "talraVex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The A file name is the card number plus ".txt" in this folder.
            SystemPara.AFilePath = dir + Path.DirectorySeparatorChar;
            SystemPara.MID = "5A3C91E7";
            string aFile = Path.Combine(dir, "5A3C91E7.txt");
            try
            {
                // No file yet gives -16.
                Assert.Equal(-16, SysUtility.GetExchangeAFile());

                // Blanks in the ID field give -15.
                File.WriteAllText(aFile, "210401B1234     1A2B20301231X\n");
                Assert.Equal(-15, SysUtility.GetExchangeAFile());

                File.WriteAllText(aFile, "210401B1234567891A2B20301231X\n");
                Assert.Equal(0, SysUtility.GetExchangeAFile());
                Assert.Equal(0x04, SystemPara.inAreaCode);
                Assert.Equal(0x01, SystemPara.inTicketType);
                Assert.Equal("B123456789", SystemPara.inPerID);
                Assert.Equal("1A2B", SystemPara.inVeriCode);
                Assert.Equal(new DateTime(2030, 12, 31), SystemPara.inProfileExpireDate);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MessageCommentOfACodeAndOfANameNotThere()
        {
            // Message lookup is relative to the current directory, so the test moves to the output
            // folder that holds Message.resx.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Assert.Equal("未偵測到卡片", SysUtility.GetMessageComment(SystemPara.msgCode.POLLING_NO_CARD.ToString()));
            // An unknown name returns an empty string instead of throwing.
            Assert.Equal("", SysUtility.GetMessageComment("NO_SUCH_CODE"));
        }
    }
}
