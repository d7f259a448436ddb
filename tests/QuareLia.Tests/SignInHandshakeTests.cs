using System.Security.Cryptography;
using System.Text;
using QuareLia.Windows.Controller;
using Xunit;

namespace QuareLia.Tests;

public class SignInHandshakeTests
{
    [Fact]
    public void ChallengeIsTheBase64UrlSha256OfTheVerifier()
    {
        var pair = PKCE.Make();
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(pair.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, pair.Challenge);
        Assert.Equal(43, pair.Verifier.Length);
        Assert.Equal(22, pair.State.Length);
        Assert.DoesNotMatch("[+/=]", pair.Verifier + pair.Challenge + pair.State);
        Assert.NotEqual(pair.State, PKCE.Make().State);
    }
}
