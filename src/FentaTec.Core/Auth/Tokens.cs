using System;

namespace Lorveto.Core.Auth
{
	/// <summary>The tokens of one sign-in, and who they belong to (from the ID token's claims).</summary>
	public sealed class Tokens
	{
		public string   IdToken      = "";
		public string   AccessToken  = "";
		public string   RefreshToken = "";
		public DateTime ExpiresUtc;

		public string Sub   = "";
		public string Email = "";
		public string Name  = "";
		/// <summary>Member of the pool's "approved" group: may download and play.</summary>
		public bool   Approved;

		public string DisplayName { get { return string.IsNullOrWhiteSpace(Name) ? Email : Name; } }

		public void ReadClaims()
		{
			var c = Jwt.Claims(IdToken);
			if (c == null) return;
			Sub      = MiniJson.Str(c, "sub");
			Email    = MiniJson.Str(c, "email");
			Name     = MiniJson.Str(c, "name");
			Approved = MiniJson.List(c, "cognito:groups").Contains("approved");
		}
	}

	/// <summary>What a sign-in step gives: tokens, or a challenge to answer first.</summary>
	public sealed class SignInResult
	{
		public Tokens Tokens;
		public string Challenge;
		public string Session;

		public bool NeedsNewPassword { get { return Challenge == "NEW_PASSWORD_REQUIRED"; } }
	}
}
