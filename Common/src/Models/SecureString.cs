using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;

namespace Common.Models
{
    /// <summary>
    /// A SecureString which will remove all the secret data when closed/disposed of.
    /// </summary>
    public class SecureString : IDisposable, ISecureString
    {
        /// <summary>
        /// The plaintext is a fixed 16-byte buffer in which the first zero byte ends the string, so
        /// at most 16 characters fit.
        /// </summary>
        private const int SecureStringFixedSize = 16;
        private const int ZeroBasedOffset = 1;
        private const int NotFoundIndex = -1;
        private const int NonceLength = 12;
        private const int TagLength = 16;
        private const int KeyLength = 32;

        /// <summary>
        /// Once set by Dispose, every other public member that checks it throws
        /// ObjectDisposedException.
        /// </summary>
        private bool isDisposed;
        private bool readOnly;
        private byte[] protectedData;
        private byte[] protectionKey;
        private byte[] protectionNonce;
        private byte[] protectionTag;

        /// <summary>
        /// Returns true if empty
        /// </summary>
        public bool IsEmpty
        {
            // This reads the stored buffer, not the decrypted text: only a buffer of zeros, as Clear
            // leaves it, is empty. A ciphertext byte may be zero by chance, so one byte is not enough.
            get
            {
                if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
                return protectedData?.All(b => b == 0) == true;
            }
        }

        /// <summary>
        /// Creates a new SecureString
        /// </summary>
        public SecureString()
        {
            // Each instance gets its own random 256-bit AES-GCM key; the nonce is refreshed on
            // every Encrypt.
            InitializeCryptograhy();
        }

        private void InitializeCryptograhy()
        {
            // Create arrays
            protectedData = new byte[SecureStringFixedSize];
            protectionKey = new byte[KeyLength];
            protectionNonce = new byte[NonceLength];
            protectionTag = new byte[TagLength];

            // Populate key with cryptographic random data
            RandomNumberGenerator.Fill(protectionKey);
        }

        /// <summary>
        /// Appends a character
        /// </summary>
        /// <param name="character">The character</param>
        public void AppendChar(char character)
        {
            // A zero char is rejected because a zero byte marks the end of the string.
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            if (readOnly) throw new InvalidOperationException("SecureString is read-only.");
            if (character == 0) throw new ArgumentException("Value of character is not supported", nameof(character));

            var unencrypted = new byte[protectedData.Length];
            try
            {
                Decrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

                // The first zero byte is both the current length and the append position.
                var index = Array.IndexOf(unencrypted, (byte)0);
                if (index == NotFoundIndex)
                {
                    throw new IndexOutOfRangeException($"Cannot append character, {nameof(SecureString)} only supports size of {SecureStringFixedSize} characters.");
                }

                // Add at end
                unencrypted[index] = (byte)character;
                // Re-encrypting uses a fresh nonce, so the stored bytes change on every edit.
                Encrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

            }
            finally
            {
                // The plaintext copy is wiped even when decryption or the capacity check throws.
                Array.Clear(unencrypted);
            }
        }

        /// <summary>
        /// Clears the SecureString
        /// </summary>
        public void Clear()
        {
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            if (readOnly) throw new InvalidOperationException("SecureString is read-only.");

            // The key, nonce and tag are kept; a zero-filled buffer is treated as empty, and
            // Decrypt then leaves the output zeroed.
            Array.Clear(protectedData);
        }

        /// <summary>
        /// Copy the SecureString
        /// </summary>
        /// <returns>New copy of SecureString</returns>
        public SecureString Copy()
        {
            // The new instance first makes its own key, which is then replaced by a clone of this
            // key. The arrays are independent, but readOnly is not carried over.
            SecureString copy = new SecureString
            {
                protectedData = (byte[])protectedData.Clone(),
                protectionKey = (byte[])protectionKey.Clone(),
                protectionNonce = (byte[])protectionNonce.Clone(),
                protectionTag = (byte[])protectionTag.Clone()
            };
            return copy;
        }

