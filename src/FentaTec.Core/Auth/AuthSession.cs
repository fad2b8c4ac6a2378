using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Lorveto.Core.Auth
{
	/// <summary>The saved sign-in, kept in session.json in the launcher's folder between runs.</summary>
	public static class AuthSession
	{
		public static string File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.json");

		public static void Save(Tokens t)
		{
			System.IO.File.WriteAllText(File, MiniJson.Serialize(new Dictionary<string, object>
			{
				{ "idToken",      t.IdToken },
				{ "accessToken",  t.AccessToken },
				{ "refreshToken", t.RefreshToken },
				{ "expires",      (long)(t.ExpiresUtc - Jwt.Epoch).TotalSeconds },
				{ "email",        t.Email },
				{ "name",         t.Name },
			}));
		}

		/// <summary>The saved tokens as they are, or null when nothing (readable) is saved.</summary>
		public static Tokens Load()
		{
			var o = System.IO.File.Exists(File) ? MiniJson.ParseObject(System.IO.File.ReadAllText(File)) : null;
			if (o == null) return null;
			var t = new Tokens
			{
				IdToken      = MiniJson.Str(o, "idToken"),
				AccessToken  = MiniJson.Str(o, "accessToken"),
				RefreshToken = MiniJson.Str(o, "refreshToken"),
				ExpiresUtc   = Jwt.Epoch.AddSeconds(MiniJson.Int(o, "expires")),
			};
			t.ReadClaims();
			if (string.IsNullOrEmpty(t.Email)) t.Email = MiniJson.Str(o, "email");
			if (string.IsNullOrEmpty(t.Name))  t.Name  = MiniJson.Str(o, "name");
			return t;
		}

		public static void Clear()
		{
			if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
		}

		/// <summary>
		/// The saved tokens, refreshed (and saved again) when less than <paramref name="minLeft"/>
		/// is left of them; null when nothing is saved.
		/// </summary>
		public static async Task<Tokens> LoadValid(Cognito cognito, TimeSpan minLeft)
		{
			var t = Load();
			if (t == null || t.ExpiresUtc - DateTime.UtcNow >= minLeft) return t;
			t = await cognito.Refresh(t).ConfigureAwait(false);
			Save(t);
			return t;
		}
	}
}
