/*
 * Turns credential text into a prefixed Base64 string and back. On Windows it uses current-user
 * DPAPI with "dpapi:". Elsewhere it uses AES-GCM with "aesgcm:" and a 32-byte key file that is
 * created in the data directory on first use. The Entropy bytes serve as DPAPI entropy and as
 * AES-GCM associated data, so Protect and Unprotect must agree on them.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// Protege las credenciales guardadas en disco. En Windows usa DPAPI (ligada al usuario de Windows);
/// en macOS y Linux cifra con AES-GCM usando una clave aleatoria guardada junto a los datos.
/// El marcador del principio indica el método.
/// </summary>
public sealed class CredentialProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValsaRo.Credenciales.v1");

    private string dataDirectory;

    public CredentialProtector(string dataDirectory) => this.dataDirectory = dataDirectory;

    public string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        if (OperatingSystem.IsWindows())
            return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));

        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(LoadOrCreateKey(), tagSizeInBytes: tag.Length))
            aes.Encrypt(nonce, data, cipher, tag, Entropy);
        // The payload is a 12-byte nonce, then the 16-byte tag, then the ciphertext. For example,
        // 5 UTF-8 bytes give 33 raw bytes before Base64.
        return "aesgcm:" + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string? Unprotect(string value)
    {
        try
        {
            // A "dpapi:" value read outside Windows matches neither branch and so returns null.
            if (value.StartsWith("dpapi:", StringComparison.Ordinal) && OperatingSystem.IsWindows())
            {
                var data = Convert.FromBase64String(value["dpapi:".Length..]);
                var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            if (value.StartsWith("aesgcm:", StringComparison.Ordinal))
            {
                var raw = Convert.FromBase64String(value["aesgcm:".Length..]);
                var nonce = raw.AsSpan(0, 12);
                var tag = raw.AsSpan(12, 16);
                var cipher = raw.AsSpan(28);
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(LoadOrCreateKey(), tagSizeInBytes: 16);
                aes.Decrypt(nonce, cipher, tag, plain, Entropy);
                return Encoding.UTF8.GetString(plain);
            }
        }
        catch (CryptographicException)
        {
            // Clave perdida o credencial de otro entorno: la entrada queda sin contraseña.
        }
        catch (FormatException)
        {
        }
        // The method reaches this point for an unknown prefix, bad Base64, or failed decryption or
        // authentication.
        return null;
    }

    private byte[] LoadOrCreateKey()
    {
        var path = Path.Combine(dataDirectory, ".llave");
        // An existing key file is used as is. If it is replaced, earlier "aesgcm:" values no
        // longer decrypt.
        if (File.Exists(path)) return File.ReadAllBytes(path);

        Directory.CreateDirectory(dataDirectory);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        // Outside Windows, the key file is limited to read and write by its owner.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