        /// <summary>
        /// Inserts a character at a position
        /// </summary>
        /// <param name="index">Position of character</param>
        /// <param name="character">Character to insert</param>
        public void InsertAt(int index, char character)
        {
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            if (readOnly) throw new InvalidOperationException("SecureString is read-only.");
            if (character == 0) throw new ArgumentException("Value of character is not supported", nameof(character));

            var unencrypted = new byte[protectedData.Length];
            try
            {
                Decrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

                var stringEnd = Array.IndexOf(unencrypted, (byte)0);
                if (stringEnd == NotFoundIndex)
                {
                    // There is no space for the new character
                    throw new IndexOutOfRangeException($"Cannot insert character, {nameof(SecureString)} only supports size of {SecureStringFixedSize} characters");
                }

                // An index equal to the current length is allowed and acts as an append.
                if (index < 0 || index > stringEnd)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index is outside of size boundaries.");
                }

                // This shifts the tail right by one. For example, inserting at 1 into "abc" moves
                // 2 bytes from 1 to 2. Room exists because stringEnd is below 16.
                Buffer.BlockCopy(unencrypted, index, unencrypted, index + 1, stringEnd - index);
                unencrypted[index] = (byte)character;
                Encrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);
            }
            finally
            {
                Array.Clear(unencrypted);
            }
        }

        /// <summary>
        /// Removes a character at a position
        /// </summary>
        /// <param name="index">Positon of the character to remove</param>
        public void RemoveAt(int index)
        {
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            if (readOnly) throw new InvalidOperationException("SecureString is read-only.");
            // This is only a capacity check; the stricter check against the current length follows
            // after decryption.
            if (index < 0 || index >= SecureStringFixedSize)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index is outside of size boundaries.");
            }

            var unencrypted = new byte[protectedData.Length];
            try
            {
                Decrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

                var stringEnd = Array.IndexOf(unencrypted, (byte)0);
                if (stringEnd == NotFoundIndex)
                {
                    // With no zero byte the buffer is full, so the length is 16.
                    stringEnd = SecureStringFixedSize;
                }

                if (index >= stringEnd)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index is outside of size boundaries.");
                }

                // This shifts the tail left by one. For example, removing 1 from "abcd" moves 2
                // bytes from 2 to 1, then byte 3 is zeroed.
                Buffer.BlockCopy(unencrypted, index + 1, unencrypted, index, stringEnd - index - ZeroBasedOffset);
                unencrypted[stringEnd - 1] = 0;

                Encrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);
            }
            finally
            {
                Array.Clear(unencrypted);
            }

        }

        /// <summary>
        /// Sets the value to a position
        /// </summary>
        /// <param name="index">Positon</param>
        /// <param name="character">Character to set</param>
        public void SetAt(int index, char character)
        {
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            if (readOnly) throw new InvalidOperationException("SecureString is read-only.");
            if (index < 0 || index >= SecureStringFixedSize)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index is outside of size boundaries.");
            }
            if (character == 0) throw new ArgumentException("Value of character is not supported", nameof(character));

            var unencrypted = new byte[protectedData.Length];
            try
            {
                Decrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

                var stringEnd = Array.IndexOf(unencrypted, (byte)0);
                if (stringEnd == NotFoundIndex)
                {
                    stringEnd = SecureStringFixedSize;
                }

                // SetAt only replaces existing characters; it cannot extend the string.
                if (index >= stringEnd)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index is outside of size boundaries.");
                }

                unencrypted[index] = (byte)character;
                Encrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);
            }
            finally
            {
                Array.Clear(unencrypted);
            }
        }

        /// <summary>
        /// Fills an array with the value from SecureString
        /// </summary>
        /// <param name="fillBytes">Array to fill with UTF-8 encoded bytes without NULL terminator</param>
        public void FillBytes(ref byte[] fillBytes)
        {
            var unencrypted = new byte[protectedData.Length];
            var stringEnd = NotFoundIndex;

            try
            {
                Decrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);

                stringEnd = Array.IndexOf(unencrypted, (byte)0);
                if (stringEnd == NotFoundIndex)
                {
                    stringEnd = SecureStringFixedSize;
                }
                // The caller's array is resized to exactly the string length, for example 4 bytes
                // for a 4-character PIN.
                Array.Resize(ref fillBytes, stringEnd);

                Buffer.BlockCopy(unencrypted, 0, fillBytes, 0, stringEnd);
                // Encrypting after the read rotates the nonce even though the content is
                // unchanged.
                Encrypt(ref unencrypted, ref protectedData, ref protectionKey, ref protectionNonce, ref protectionTag);
            }
            finally
            {
                stringEnd = 0;
                Array.Clear(unencrypted);
            }
        }

        /// <summary>
        /// Returns the read-only state of SecureString
        /// </summary>
        /// <returns>true if read-only; false otherwise</returns>
        public bool IsReadOnly()
        {
            if (isDisposed) throw new ObjectDisposedException(nameof(SecureString));
            return readOnly;
        }

        /// <summary>
        /// Sets SecureString to read-only
        /// </summary>
        public void MakeReadOnly()
        {
            // This can be called after Dispose, and there is no way to undo it.
            readOnly = true; // No checks for disposed objects
        }

        /// <summary>
        /// Clears the SecureString and releases the resources
        /// </summary>
        public void Dispose()
        {
            // Each secret array is zeroed before the reference is dropped, so the data does not
            // linger until garbage collection. A second call finds nothing left to clear.
            if (isDisposed) return;
            Array.Clear(protectionKey);
            protectionKey = null;
            Array.Clear(protectionTag);
            protectionTag = null;
            Array.Clear(protectionNonce);
            protectionNonce = null;
            Array.Clear(protectedData);
            protectedData = null;

            isDisposed = true;
        }

        /// <summary>
        /// GCM output is the plaintext length plus a 16-byte tag. For example, 16 bytes in gives 32
        /// out: bytes 0-15 are stored as data and bytes 16-31 as the tag.
        /// </summary>
        private void Encrypt(ref byte[] unEncryptedData, ref byte[] encryptedData, ref byte[] key, ref byte[] nonce, ref byte[] tag)
        {
            // Generate random nonce
            RandomNumberGenerator.Fill(nonce);

            // Define array for storing encrypted and tag data
            var encdata = new byte[unEncryptedData.Length + TagLength];

            // Setup the encryption and aead parameters
            var aesEngine = new AesEngine();
            var cipher = new GcmBlockCipher(aesEngine);
            // The tag length is given in bits: 16 × 8 = 128.
            var parameters = new AeadParameters(new KeyParameter(key), TagLength * 8, nonce);

            // Initialize the encryption
            cipher.Init(true, parameters);

            // Encrypt and calculate tag
            var len = cipher.ProcessBytes(unEncryptedData, 0, unEncryptedData.Length, encdata, 0);
            cipher.DoFinal(encdata, len);

            // Copy the encrypted and tag data to each array
            Buffer.BlockCopy(encdata, 0, encryptedData, 0, unEncryptedData.Length);
            Buffer.BlockCopy(encdata, unEncryptedData.Length, tag, 0, TagLength);

            // Clear data
            Array.Clear(encdata);
        }

        private void Decrypt(ref byte[] unEncryptedData, ref byte[] encryptedData, ref byte[] key, ref byte[] nonce, ref byte[] tag)
        {
            // Check if zero filled string
            if (IsEmpty)
            {
                // On an empty buffer the output array is left as allocated, that is, all zeros.
                return;
            }

            // Setup the engines and parameters
            var aesEngine = new AesEngine();
            var cipher = new GcmBlockCipher(aesEngine);
            var parameters = new AeadParameters(new KeyParameter(key), tag.Length * 8, nonce);

            // Initialize the encryption
            cipher.Init(false, parameters);

            // Concat encrypted data and tag
            var encdata = encryptedData.Concat(tag).ToArray();

            // Decrypt the data and validate the tag
            var len = cipher.ProcessBytes(encdata, 0, encdata.Length, unEncryptedData, 0);
            // DoFinal checks the tag and throws if the data, nonce or tag do not match the key.
            cipher.DoFinal(unEncryptedData, len);

            // Clear data
            Array.Clear(encdata);
        }
    }
}
