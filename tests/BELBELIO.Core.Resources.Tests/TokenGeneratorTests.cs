/*
 * Checks that TokenGenerator's request and response tokens pair up under one shared key and fail
 * on any mismatch.
 */
using BELBELIO.Core.Resources.Common;
using Xunit;

namespace BELBELIO.Core.Resources.Tests;

public class TokenGeneratorTests
{
    private const string Key = "shared-key";

    [Fact]
    public void A_response_to_a_request_token_verifies()
    {
        var request = TokenGenerator.GenerateRequestToken("challenge-1", Key);
        var response = TokenGenerator.GenerateResponseToken(request, Key);

        // The default request token is 8 characters long.
        Assert.Equal(8, request.Length);
        Assert.True(TokenGenerator.VerifyResponseToken(request, response, Key));
        // Verification ignores letter case in the response.
        Assert.True(TokenGenerator.VerifyResponseToken(request, response.ToLowerInvariant(), Key));
    }

    [Fact]
    public void Wrong_response_key_or_length_does_not_verify()
    {
        var request = TokenGenerator.GenerateRequestToken("challenge-1", Key);
        var response = TokenGenerator.GenerateResponseToken(request, Key);

        Assert.NotEqual(request, TokenGenerator.GenerateRequestToken("challenge-2", Key));
        // Sending the request back as the response does not pass.
        Assert.False(TokenGenerator.VerifyResponseToken(request, request, Key));
        Assert.False(TokenGenerator.VerifyResponseToken(request, response, "other-key"));
        // A length of 16 does not verify tokens made with the default length.
        Assert.False(TokenGenerator.VerifyResponseToken(request, response, Key, 16));
        // Lengths 7 and 33 are rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => TokenGenerator.GenerateRequestToken("challenge-1", Key, 7));
        Assert.Throws<ArgumentOutOfRangeException>(() => TokenGenerator.GenerateRequestToken("challenge-1", Key, 33));
    }
}
