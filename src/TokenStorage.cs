using System.Security.Cryptography;
using System.Text;

namespace Quaverix.UpdateClient;

/// <summary>
/// Encrypts and decrypts license tokens using AES-256-GCM.
/// Key is derived from HKDF-SHA256 over the machine ID.
/// Cross-platform: Windows, Linux, macOS.
/// </summary>
public static class TokenStorage
{
    private const int NonceSize = 12; // AES-GCM standard
    private const int TagSize = 16;   // AES-GCM standard

    /// <summary>
    /// Encrypt and save a token to the file system.
    /// File format: [12-byte nonce][16-byte tag][N-byte ciphertext]
    /// </summary>
    public static void Save(string filePath, string token)
    {
        // The key comes from the machine ID, so a file copied to another machine, or written
        // before the ID changed, fails to decrypt and Load returns null.
        var key = DeriveKey();
        var plaintext = Encoding.UTF8.GetBytes(token);
        // A fresh random nonce on every save, since the key stays the same on a machine and GCM
        // must not reuse a nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // FileMode.Create truncates any previous token file.
        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        fs.Write(nonce);
        fs.Write(tag);
        fs.Write(ciphertext);
    }

    /// <summary>
    /// Load and decrypt a token from the file system.
    /// Returns null if file doesn't exist or decryption fails.
    /// </summary>
    public static string? Load(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        try
        {
            var data = File.ReadAllBytes(filePath);
            // Needs at least 29 bytes (12 nonce + 16 tag + 1); an empty token is saved as 28 bytes
            // and therefore loads as null.
            if (data.Length < NonceSize + TagSize + 1)
                return null;

            var key = DeriveKey();
            var nonce = data.AsSpan(0, NonceSize);
            var tag = data.AsSpan(NonceSize, TagSize);
            var ciphertext = data.AsSpan(NonceSize + TagSize);
            var plaintext = new byte[ciphertext.Length];

            using var aesGcm = new AesGcm(key, TagSize);
            // A wrong key or any altered byte fails the tag check and throws, which is caught
            // below.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

            return Encoding.UTF8.GetString(plaintext);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Delete the stored token file.
    /// </summary>
    public static void Delete(string filePath)
    {
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    /// <summary>
    /// Derive a 32-byte AES-256 key from the machine ID using HKDF-SHA256.
    /// The key is deterministic per-machine so stored tokens can be decrypted.
    /// </summary>
    private static byte[] DeriveKey()
    {
        // Changing the salt string or the output length makes every existing token file
        // unreadable.
        var machineId = Encoding.UTF8.GetBytes(MachineId.Get());

        // HKDF-SHA256: extract + expand
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            ikm: machineId,
            outputLength: 32, // AES-256
            salt: Encoding.UTF8.GetBytes("Quaverix.UpdateClient.TokenStorage"),
            info: null);
    }
}
