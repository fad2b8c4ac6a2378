using System;
using System.Collections.Generic;
using System.Text;

namespace Lorveto.Core.Auth
{
	public static class Jwt
	{
		public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>The claim set of a JWT, or null if it can't be decoded.</summary>
		public static Dictionary<string, object> Claims(string jwt)
		{
			if (string.IsNullOrEmpty(jwt)) return null;
			var parts = jwt.Split('.');
			// Only the payload segment is decoded. Header and signature are not looked at.
			if (parts.Length < 2) return null;
			try
			{
				var json = Encoding.UTF8.GetString(Base64Url(parts[1]));
				return MiniJson.ParseObject(json);
			}
			catch { return null; }
		}

		/// <summary>base64url → bytes, tolerant of missing padding.</summary>
		public static byte[] Base64Url(string s)
		{
			s = s.Replace('-', '+').Replace('_', '/');
			// Restores the padding that base64url drops: length 22 gets "==", 23 gets "=". A
			// length of 4n+1 cannot be valid and makes FromBase64String throw.
			switch (s.Length % 4)
			{
				case 2: s += "=="; break;
				case 3: s += "=";  break;
			}
			return Convert.FromBase64String(s);
		}
	}
}
