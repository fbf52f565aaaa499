using System.Text.RegularExpressions;

namespace Quaverix.UpdateClient.Tests;

public class StorageAndSignatureTests
{
    // RFC 8032, section 7.1, test 1: public key (SPKI PEM and raw), empty message, signature.
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEA11qYAYKxCrfVS/7TyWQHOg7hcvPapiMlrwIaaPcHURo=\n-----END PUBLIC KEY-----\n";
    private const string RawPublicKey = "11qYAYKxCrfVS/7TyWQHOg7hcvPapiMlrwIaaPcHURo=";
    private const string Signature =
        "5VZDAMNgrHKQhuLMgG6CioSHfx645dl02HPgZSJJAVVfuIIVkKM7rMYeOXAc+bRr0lv18FlbviRlUUFDjnoQCw==";

    [Theory]
    [InlineData(PublicKeyPem)]
    [InlineData(RawPublicKey)]
    public void Verifies_rfc8032_vector_and_rejects_changed_signature(string key)
    {
        var verifier = new SignatureVerifier(key);
        var changed = Convert.FromBase64String(Signature);
        changed[0] ^= 1;

        Assert.True(verifier.Verify("", Signature));
        Assert.False(verifier.Verify([], changed));
    }

    [Fact]
    public void Without_key_nothing_verifies()
    {
        var verifier = new SignatureVerifier(null);

        Assert.False(verifier.Verify("", Signature));
        Assert.Null(verifier.VerifyJwt("eyJhbGciOiJFZERTQSJ9.e30.AAAA"));
    }

    [Fact]
    public void Token_storage_round_trips_and_rejects_a_changed_file()
    {
        var path = Path.Combine(Path.GetTempPath(), $"quaverix-{Guid.NewGuid():N}.dat");
        try
        {
            TokenStorage.Save(path, "header.payload.signature");
            Assert.Equal("header.payload.signature", TokenStorage.Load(path));

            var data = File.ReadAllBytes(path);
            data[^1] ^= 1;
            File.WriteAllBytes(path, data);
            Assert.Null(TokenStorage.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Machine_id_is_stable_lower_case_sha256_hex()
    {
        Assert.Matches(new Regex("^[0-9a-f]{64}$"), MachineId.Get());
        Assert.Equal(MachineId.Get(), MachineId.Get());
    }
}
