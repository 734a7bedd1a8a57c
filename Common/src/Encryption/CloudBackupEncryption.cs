/*
 * Encrypts and decrypts short strings in the SharpAESCrypt format and carries the ciphertext as
 * Base64. The passphrase is a built-in key with the caller's salt appended. The target-URL methods
 * use a small query parser to pull the auth-password value out of a URL and swap it for its
 * encrypted or decrypted form by text replacement. URLs without that parameter come back
 * unchanged. Decryption first checks for the AES header, so an already plain password passes
 * through.
 */
using System;
using System.IO;
using System.Text;
using Common.DynamicLoader.Interface;
using System.Web;
using System.Collections.Specialized;
using SharpAESCrypt;

namespace Prisafen.CloudBackup.Common.Encryption
{
	/// <summary>
	/// AES Encryption.. Wykorzystwana do szyfrowania haseł, czyli o tyle nieistotna że i tak do odszaprowania kodu konieczne jest posiadania poniższego salta i kodu źródłowego.
	/// </summary>
	public class CloudBackupEncryption : ISimpleEncryption
	{
		/// <summary>
		/// Dynamic Id of the plug-in
		/// </summary>
		public string DynamicId { get { return "SimpleEncryption"; } }
		
		public string Encrypt(string plainText, string salt)
		{
			return EncryptTextWithSalt(plainText, salt);
		}
		
		/// <summary>
		/// The plain text is URL-encoded before encryption, so decrypting gives back the encoded
		/// form, e.g. "a b" comes back as "a+b".
		/// </summary>
		public string EncryptUrlEncoded(string plainText, string salt)
		{
			var encoded = HttpUtility.UrlEncode(plainText);
			return EncryptTextWithSalt(encoded, salt);
		}

		public string Decrypt(string encryptedText, string salt)
		{
			return DecryptTextWithSalt(encryptedText, salt);
		}
		
		public string EncryptTargetUrl(string targetUrl, string salt)
		{
			return EncryptTargetUrlWithSalt(targetUrl, salt);
		}
		
		public string DecryptTargetUrl(string targetUrl, string salt)
		{
			return DecryptTargetUrlWithSalt(targetUrl, salt);
		}
		
		/// <summary>
		/// Removes only the "auth-password=value" text and keeps the separator before it, e.g.
		/// "x?a=1&amp;auth-password=p" becomes "x?a=1&amp;".
		/// </summary>
		public string GetTargetUrlWithPasswordStripped(string targetUrl)
		{
			var password = GetPasswordFromTargetUrl(targetUrl);
			return targetUrl.Replace("auth-password=" + password, "");
		}

		private readonly byte[] _password = Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER");
		
		//this is a different, NON SECRET encryption:
		private string EncryptTextWithSalt(string plainText, string salt) {
			using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(plainText))) {
				using (var outputStream = new MemoryStream()) {
					// The passphrase is the key bytes read back as UTF-8 text with the salt
					// appended; MailBackupClient passes an empty salt.
					SharpAESCrypt.SharpAESCrypt.Encrypt(Encoding.UTF8.GetString(_password) + salt, inputStream, outputStream);
					return Convert.ToBase64String(outputStream.ToArray());
				}
			}
		}
		private string DecryptTextWithSalt(string encryptedText, string salt) {
			// Convert.FromBase64String throws FormatException when the input is not Base64.
			using (var inputStream = new MemoryStream(Convert.FromBase64String(encryptedText))) {
				using (var outputStream = new MemoryStream()) {
					SharpAESCrypt.SharpAESCrypt.Decrypt(Encoding.UTF8.GetString(_password) + salt, inputStream, outputStream);
					return Encoding.UTF8.GetString(outputStream.ToArray());
				}
			}
		}
		private string EncryptTargetUrlWithSalt(string targetUrl, string salt)
		{
			// A plain substring test: any URL containing "auth-password" anywhere goes on to
			// parsing.
			if(string.IsNullOrEmpty(targetUrl) || !targetUrl.Contains("auth-password"))
				return targetUrl;
			
			var password = GetPasswordFromTargetUrl(targetUrl);
			var encryptedPass = EncryptUrlEncoded(password, salt);
			// The replacement is textual, so every occurrence of "auth-password=<old value>" in
			// the URL is rewritten.
			return targetUrl.Replace("auth-password=" + password, "auth-password=" + encryptedPass);
		}

		private string DecryptTargetUrlWithSalt(string targetUrl, string salt)
		{
			if(string.IsNullOrEmpty(targetUrl) || !targetUrl.Contains("auth-password"))
				return targetUrl;

			var password = GetPasswordFromTargetUrl(targetUrl);
			
			// quick check if can decode
			var conversionBuffer = new Span<byte>(new byte[password.Length]);
			// A value that is not Base64, or does not decode to the "AES" header every encrypted
			// value starts with, is treated as already plain and is returned unchanged.
			if(!Convert.TryFromBase64String(password, conversionBuffer, out var length) || !conversionBuffer.Slice(0, length).StartsWith("AES"u8))
				return targetUrl;
			
			// Decrypt returns the URL-encoded text that EncryptUrlEncoded stored, so the password
			// stays in encoded form inside the URL.
			var decryptedPass = Decrypt(password, salt);
			return targetUrl.Replace("auth-password=" + password, "auth-password=" + decryptedPass);
		}

		private string GetPasswordFromTargetUrl(string targetUrl)
		{
			return GetParameterFromTargetUrl(targetUrl, "auth-password");
		}
		
		private string GetParameterFromTargetUrl(string targetUrl, string parameterName)
		{
			// Splits at the first '?' only; the text after it is treated as the query.
			var splits = targetUrl.Split('?', 2);
			
			if(splits.Length < 2)
				return targetUrl;
			
			var prefix = splits[0];
			var parameters = splits[1];
			var collection = new System.Collections.Specialized.NameValueCollection();
			foreach(var pair in parameters.Split('&'))
			{
				// Splits at the first '=' only, so Base64 padding in a value survives, e.g.
				// "auth-password=abc==" gives "abc==". Pairs without '=' are skipped.
				var splitedPair = pair.Split('=', 2);
				
				if(splitedPair.Length < 2)
					continue;

				var name = splitedPair[0].Trim('?', ' ');
				var val = splitedPair[1].Trim();
				collection.Add(name, val);
			}
			// NameValueCollection.Get joins repeated names with commas and returns null when the
			// name is absent.
			return collection.Get(parameterName);
		}
	}
}
