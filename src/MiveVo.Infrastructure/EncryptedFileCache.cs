/*
 * Encrypts each entry with AES-GCM under a random 256-bit key, which is stored in cache.key in the
 * same folder as the entries. Each entry file is named after the hex of its key's UTF-8 bytes and
 * holds the nonce, then the tag, then the ciphertext. A single lock serializes every operation.
 * Clear deletes the whole folder, key included, so later Sets create a new key. Get returns null
 * when the entry or the key file is missing, or when decryption fails.
 */
using System.Security.Cryptography;
using System.Text;
using MiveVo.Core.Ports;

namespace MiveVo.Infrastructure;

/// <summary>
/// One AES-GCM encrypted file per key; the key is created on first use and kept beside them.
/// </summary>
public sealed class EncryptedFileCache : ISecureCache
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string KeyFileName = "cache.key";

    private readonly string directory;
    private readonly object gate = new();

    public EncryptedFileCache(string directory)
    {
        this.directory = directory;
    }

    public void Set(string key, byte[] data)
    {
        lock (gate)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[data.Length];
            using (var aes = new AesGcm(LoadOrCreateKey(), TagSize))
            {
                aes.Encrypt(nonce, data, cipher, tag);
            }

            // Each file is 28 bytes longer than its value: a 100-byte value gives a 128-byte file.
            // Get reads the nonce from bytes 0 to 11, the tag from bytes 12 to 27 and the
            // ciphertext from byte 28 on.
            File.WriteAllBytes(EntryPath(key), [.. nonce, .. tag, .. cipher]);
        }
    }

    public byte[]? Get(string key)
    {
        lock (gate)
        {
            try
            {
                var path = EntryPath(key);
                var keyPath = Path.Combine(directory, KeyFileName);
                if (!File.Exists(path) || !File.Exists(keyPath))
                {
                    return null;
                }

                var stored = File.ReadAllBytes(path);
                // A file shorter than 28 bytes gives a negative array length here, which throws
                // and is caught as null.
                var plain = new byte[stored.Length - NonceSize - TagSize];
                using var aes = new AesGcm(File.ReadAllBytes(keyPath), TagSize);
                aes.Decrypt(
                    stored.AsSpan(0, NonceSize),
                    stored.AsSpan(NonceSize + TagSize),
                    stored.AsSpan(NonceSize, TagSize),
                    plain);
                return plain;
            }
            catch
            {
                // Tampered, truncated or written under another key.
                return null;
            }
        }
    }

    public void Remove(string key)
    {
        lock (gate)
        {
            // File.Delete does not treat a missing file as an error.
            File.Delete(EntryPath(key));
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    private byte[] LoadOrCreateKey()
    {
        // Creating the folder here lets Set work again after Clear has removed it.
        Directory.CreateDirectory(directory);
        var keyPath = Path.Combine(directory, KeyFileName);
        if (File.Exists(keyPath))
        {
            return File.ReadAllBytes(keyPath);
        }

        // A 32-byte key selects AES-256.
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(keyPath, key);
        return key;
    }

    // Hex of the key's bytes keeps any key a valid file name.
    private string EntryPath(string key) =>
        Path.Combine(directory, Convert.ToHexString(Encoding.UTF8.GetBytes(key)) + ".bin");
}
