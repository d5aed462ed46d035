/*
 * Checks that SecurityClass's Triple DES ECB and CBC and single DES ECB encryptions each decrypt
 * back to the original 16 bytes. Results are returned through ref parameters.
 */
using System.Security.Cryptography;
using SecurityDll;
using Xunit;

namespace talraVex.Tests
{
    public class SecurityClassTests
    {
        static readonly byte[] Plain = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xF0, 0x01 };
        /// <summary>
        /// Sixteen bytes, a key length that TripleDES accepts.
        /// </summary>
        static readonly byte[] Key = { 0x3D, 0x40, 0x1E, 0x64, 0xEA, 0x84, 0xD0, 0xC7, 0xD7, 0xB2, 0xFE, 0xF3, 0x72, 0x74, 0x2F, 0x03 };
        /// <summary>
        /// Eight bytes, the DES block size. CBC uses it, and the ECB calls do not depend on it.
        /// </summary>
        static readonly byte[] IV = { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80 };

        [Fact]
        public void BlocksComeBackThroughTheMatchingMode()
        {
            SecurityClass sc = new SecurityClass();
            byte[] cipher = null, plain = null;

            sc.EncryptTripleDesEcbMode(ref cipher, Plain, Key);
            sc.DecryptTripleDes(ref plain, cipher, Key, IV, CipherMode.ECB);
            Assert.Equal(Plain, plain);

            sc.EncryptTripleDesCbcMode(ref cipher, Plain, Key, IV);
            sc.DecryptTripleDes(ref plain, cipher, Key, IV, CipherMode.CBC);
            Assert.Equal(Plain, plain);

            byte[] desKey = { 0x66, 0x20, 0x11, 0x6B, 0xAC, 0x86, 0xA0, 0xBC };
            sc.EncryptDesEcbMode(ref cipher, Plain, desKey);
            // Without this check, a round trip in which neither call changed the data would still
            // pass.
            Assert.NotEqual(Plain, cipher);
            sc.DecryptDesEcbMode(ref plain, cipher, desKey);
            Assert.Equal(Plain, plain);
        }
    }
}
