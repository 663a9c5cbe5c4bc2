/*
 * Encrypts and decrypts text or whole files with AES-256 in CBC mode, using a key stretched from
 * the password by PBKDF2. Each public method checks its arguments and salt size and converts its
 * input to bytes. It then calls EncryptBytes or DecryptBytes, which derive the key through
 * DeriveKeyFromPassword. The encrypted form is the salt, then the 16-byte IV, then the ciphertext.
 * Nothing records the salt length, so decryption must be given the same saltSize that encryption
 * used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BELBELIO.Core.Resources.Common;

public static class AES_Encryption
{
    /// <summary>
    /// PBKDF2 rounds. Changing this, or the hash algorithm, changes every derived key, so data
    /// encrypted before the change can no longer be decrypted.
    /// </summary>
    private const int IterationCount = 10000;
    private const int KeySize = 256;
    private const int BlockSize = 128;
    /// <summary>
    /// Bytes of random salt per encryption. The value must lie in the 8 to 64 range that
    /// ValidateSaltSize enforces.
    /// </summary>
    private const int DefaultSaltSize = 32;
    private const CipherMode Mode = CipherMode.CBC;

    public static string EncryptText(string plainText, string password, int saltSize = DefaultSaltSize)
    {
        if (plainText is null)
            throw new ArgumentNullException(nameof(plainText));
        if (password is null)
            throw new ArgumentNullException(nameof(password));

        ValidateSaltSize(saltSize);

        var dataBytes = Encoding.UTF8.GetBytes(plainText);
        var encryptedBytes = EncryptBytes(dataBytes, password, saltSize);
        // Example: 5 UTF-8 bytes with a 32-byte salt give 32 + 16 + 16 = 64 bytes, because padding
        // fills the last block. That becomes 88 Base64 characters.
        return Convert.ToBase64String(encryptedBytes);
    }

    public static string DecryptText(string encryptedText, string password, int saltSize = DefaultSaltSize)
    {
        if (encryptedText is null)
            throw new ArgumentNullException(nameof(encryptedText));
        if (password is null)
            throw new ArgumentNullException(nameof(password));

        ValidateSaltSize(saltSize);

        var encryptedBytes = Convert.FromBase64String(encryptedText);
        var decryptedBytes = DecryptBytes(encryptedBytes, password, saltSize);
        return Encoding.UTF8.GetString(decryptedBytes);
    }

    public static void EncryptFile(string filePath, string password, int saltSize = DefaultSaltSize)
    {
        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));
        if (password is null)
            throw new ArgumentNullException(nameof(password));

        ValidateSaltSize(saltSize);

        var fileBytes = File.ReadAllBytes(filePath);
        var encryptedBytes = EncryptBytes(fileBytes, password, saltSize);

        // Overwrites the file in place. The whole file is held in memory, and nothing is written
        // until encryption has finished.
        File.WriteAllBytes(filePath, encryptedBytes);
    }

    public static void DecryptFile(string filePath, string password, int saltSize = DefaultSaltSize)
    {
        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));
        if (password is null)
            throw new ArgumentNullException(nameof(password));

        ValidateSaltSize(saltSize);

        var encryptedBytes = File.ReadAllBytes(filePath);
        var decryptedBytes = DecryptBytes(encryptedBytes, password, saltSize);
        File.WriteAllBytes(filePath, decryptedBytes);
    }

    private static byte[] EncryptBytes(byte[] plainTextBytes, string password, int saltSize)
    {
        // A fresh random salt on every call gives a different key each time, so the same input and
        // password never produce the same output twice.
        var salt = new byte[saltSize];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
        }

        var key = DeriveKeyFromPassword(password, salt);

        using (var aes = Aes.Create())
        {
            aes.KeySize = KeySize;
            aes.BlockSize = BlockSize;
            aes.Mode = Mode;
            aes.Key = key;
            aes.GenerateIV();

            using (var memoryStream = new MemoryStream())
            {
                // Write salt and IV first
                memoryStream.Write(salt, 0, salt.Length);
                memoryStream.Write(aes.IV, 0, aes.IV.Length);

                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // Writes the padded final block, so memoryStream holds the complete
                    // ciphertext. MemoryStream.ToArray still works after disposing the
                    // CryptoStream closes memoryStream.
                    cryptoStream.FlushFinalBlock();
                }

                return memoryStream.ToArray();
            }
        }
    }

    private static byte[] DecryptBytes(byte[] encryptedBytes, string password, int saltSize)
    {
        var salt = new byte[saltSize];
        // Throws ArgumentException if the input is shorter than saltSize.
        Buffer.BlockCopy(encryptedBytes, 0, salt, 0, saltSize);

        // A wrong password or salt size gives a different key or misreads the IV. That ends either
        // in a CryptographicException from the padding check or in garbage bytes.
        var key = DeriveKeyFromPassword(password, salt);

        using (var aes = Aes.Create())
        {
            aes.KeySize = KeySize;
            aes.BlockSize = BlockSize;
            aes.Mode = Mode;
            aes.Key = key;

            var iv = new byte[aes.BlockSize / 8];
            Buffer.BlockCopy(encryptedBytes, saltSize, iv, 0, iv.Length);
            aes.IV = iv;

            // Example: 80 bytes with a 32-byte salt leave 80 - 32 - 16 = 32 bytes of ciphertext,
            // which is two AES blocks starting at offset 48.
            var cipherTextLength = encryptedBytes.Length - saltSize - iv.Length;
            var cipherTextOffset = saltSize + iv.Length;

            using (var memoryStream = new MemoryStream(encryptedBytes, cipherTextOffset, cipherTextLength))
            {
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        cryptoStream.CopyTo(resultStream);
                        return resultStream.ToArray();
                    }
                }
            }
        }
    }

    private static byte[] DeriveKeyFromPassword(string password, byte[] salt)
    {
        using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, IterationCount, HashAlgorithmName.SHA256))
        {
            // Returns 32 bytes. The same password and salt always give the same key, which is how
            // decryption recovers the key from the stored salt.
            return rfc2898DeriveBytes.GetBytes(KeySize / 8);
        }
    }

    private static void ValidateSaltSize(int saltSize)
    {
        const int minSaltSize = 8;
        const int maxSaltSize = 64;

        // Inclusive bounds: 8 and 64 pass, while 7 and 65 throw.
        if (saltSize < minSaltSize || saltSize > maxSaltSize)
            throw new ArgumentOutOfRangeException(nameof(saltSize), $"Salt size must be between {minSaltSize} and {maxSaltSize} bytes.");
    }
}
