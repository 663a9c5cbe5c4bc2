/*
 * Builds short hex tokens for a challenge-response exchange over a shared key. A challenge gives a
 * request token, and the request token gives a response token. VerifyResponseToken recomputes the
 * response token and compares it with the one supplied. Each token is the first tokenLength
 * characters of the uppercase hex HMAC-SHA256 of its input.
 */
using System.Security.Cryptography;
using System.Text;

namespace BELBELIO.Core.Resources.Common;

public static class TokenGenerator
{
    public static string GenerateRequestToken(string challenge, string sharedKey, int tokenLength = 8)
    {
        if (challenge is null)
            throw new ArgumentNullException(nameof(challenge));
        if (sharedKey is null)
            throw new ArgumentNullException(nameof(sharedKey));

        ValidateTokenLength(tokenLength);

        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(sharedKey)))
        {
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge));
            // The hash is 32 bytes, which is 64 hex characters once BitConverter's dashes are
            // removed, so any length up to the maximum of 32 fits. With the default length of 8,
            // only the first four hash bytes count.
            return BitConverter.ToString(hash).Replace("-", "").Substring(0, tokenLength).ToUpper();
        }
    }

    public static string GenerateResponseToken(string requestToken, string sharedKey, int tokenLength = 8)
    {
        if (requestToken is null)
            throw new ArgumentNullException(nameof(requestToken));
        if (sharedKey is null)
            throw new ArgumentNullException(nameof(sharedKey));

        ValidateTokenLength(tokenLength);

        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(sharedKey)))
        {
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(requestToken));
            return BitConverter.ToString(hash).Replace("-", "").Substring(0, tokenLength).ToUpper();
        }
    }

    public static bool VerifyResponseToken(string requestToken, string responseToken, string sharedKey, int tokenLength = 8)
    {
        if (requestToken is null)
            throw new ArgumentNullException(nameof(requestToken));
        if (responseToken is null)
            throw new ArgumentNullException(nameof(responseToken));
        if (sharedKey is null)
            throw new ArgumentNullException(nameof(sharedKey));

        ValidateTokenLength(tokenLength);

        // Both sides must use the same tokenLength. A response of another length fails, because
        // FixedTimeEquals returns false on unequal lengths.
        var generatedToken = GenerateResponseToken(requestToken, sharedKey, tokenLength);
        // The comparison ignores case, so lowercase responses verify too. It takes the same time
        // however many leading characters match.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(generatedToken), Encoding.UTF8.GetBytes(responseToken.ToUpperInvariant()));
    }

    private static void ValidateTokenLength(int tokenLength)
    {
        const int minTokenLength = 8;
        const int maxTokenLength = 32;

        // The range is inclusive, from 8 to 32 characters.
        if (tokenLength < minTokenLength || tokenLength > maxTokenLength)
            throw new ArgumentOutOfRangeException(nameof(tokenLength), $"Token length must be between {minTokenLength} and {maxTokenLength} characters.");
    }
}
