using System.Collections.Generic;

namespace Lorveto.Core.Auth
{
	/// <summary>
	/// Which Cognito user pool to sign in to: the "auth" object of launcher.json, default.json or
	/// manifest.json, e.g. <c>{ "userPoolId": "eu-central-1_AbC", "clientId": "…" }</c>.
	/// An "endpoint" key points the client somewhere else than Cognito itself.
	/// </summary>
	public sealed class AuthConfig
	{
		public string UserPoolId = "";
		public string ClientId   = "";
		/// <summary>The "region" key, else the part of the pool id before '_'.</summary>
		public string Region     = "";
		private string endpoint  = "";

		public bool IsValid { get { return UserPoolId.Length > 0 && ClientId.Length > 0 && Region.Length > 0; } }

		public string Endpoint { get { return endpoint.Length > 0 ? endpoint : "https://cognito-idp." + Region + ".amazonaws.com/"; } }

		/// <summary>The settings of one "auth" object; null for null.</summary>
		public static AuthConfig From(Dictionary<string, object> o)
		{
			if (o == null) return null;
			var pool = MiniJson.Str(o, "userPoolId");
			int cut  = pool.IndexOf('_');
			return new AuthConfig
			{
				UserPoolId = pool,
				ClientId   = MiniJson.Str(o, "clientId"),
				Region     = MiniJson.Str(o, "region", cut > 0 ? pool.Substring(0, cut) : ""),
				endpoint   = MiniJson.Str(o, "endpoint"),
			};
		}
	}
}
