/*
 * Encrypts and decrypts byte arrays with DES and Triple DES, using a new provider for each call
 * and no state kept between calls. Each method sets mode, no padding and key (plus an IV where
 * used), builds a transform, and writes the input through a CryptoStream into a MemoryStream. The
 * result is handed back through the ref parameter as a new array. Because padding is off, inputs
 * must be whole 8-byte blocks and outputs have the same length as inputs.
 */
namespace SecurityDll
{
    using System;
    using System.Security.Cryptography;
    using System.IO;

    public class SecurityClass
    {
        #region Member function defines
        /// <summary>
        /// CBC chains each 8-byte block to the previous ciphertext block, starting from iVector, so
        /// iVector must be 8 bytes and the same IV is needed to decrypt.
        /// </summary>
        public void EncryptTripleDesCbcMode(
            ref Byte[] encData, Byte[] srcData, Byte[] desKey, Byte[] iVector)
        {
            SymmetricAlgorithm tripleDesInstance =
                new TripleDESCryptoServiceProvider();

            tripleDesInstance .Mode = CipherMode .CBC;
            // With no padding, srcData.Length must be a multiple of 8: 16 bytes yields 16 bytes of
            // ciphertext, while 20 bytes makes FlushFinalBlock throw CryptographicException; an
            // empty array yields an empty result.
            tripleDesInstance .Padding = PaddingMode .None ;
            tripleDesInstance .Key = desKey;
            tripleDesInstance .IV = iVector ;

            ICryptoTransform tripleDesEncryptor
                = tripleDesInstance .CreateEncryptor();

            MemoryStream ciphertextMemoryStream =  new MemoryStream();
            CryptoStream encryptCryptoStream = 
                new CryptoStream(
                    ciphertextMemoryStream, 
                    tripleDesEncryptor,
                    CryptoStreamMode .Write );

            encryptCryptoStream.Write(
                srcData, 0, srcData.Length );
            // FlushFinalBlock pushes the last buffered block through the transform, so it must
            // come before reading the memory stream.
            encryptCryptoStream.FlushFinalBlock();
            encryptCryptoStream.Close();

            // Close also closes the memory stream, but ToArray still returns its contents; encData
            // is replaced by a new array rather than filled in place.
            encData  = ciphertextMemoryStream.ToArray() ;
        } 

        /// <summary>
        /// ECB encrypts every 8-byte block on its own with no IV, so identical plaintext blocks
        /// give identical ciphertext blocks.
        /// </summary>
        public void EncryptTripleDesEcbMode(ref Byte[] encData, 
            Byte[] srcData, Byte[] desKey)
        {
            SymmetricAlgorithm tripleDesInstance =
                new TripleDESCryptoServiceProvider();

            tripleDesInstance .Mode = CipherMode .ECB;
            tripleDesInstance .Padding = PaddingMode .None ;
            tripleDesInstance .Key = desKey;
            ICryptoTransform tripleDesEncryptor
                = tripleDesInstance .CreateEncryptor();

            MemoryStream ciphertextMemoryStream =  new MemoryStream();
            CryptoStream encryptCryptoStream = 
                new CryptoStream(
                    ciphertextMemoryStream, 
                    tripleDesEncryptor,
                    CryptoStreamMode .Write );

            encryptCryptoStream.Write(
                srcData, 0, srcData.Length );
            encryptCryptoStream.FlushFinalBlock();
            encryptCryptoStream.Close();

            encData  = ciphertextMemoryStream.ToArray() ;
        } 

