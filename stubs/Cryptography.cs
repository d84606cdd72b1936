/*
 * Stand-in for the .NET 5+ HKDF and AesGcm classes, which .NET Framework lacks, compiled into the
 * program so Connection.cs uses them unchanged. Only the members Connection calls are here; the
 * work is handed on to BouncyCastle: HKDF (RFC 5869) over SHA-256 and AES-GCM over AesEngine.
 */
namespace System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

internal static class HKDF {
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength,
        byte[]? salt = null, byte[]? info = null) {
        if (hashAlgorithmName != HashAlgorithmName.SHA256)
            throw new CryptographicException("Only SHA-256 is available.");
        var generator = new HkdfBytesGenerator(new Sha256Digest());
        generator.Init(new HkdfParameters(ikm, salt, info));
        var output = new byte[outputLength];
        generator.GenerateBytes(output, 0, outputLength);
        return output;
    }
}

internal sealed class AesGcm : IDisposable {
    readonly byte[] key;
    readonly int tagSizeInBytes;

    public AesGcm(byte[] key, int tagSizeInBytes) {
        this.key = (byte[])key.Clone();
        this.tagSizeInBytes = tagSizeInBytes;
    }

    /// <summary>Writes the ciphertext, as long as the plaintext, and the tag separately.</summary>
    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null) {
        var output = Run(true, nonce, associatedData, plaintext);
        Array.Copy(output, ciphertext, plaintext.Length);
        Array.Copy(output, plaintext.Length, tag, 0, tag.Length);
        CryptographicOperations.ZeroMemory(output);
    }

    /// <summary>Throws CryptographicException when the tag does not match; plaintext stays untouched.</summary>
    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null) {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input, 0);
        tag.CopyTo(input, ciphertext.Length);
        try {
            var output = Run(false, nonce, associatedData, input);
            output.CopyTo(plaintext, 0);
            CryptographicOperations.ZeroMemory(output);
        } catch (InvalidCipherTextException exception) {
            throw new CryptographicException("The authentication tag does not match.", exception);
        }
    }

    byte[] Run(bool encrypt, byte[] nonce, byte[]? associatedData, byte[] input) {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(key);
}
