/*
 * Checks salted string encryption and its use on target URLs. There, only the auth-password query
 * value is encrypted, decrypted or stripped, and the rest of the URL stays as written.
 */
using System.Security.Cryptography;
using Prisafen.CloudBackup.Common.Encryption;
using Xunit;

namespace Backend.Tests.Common;

public class EncryptionTests
{
    private readonly CloudBackupEncryption _enc = new();

    [Fact]
    public void EncryptsAndDecryptsWithTheSameSaltOnly()
    {
        var secret = _enc.Encrypt("pa$$ wörd", "salt1");
        Assert.NotEqual("pa$$ wörd", secret);
        Assert.Equal("pa$$ wörd", _enc.Decrypt(secret, "salt1"));
        // The salt takes part in the key, so decrypting with another salt throws.
        Assert.ThrowsAny<CryptographicException>(() => _enc.Decrypt(secret, "salt2"));
    }

    [Fact]
    public void TargetUrlPasswordIsEncryptedUrlEncodedAndStripped()
    {
        const string plain = "ftp://host/$dir$?auth-username=u&auth-password=a+b&use-ssl=true";
        var encrypted = _enc.EncryptTargetUrl(plain, "s");
        Assert.DoesNotContain("auth-password=a+b", encrypted);
        Assert.StartsWith("ftp://host/$dir$?auth-username=u&auth-password=", encrypted);
        // The password was URL-encoded before encryption, so it comes back encoded.
        Assert.Equal("ftp://host/$dir$?auth-username=u&auth-password=a%2bb&use-ssl=true", _enc.DecryptTargetUrl(encrypted, "s"));
        // Stripping drops the whole auth-password pair but keeps the ampersands on both sides of
        // it.
        Assert.Equal("ftp://host/$dir$?auth-username=u&&use-ssl=true", _enc.GetTargetUrlWithPasswordStripped(plain));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("file:///backup/$dir$?auth-username=u")]
    [InlineData("ftp://h/?auth-password=not_base64!")]
    [InlineData("ftp://h/?auth-password=abcd1234")]
    public void TargetUrlsWithoutAnEncryptedPasswordPassThrough(string url)
    {
        Assert.Equal(url, _enc.DecryptTargetUrl(url, "s"));
        // Encryption is checked only for URLs without a password, because encrypting one changes
        // it. A value that is not Base64, or is Base64 but not a ciphertext, must pass through
        // DecryptTargetUrl unchanged.
        if (url == null || !url.Contains("auth-password"))
            Assert.Equal(url, _enc.EncryptTargetUrl(url, "s"));
    }
}
