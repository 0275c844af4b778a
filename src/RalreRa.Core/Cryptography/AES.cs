/*
 * Issues and checks expiring tokens that carry their own data. A token holds AES-encrypted expiry
 * ticks plus the UTF-8 payload, with a random IV in front and an HMAC-SHA256 over IV and
 * ciphertext at the end, written as unpadded URL-safe Base64.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalreRa.Core.Cryptography
{
	public static class AES
	{
		public const int TOKEN_LIFETIME_HOURS = 24;

		// Not ConfigurationManager.AppSettings: under Mono it reads empty in a test AppDomain once System.Web is loaded.
		static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(
			ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["aesKey"].Value));
		/// <summary>
		/// Both keys derive from the aesKey setting, which must exist or the type initializer
		/// throws; hashing Key again gives a separate MAC key.
		/// </summary>
		static readonly byte[] MacKey = SHA256.Create().ComputeHash(Key);

		public static string CreateToken(string payload, TimeSpan? lifetime = null)
		{
			var expires = DateTime.UtcNow.Add(lifetime ?? TimeSpan.FromHours(TOKEN_LIFETIME_HOURS)).Ticks;
			var plain = BitConverter.GetBytes(expires).Concat(Encoding.UTF8.GetBytes(payload)).ToArray();
			using (var aes = Aes.Create())
			{
				aes.Key = Key;
				var data = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
				var token = data.Concat(new HMACSHA256(MacKey).ComputeHash(data)).ToArray();
				return Convert.ToBase64String(token).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			}
		}

		public static string ParseToken(string token)
		{
			try
			{
				var s = token.Replace('-', '+').Replace('_', '/');
				// Restores the stripped padding: length 22 gets (4-2)%4=2 '=' signs, and length 24
				// gets none.
				var bytes = Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
				var data = bytes.Take(bytes.Length - 32).ToArray();
				var mac = new HMACSHA256(MacKey).ComputeHash(data);
				// The last 32 bytes are the MAC; data must hold at least the 16-byte IV and one
				// 16-byte block.
				if (data.Length < 32 || mac.Where((b, i) => b != bytes[data.Length + i]).Count() > 0)
					return null;
				using (var aes = Aes.Create())
				{
					aes.Key = Key;
					aes.IV = data.Take(16).ToArray();
					var plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
					if (BitConverter.ToInt64(plain, 0) < DateTime.UtcNow.Ticks)
						return null;
					return Encoding.UTF8.GetString(plain, 8, plain.Length - 8);
				}
			}
			catch (Exception)
			{
				// Malformed input, including a null token, returns null rather than throwing.
				return null;
			}
		}
	}
}
