/*
 * Seals byte arrays with AES-GCM under a 32-byte key kept in keyfile.bin beneath the vault root,
 * and opens them again. Protect and Unprotect each get the key from GetOrCreateKey, which creates
 * the file on first use under a lock. Both clear their copy of the key once the cipher is done
 * with it. A blob is the eight-byte magic, a 12-byte nonce, the ciphertext and a 16-byte tag. The
 * magic plus the caller's entropy form the associated data, so opening a blob needs the same
 * entropy it was sealed with.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RenteMex.Vault;

namespace RenteMex.Platform;

/// <summary>Encrypts data with AES-GCM using a local keyfile.bin.</summary>
public static class FileProtection
{
    private static readonly byte[] Magic = "QEYETFP1"u8.ToArray();
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] plain, byte[] entropy)
    {
        var key = GetOrCreateKey();
        // A fresh random nonce per call; it is stored in the blob so Unprotect can read it back.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, cipher, tag, AssociatedData(entropy));
        Array.Clear(key, 0, key.Length);
        // Example: a 100-byte plaintext gives 8 + 12 + 100 + 16 = 136 bytes.
        var blob = new byte[Magic.Length + nonce.Length + cipher.Length + tag.Length];
        Buffer.BlockCopy(Magic, 0, blob, 0, Magic.Length);
        Buffer.BlockCopy(nonce, 0, blob, Magic.Length, nonce.Length);
        Buffer.BlockCopy(cipher, 0, blob, Magic.Length + nonce.Length, cipher.Length);
        Buffer.BlockCopy(tag, 0, blob, Magic.Length + nonce.Length + cipher.Length, tag.Length);
        return blob;
    }

    public static byte[] Unprotect(byte[] blob, byte[] entropy)
    {
        // The shortest valid blob is 36 bytes (empty plaintext); a shorter one or a wrong prefix
        // is rejected before the key is loaded.
        if (blob.Length < Magic.Length + 12 + 16 || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("Not a SELTANIA protected file.");
        var key = GetOrCreateKey();
        try
        {
            var nonce = blob.AsSpan(Magic.Length, 12).ToArray();
            var cipher = blob.AsSpan(Magic.Length + 12, blob.Length - Magic.Length - 12 - 16).ToArray();
            var tag = blob.AsSpan(blob.Length - 16, 16).ToArray();
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(entropy));
            return plain;
        }
        finally
        {
            Array.Clear(key, 0, key.Length);
        }
    }

    private static byte[] AssociatedData(byte[] entropy)
    {
        var aad = new byte[Magic.Length + entropy.Length];
        Buffer.BlockCopy(Magic, 0, aad, 0, Magic.Length);
        Buffer.BlockCopy(entropy, 0, aad, Magic.Length, entropy.Length);
        return aad;
    }

    private static string KeyPath => Path.Combine(VaultStore.RootPath, "keyfile.bin");

    private static byte[] GetOrCreateKey()
    {
        // The lock stops two threads in this process from both creating a key. Writing to a temp
        // file and then moving it means the key file appears only once it is fully written.
        lock (Gate)
        {
            var path = KeyPath;
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            TryChmod(dir, "700");
            if (!File.Exists(path))
            {
                var key = RandomNumberGenerator.GetBytes(32);
                var tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fs.Write(key, 0, key.Length);
                    fs.Flush();
                }
                TryChmod(tmp, "600");
                File.Move(tmp, path, true);
                Array.Clear(key, 0, key.Length);
            }
            var key32 = File.ReadAllBytes(path);
            // A key of the wrong length is refused rather than replaced, since a new key could not
            // open blobs sealed with the old one.
            if (key32.Length != 32)
                throw new CryptographicException("SELTANIA keyfile is corrupt; restore keyfile.bin from backup.");
            return key32;
        }
    }

    private static void TryChmod(string path, string mode)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "chmod",
                ArgumentList = { mode, path },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Waits at most two seconds, and the exit code is not checked.
            p?.WaitForExit(2000);
        }
        catch
        {
            // Permissions stay at their defaults where chmod is unavailable.
        }
    }
}
