/*
 * Runs talraVex.exe under mono as a separate process. Each test gets its own temporary folder
 * holding AFile, BFile and Log subfolders and a copy of Message.resx. The card is a text file of
 * 64 hex blocks named by EZPROX_CARD, which the program reads and rewrites. Tests then check the
 * exit code, the console output, the rewritten card, the B file and the log. Parallel runs are
 * disabled for the assembly because other tests change static SystemPara fields and the process's
 * current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using talraVex.Class;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talraVex.Tests
{
    /// <summary>
    /// Runs talraVex.exe as a user does, on the reader stand-in, in a fresh working folder.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Card number, written as the first 8 hex digits of block 0 and used as the A and B file
        /// names.
        /// </summary>
        const string Csn = "5A3C91E7";
        /// <summary>
        /// One 16-byte block of zeros as 32 hex digits.
        /// </summary>
        const string Zero = "00000000000000000000000000000000";
        /// <summary>
        /// SysUtilityTests shows this line parses to area 04, ticket type 01, ID B123456789, code
        /// 1A2B and expiry 2030/12/31.
        /// </summary>
        const string AFileLine = "210401B1234567891A2B20301231X";
        readonly string work = Path.Combine(Path.GetTempPath(), "talraVex-" + Guid.NewGuid().ToString("N"));
        string output;

        public JobTests()
        {
            foreach (string dir in new[] { "AFile", "BFile", "Log" })
                Directory.CreateDirectory(Path.Combine(work, dir));
            // The program runs with this folder as its working directory and looks its messages up
            // in Message.resx, so a copy must be here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Message.resx"), Path.Combine(work, "Message.resx"));
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        string CardFile { get { return Path.Combine(work, "card.txt"); } }
        string AFile { get { return Path.Combine(work, "AFile", Csn + ".txt"); } }

        /// <summary>A card of ticket type 01 in area 04, its block 4 given.</summary>
        static string[] NewCard(string block4)
        {
            // Every block other than those set below stays zero.
            string[] card = Enumerable.Repeat(Zero, 64).ToArray();
            card[0] = Csn + "880804006263646566676869";
            card[4] = block4;
            card[28] = "01000004000000000000000000000000";
            return card;
        }

        int Run(string cmdType, string samFail = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talraVex.exe") + "\" " + cmdType)
            {
                WorkingDirectory = work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // The program reads and rewrites the card image at this path.
            psi.EnvironmentVariables["EZPROX_CARD"] = CardFile;
            // Mono's IOMAP setting maps Windows-style path separators and letter case, so the
            // configured paths resolve on Unix.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Together with StandardOutputEncoding this keeps the Chinese output intact when it is
            // compared.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            if (samFail != null)
                psi.EnvironmentVariables["EZPROX_SAM_FAIL"] = samFail;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Unix exit codes are 0 to 255, so -2 arrives as 254; casting to sbyte turns it
                // back into -2.
                return (sbyte)p.ExitCode;
            }
        }

        [Fact]
        public void ReadPrintsTheCard()
        {
            string[] card = NewCard("00000000000000000000000000000202");
            card[8] = "81010000000000000000000000000000";
            card[10] = "077F9BBC7230F4016C02AA0101100000";
            // transaction records 1 to 6 in blocks 16-18 and 20-22
            for (int i = 1; i <= 6; i++)
                card[i < 4 ? 15 + i : 16 + i] = string.Format("{0:X2}7F9BBC7201{1:X2}00{2:X2}00AA0101200000", i, 10 * i, 100 - 10 * i);
            card[24] = "037F9BBC72420C22384E090000001A2B";
            File.WriteAllLines(CardFile, card);

            Assert.Equal(0, Run("1"));
            Assert.Contains("[LCD] 交易成功", output);
            Assert.Contains("卡號：" + Csn, output);
            Assert.Contains("身分證字號：B123456789", output);
            Assert.Contains("有效期限：2030/12/31", output);
            Assert.Contains("餘額：385", output);
            Assert.Contains("最後加值：7 2030/12/31 23:59:59 現金加值 500 620", output);
            for (int i = 1; i <= 6; i++)
                Assert.Contains(string.Format("交易紀錄：{0:D3} 2030/12/31 23:59:59 電子票值扣款進站/進場 {1} {2}", i, 10 * i, 100 - 10 * i), output);
            // Single() fails unless the run left exactly one .dat log file.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(work, "Log"), "*.dat").Single());
            Assert.Contains("Success:" + Csn, log);

            // an ID whose second and third digits, 91, pack above 'Z'
            card[24] = "037F9BBC72415B172D43080000001A2B";
            File.WriteAllLines(CardFile, card);
            Assert.Equal(0, Run("1"));
            Assert.Contains("身分證字號：A912345678", output);
        }

        [Theory]
        [InlineData("1", -2)]
        [InlineData("3", -4)]
        [InlineData("4", -5)]
        [InlineData("5", -6)]
        public void ReadStopsAtTheSamStepThatGetsNoAnswer(string apdu, int code)
        {
            // Output holds the code followed by a space, the "code message" form Program prints.
            Assert.Equal(code, Run("1", apdu));
            Assert.Contains(code + " ", output);
        }

        [Fact]
        public void ExchangeWritesTheCardAndTheBFile()
        {
            // 未初始化, with a check code that the new status must replace
            File.WriteAllLines(CardFile, NewCard("0102030405060708090A0B0C0D000001"));
            File.WriteAllText(AFile, AFileLine + "\n");

            Assert.Equal(0, Run("2"));
            string[] card = File.ReadAllLines(CardFile);
            // Status byte 14 goes from 00 to 02, and the check code becomes the XOR of bytes 0 to
            // 14: 01^02^…^0D = 01, then 01^00^02 = 03.
            Assert.Equal("0102030405060708090A0B0C0D000203", card[4]);
            // The block ends in the verification code 1A2B and holds the packed ID 420C22384E09
            // (B123456789), which SysUtilityTests packs the same way.
            Assert.Equal("007F9BBC72420C22384E090000001A2B", card[24]);
            string b = File.ReadAllText(Path.Combine(work, "BFile", Csn + ".txt"));
            // The first four characters hold the result code, "0000" on success and, for example,
            // "-007" on failure, followed by the card number.
            Assert.StartsWith("0000" + Csn, b);
            Assert.Equal(DateTime.Today.ToString("yyyy/MM/dd") + " 23:59:59",
                SysUtility.ParseUnixTimeToString(SysUtility.HexStringToByteArray(b.Substring(25, 8)), 0));
            Assert.Equal("420C22384E09", b.Substring(115, 12));
            // The same four expiry bytes as in block 24 appear at offset 157.
            Assert.Equal(card[24].Substring(2, 8), b.Substring(157, 8));
            // A successful exchange removes the card's A file.
            Assert.False(File.Exists(AFile));
        }

        [Fact]
        public void ExchangeErrorsGoToTheErrBFile()
        {
            string errFile = Path.Combine(work, "BFile", Csn + "_err.txt");

            // With no card file there is no card number, so the error goes to NoFileEx_err.txt.
            Assert.Equal(-7, Run("2"));
            Assert.StartsWith("-007NoFileEx", File.ReadAllText(Path.Combine(work, "BFile", "NoFileEx_err.txt")));

            // A card is present but has no A file: -16, the same code GetExchangeAFile gives for a
            // missing file.
            File.WriteAllLines(CardFile, NewCard(Zero));
            Assert.Equal(-16, Run("2"));
            Assert.StartsWith("-016" + Csn, File.ReadAllText(errFile));

            // A truncated line is -15.
            File.WriteAllText(AFile, "2104\n");
            Assert.Equal(-15, Run("2"));
            Assert.StartsWith("-015" + Csn, File.ReadAllText(errFile));

            // The card is type 01 in area 04, so an A file with ticket type 02 gives -14 and one
            // with area 05 gives -13.
            File.WriteAllText(AFile, AFileLine.Replace("210401", "210402") + "\n");
            Assert.Equal(-14, Run("2"));
            Assert.StartsWith("-014" + Csn, File.ReadAllText(errFile));

            File.WriteAllText(AFile, AFileLine.Replace("210401", "210501") + "\n");
            Assert.Equal(-13, Run("2"));
            Assert.StartsWith("-013" + Csn, File.ReadAllText(errFile));

            // Block 4 already holds status 02, with its check code of 02, so the exchange is
            // refused with -20.
            File.WriteAllLines(CardFile, NewCard("00000000000000000000000000000202"));
            Assert.Equal(-20, Run("2"));
            Assert.StartsWith("-020" + Csn, File.ReadAllText(errFile));
        }
    }
}
