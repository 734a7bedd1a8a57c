// Stand-in for the host program's SharpAESCrypt library: password-based AES-256 (CBC), PBKDF2 keys, HMAC check.
using System.Security.Cryptography;

namespace SharpAESCrypt
{
    public static class SharpAESCrypt
    {
        private static readonly byte[] Magic = { (byte)'A', (byte)'E', (byte)'S', 2 };

        private static (byte[] aes, byte[] mac) Keys(string password, byte[] salt)
        {
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 8192, HashAlgorithmName.SHA256, 64);
            return (key[..32], key[32..]);
        }

        public static void Encrypt(string password, Stream input, Stream output)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var (aesKey, macKey) = Keys(password, salt);
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.GenerateIV();
            var plain = new MemoryStream();
            input.CopyTo(plain);
            var cipher = aes.EncryptCbc(plain.ToArray(), aes.IV);
            output.Write(Magic);
            output.Write(salt);
            output.Write(aes.IV);
            output.Write(cipher);
            output.Write(HMACSHA256.HashData(macKey, aes.IV.Concat(cipher).ToArray()));
        }

        public static void Decrypt(string password, Stream input, Stream output)
        {
            var data = new MemoryStream();
            input.CopyTo(data);
            var all = data.ToArray();
            if (all.Length < 4 + 16 + 16 + 32 || !all.AsSpan(0, 4).SequenceEqual(Magic))
                throw new CryptographicException("Invalid password or corrupted data");
            var salt = all[4..20];
            var ivAndCipher = all[20..^32];
            var (aesKey, macKey) = Keys(password, salt);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, ivAndCipher), all[^32..]))
                throw new CryptographicException("Invalid password or corrupted data");
            using var aes = Aes.Create();
            aes.Key = aesKey;
            output.Write(aes.DecryptCbc(ivAndCipher[16..], ivAndCipher[..16]));
        }
    }
}