        /// <summary>
        /// mode must match the mode used to encrypt, so pass CBC for EncryptTripleDesCbcMode output
        /// and ECB for EncryptTripleDesEcbMode output.
        /// </summary>
        public void DecryptTripleDes(ref Byte[] srcData, 
            Byte[] encData, Byte[] desKey, Byte[] iVector, 
            CipherMode mode)
        {
            // Create a new TripleDESCryptoServiceProvider object.
            SymmetricAlgorithm tripleDesInstance =
                new TripleDESCryptoServiceProvider();


            // Initialize the mode to the caller's mode and no padding.
            tripleDesInstance .Mode = mode;
            tripleDesInstance .Padding = PaddingMode .None ;
            tripleDesInstance .Key = desKey;
            // The IV is assigned in every mode, so an 8-byte iVector is still required when mode
            // is ECB, even though ECB does not use it.
            tripleDesInstance .IV = iVector ;

            // Create the decryptor.
            ICryptoTransform tripleDesDecryptor
                = tripleDesInstance .CreateDecryptor();
            // Create the streams used for decryption.

            MemoryStream plainTextMemoryStream = new MemoryStream( );
            CryptoStream decryptCryptoStream = 
                new CryptoStream( 
                    plainTextMemoryStream,
                    tripleDesDecryptor ,
                    CryptoStreamMode .Write );

            decryptCryptoStream.Write( encData, 0, encData .Length );
            // Nothing is stripped here, so srcData ends up exactly encData.Length bytes long, and
            // any filler the caller appended before encrypting stays in it.
            decryptCryptoStream .FlushFinalBlock( );
            decryptCryptoStream .Close( );
            // Read the decrypted bytes from the memory stream
            // and place them in a byte array.
            srcData  = plainTextMemoryStream .ToArray( );
        }

        /// <summary>
        /// Single-DES counterpart of EncryptDesEcbMode; desKey is 8 bytes, and cipherData must be a
        /// whole number of 8-byte blocks.
        /// </summary>
        public void DecryptDesEcbMode(
            ref Byte[] plainData, Byte[] cipherData, Byte[] desKey)
        {
            SymmetricAlgorithm cryptoAlgorithm 
                = new DESCryptoServiceProvider();

            // Initialize the mode and padding to ECB and no padding.
            cryptoAlgorithm.Mode = CipherMode .ECB;
            cryptoAlgorithm.Padding = PaddingMode .None ;
            cryptoAlgorithm.Key = desKey;

            ICryptoTransform decryptor
                = cryptoAlgorithm.CreateDecryptor();

            MemoryStream plainTextMemoryStream = new MemoryStream();
            CryptoStream decryptCryptoStream = 
                new CryptoStream(
                    plainTextMemoryStream, 
                    decryptor,
                    CryptoStreamMode .Write );
            decryptCryptoStream.Write( 
                cipherData, 0, cipherData .Length );

            decryptCryptoStream .FlushFinalBlock( );
            decryptCryptoStream .Close( );

            plainData  = plainTextMemoryStream .ToArray( );
        }

        /// <summary>
        /// Single-DES ECB encryption with an 8-byte key; plainData must already be a multiple of 8
        /// bytes, because no padding is added.
        /// </summary>
        public void EncryptDesEcbMode(
            ref Byte[] cipherData, Byte[] plainData, Byte[] desKey)
        {
            SymmetricAlgorithm cryptoAlgorithm 
                = new DESCryptoServiceProvider();

            // Initialize the mode and padding to ECB and no padding.
            cryptoAlgorithm.Mode = CipherMode .ECB;
            cryptoAlgorithm.Padding = PaddingMode .None;
            cryptoAlgorithm.Key = desKey;


            ICryptoTransform encryptor
                = cryptoAlgorithm.CreateEncryptor();

            MemoryStream cipherTextMemoryStream = new MemoryStream();
            CryptoStream encryptCryptoStream = 
                new CryptoStream(
                    cipherTextMemoryStream,
                    encryptor, 
                    CryptoStreamMode .Write );

            encryptCryptoStream.Write(
                plainData, 0, plainData .Length );
            encryptCryptoStream.FlushFinalBlock();
            encryptCryptoStream .Close();

            // cipherData receives a new array of the same length as plainData.
            cipherData  = cipherTextMemoryStream .ToArray();
        }
        #endregion
    }
}
