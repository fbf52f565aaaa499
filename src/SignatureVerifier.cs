using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace Quaverix.UpdateClient;

/// <summary>
/// Offline Ed25519 signature verification for JWT tokens using NSec (libsodium).
/// Cross-platform: Windows, Linux, macOS.
/// </summary>
public class SignatureVerifier
{
    private readonly PublicKey? _publicKey;

    public SignatureVerifier(string? publicKeyPem)
    {
        // A missing, malformed or wrong-length key leaves the verifier unconfigured, so every
        // verify call then fails.
        _publicKey = ParsePublicKey(publicKeyPem);
    }

    public bool IsConfigured => _publicKey != null;

    /// <summary>
    /// Verify an Ed25519 signature over arbitrary data.
    /// Returns false if no public key is configured (fail-closed).
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (_publicKey == null)
            return false;

        return SignatureAlgorithm.Ed25519.Verify(_publicKey, data, signature);
    }

    /// <summary>
    /// Verify an Ed25519 signature over a UTF-8 string.
    /// </summary>
    public bool Verify(string data, string signatureBase64)
    {
        if (_publicKey == null)
            return false;

        try
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            var sigBytes = Convert.FromBase64String(signatureBase64);
            return Verify(dataBytes, sigBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Verify the signature portion of a JWT (header.payload.signature).
    /// Returns the decoded payload JSON if valid, null otherwise.
    /// </summary>
    public string? VerifyJwt(string token)
    {
        if (_publicKey == null)
            return null;

        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;

        try
        {
            // JWT signing input = base64url(header) + "." + base64url(payload)
            var signingInput = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
            var signatureBytes = Base64UrlDecode(parts[2]);

            if (!SignatureAlgorithm.Ed25519.Verify(_publicKey, signingInput, signatureBytes))
                return null;

            // The payload is decoded only after the signature check has passed.
            var payloadBytes = Base64UrlDecode(parts[1]);
            return Encoding.UTF8.GetString(payloadBytes);
        }
        catch
        {
            return null;
        }
    }

    private static PublicKey? ParsePublicKey(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            return null;

        try
        {
            var clean = pem
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Trim();
            // Accepts a PEM block or a bare Base64 body; a 44-byte body is treated as SPKI and a
            // 32-byte body as a raw key.
            var der = Convert.FromBase64String(clean);

            // Ed25519 SPKI is 44 bytes: 12-byte OID header + 32-byte key
            // Raw Ed25519 public key is 32 bytes
            byte[] rawKey;
            if (der.Length == 44)
                rawKey = der[12..]; // Skip SPKI header, use raw 32-byte key
            else if (der.Length == 32)
                rawKey = der;       // Already raw key
            else
                return null;        // Unknown format, fail-closed

            return PublicKey.Import(
                SignatureAlgorithm.Ed25519,
                rawKey,
                KeyBlobFormat.RawPublicKey);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pads segments of length 2 or 3 mod 4; length 1 mod 4 throws and VerifyJwt returns null.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
