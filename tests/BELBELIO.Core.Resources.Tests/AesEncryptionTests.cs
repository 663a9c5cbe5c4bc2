/*
 * Checks that AES_Encryption round-trips text and files under one password and withholds the text
 * under a wrong password or salt size. The check mark in Text makes the round trip cover non-ASCII
 * characters.
 */
using System.Security.Cryptography;
using BELBELIO.Core.Resources.Common;
using Xunit;

namespace BELBELIO.Core.Resources.Tests;

public class AesEncryptionTests
{
    private const string Text = "Plugin secret: 42 ✓";

    [Fact]
    public void Text_and_a_file_encrypted_with_a_password_decrypt_with_it()
    {
        var encrypted = AES_Encryption.EncryptText(Text, "password");
        Assert.DoesNotContain("secret", encrypted);
        // Encrypting the same text with the same password twice must give different output.
        Assert.NotEqual(encrypted, AES_Encryption.EncryptText(Text, "password"));
        Assert.Equal(Text, AES_Encryption.DecryptText(encrypted, "password"));

        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, Text);
            // EncryptFile and DecryptFile rewrite the file in place, so the same path is read
            // after each call.
            AES_Encryption.EncryptFile(file, "password", saltSize: 16);
            Assert.NotEqual(Text, File.ReadAllText(file));
            AES_Encryption.DecryptFile(file, "password", saltSize: 16);
            Assert.Equal(Text, File.ReadAllText(file));
        }
        finally
        {
            // Runs even when an assertion fails, so no temp file is left behind.
            File.Delete(file);
        }
    }

    [Fact]
    public void The_wrong_password_or_salt_size_does_not_give_the_text_back()
    {
        var encrypted = AES_Encryption.EncryptText(Text, "password");

        Assert.NotEqual(Text, TryDecrypt(() => AES_Encryption.DecryptText(encrypted, "Password")));
        // The right password with a salt size of 16 must also fail on text encrypted with the
        // default salt size.
        Assert.NotEqual(Text, TryDecrypt(() => AES_Encryption.DecryptText(encrypted, "password", saltSize: 16)));
        // Salt sizes 7 and 65 must be rejected outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => AES_Encryption.EncryptText(Text, "password", saltSize: 7));
        Assert.Throws<ArgumentOutOfRangeException>(() => AES_Encryption.EncryptText(Text, "password", saltSize: 65));
    }

    /// <summary>
    /// A wrong key mostly fails the padding check; when the padding happens to pass, the text is
    /// garbage. Either way the original is not returned.
    /// </summary>
    private static string? TryDecrypt(Func<string> decrypt)
    {
        try
        {
            return decrypt();
        }
        catch (CryptographicException)
        {
            // Null can never equal Text, so a thrown padding error counts as a failed decryption.
            return null;
        }
    }
}
