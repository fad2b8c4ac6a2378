/*
 * Wraps the Cognito user-pool JSON action API. Each public action builds a dictionary body and
 * hands it to Call, which posts it with an X-Amz-Target header naming the action and turns error
 * statuses into AuthException. SignIn and CompleteNewPassword pass the reply through ToResult,
 * which either returns a challenge or reads tokens via ReadTokens. Refresh reads the tokens
 * directly and fills any missing fields from the old tokens. Every address goes through Norm, so
 * differently cased or padded input maps to the same username.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Lorveto.Core.Auth
{
	/// <summary>
	/// Thin client for the Cognito User Pool's JSON action API
	/// (https://cognito-idp.&lt;region&gt;.amazonaws.com/, X-Amz-Target based). Only the calls a
	/// sign-in launcher needs. Service errors surface as <see cref="AuthException"/> carrying
	/// Cognito's error type as the code.
	/// </summary>
	public sealed class Cognito
	{
		/// <summary>
		/// Supplies the ClientId placed in most bodies and the Endpoint that Call posts to.
		/// </summary>
		private readonly AuthConfig cfg;
		private readonly HttpClient http;
		/// <summary>
		/// Created on first use by any instance built without its own client, then reused by all
		/// such instances.
		/// </summary>
		private static HttpClient shared;

		public AuthConfig Config { get { return cfg; } }

		public Cognito(AuthConfig cfg, HttpClient http = null)
		{
			if (cfg == null) throw new ArgumentNullException("cfg");
			this.cfg  = cfg;
			// A caller-supplied client is used as given; otherwise the lazily built shared one is
			// used.
			this.http = http ?? Shared;
		}

		/// <summary>
		/// A request that passes the 20-second timeout fails inside SendAsync, and Call reports
		/// that as an AuthException with code "network".
		/// </summary>
		private static HttpClient Shared { get { return shared ?? (shared = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }); } }

		// ------------------------------------------------------------- public actions --------

		/// <summary>Verifies email+password. May instead return a NEW_PASSWORD_REQUIRED challenge.</summary>
		public async Task<SignInResult> SignIn(string email, string password)
		{
			// A null password is sent as an empty string, so the request body always has a string
			// value.
			var r = await Call("InitiateAuth", new Dictionary<string, object> {
				{ "AuthFlow", "USER_PASSWORD_AUTH" },
				{ "ClientId", cfg.ClientId },
				{ "AuthParameters", new Dictionary<string, object> { { "USERNAME", Norm(email) }, { "PASSWORD", password ?? "" } } },
			});
			// The raw email is passed so ToResult can fill Tokens.Email when the token claims do
			// not provide one.
			return ToResult(r, email);
		}

		/// <summary>
		/// Finishes a first-time login: the user picks their own password (plus a nickname while
		/// we're there) in exchange for the session from <see cref="SignIn"/>.
		/// </summary>
		public async Task<SignInResult> CompleteNewPassword(string email, string session, string newPassword, string name)
		{
			var answers = new Dictionary<string, object> {
				{ "USERNAME", Norm(email) },
				{ "NEW_PASSWORD", newPassword ?? "" },
			};
			// The name is added under "userAttributes.name" only when it has non-blank content,
			// and it is trimmed first.
			if (!string.IsNullOrWhiteSpace(name)) answers["userAttributes.name"] = name.Trim();
			// The session must be the one returned with the NEW_PASSWORD_REQUIRED challenge; null
			// is sent as an empty string.
			var r = await Call("RespondToAuthChallenge", new Dictionary<string, object> {
				{ "ChallengeName", "NEW_PASSWORD_REQUIRED" },
				{ "ClientId", cfg.ClientId },
				{ "Session", session ?? "" },
				{ "ChallengeResponses", answers },
			});
			return ToResult(r, email);
		}

		/// <summary>Trades the refresh token for a new set of tokens.</summary>
		public async Task<Tokens> Refresh(Tokens old)
		{
			// Uses the same code the service returns for a rejected token, so callers that treat
			// any code other than "network" as a rejection also sign out here.
			if (old == null || string.IsNullOrEmpty(old.RefreshToken)) throw new AuthException("NotAuthorizedException", "Not signed in.");
			var r = await Call("InitiateAuth", new Dictionary<string, object> {
				{ "AuthFlow", "REFRESH_TOKEN_AUTH" },
				{ "ClientId", cfg.ClientId },
				{ "AuthParameters", new Dictionary<string, object> { { "REFRESH_TOKEN", old.RefreshToken } } },
			});
			// ReadTokens returns null when AuthenticationResult is absent or has no IdToken, and
			// that case becomes the "session expired" error.
			var ar = MiniJson.Obj(r, "AuthenticationResult");
			var t = ReadTokens(ar);
			if (t == null) throw new AuthException("NotAuthorizedException", "Session expired, please sign in again.");
			// A refresh may come back without a refresh token; keep the old one then.
			if (string.IsNullOrEmpty(t.RefreshToken)) t.RefreshToken = old.RefreshToken;
			// Email and Name come from the new token's claims, and the old values are kept when
			// the claims leave them empty.
			if (string.IsNullOrEmpty(t.Email))        t.Email        = old.Email;
			if (string.IsNullOrEmpty(t.Name))         t.Name         = old.Name;
			return t;
		}

		/// <summary>
		/// The normalized address is used both as the username and as the email attribute. The
		/// response body is discarded.
		/// </summary>
		public Task SignUp(string email, string password, string name)
		{
			return Call("SignUp", new Dictionary<string, object> {
				{ "ClientId", cfg.ClientId },
				{ "Username", Norm(email) },
				{ "Password", password ?? "" },
				{ "UserAttributes", new List<object> {
					new Dictionary<string, object> { { "Name", "email" }, { "Value", Norm(email) } },
					new Dictionary<string, object> { { "Name", "name" },  { "Value", (name ?? "").Trim() } },
				} },
			});
		}

		/// <summary>
		/// The code is trimmed so pasted whitespace is not sent.
		/// </summary>
		public Task ConfirmSignUp(string email, string code)
		{
			return Call("ConfirmSignUp", new Dictionary<string, object> {
				{ "ClientId", cfg.ClientId },
				{ "Username", Norm(email) },
				{ "ConfirmationCode", (code ?? "").Trim() },
			});
		}

		public Task ResendConfirmationCode(string email)
		{
			return Call("ResendConfirmationCode", new Dictionary<string, object> {
				{ "ClientId", cfg.ClientId },
				{ "Username", Norm(email) },
			});
		}

		public Task ForgotPassword(string email)
		{
			return Call("ForgotPassword", new Dictionary<string, object> {
				{ "ClientId", cfg.ClientId },
				{ "Username", Norm(email) },
			});
		}

		public Task ConfirmForgotPassword(string email, string code, string newPassword)
		{
			return Call("ConfirmForgotPassword", new Dictionary<string, object> {
				{ "ClientId", cfg.ClientId },
				{ "Username", Norm(email) },
				{ "ConfirmationCode", (code ?? "").Trim() },
				{ "Password", newPassword ?? "" },
			});
		}

		/// <summary>Changes the display name (the `name` attribute).</summary>
		public Task ChangeName(Tokens t, string name)
		{
			return Call("UpdateUserAttributes", new Dictionary<string, object> {
				{ "AccessToken", t.AccessToken },
				{ "UserAttributes", new List<object> { new Dictionary<string, object> { { "Name", "name" }, { "Value", (name ?? "").Trim() } } } },
			});
		}

		/// <summary>Best-effort token revocation; never throws.</summary>
		public async Task SignOut(Tokens t)
		{
			// RevokeToken takes the refresh token, so without one there is nothing to revoke.
			if (t == null || string.IsNullOrEmpty(t.RefreshToken)) return;
			// Every failure, including network errors, is swallowed.
			try { await Call("RevokeToken", new Dictionary<string, object> { { "ClientId", cfg.ClientId }, { "Token", t.RefreshToken } }); } catch { }
		}

		// --------------------------------------------------------------------------------

		private static string Norm(string email) { return (email ?? "").Trim().ToLowerInvariant(); }

		/// <summary>
		/// If a challenge is present, Challenge and Session are filled in and any challenge other
		/// than NEW_PASSWORD_REQUIRED throws. Otherwise tokens are required.
		/// </summary>
		private SignInResult ToResult(Dictionary<string, object> r, string email)
		{
			var res = new SignInResult();
			var ch = MiniJson.Str(r, "ChallengeName", null);
			if (!string.IsNullOrEmpty(ch))
			{
				res.Challenge = ch;
				res.Session   = MiniJson.Str(r, "Session", "");
				if (ch != "NEW_PASSWORD_REQUIRED")
					throw new AuthException("UnsupportedChallenge", "This account needs '" + ch + "', which the launcher doesn't support.");
				return res;
			}
			res.Tokens = ReadTokens(MiniJson.Obj(r, "AuthenticationResult"));
			if (res.Tokens == null) throw new AuthException("BadResponse", "Sign-in returned no tokens.");
			// Falls back to the normalized sign-in address when the claims carry no email.
			if (string.IsNullOrEmpty(res.Tokens.Email)) res.Tokens.Email = Norm(email);
			return res;
		}

		private static Tokens ReadTokens(Dictionary<string, object> ar)
		{
			if (ar == null) return null;
			// Expiry is computed from the local clock. For example, ExpiresIn 3600 received at
			// 12:00 UTC gives 13:00 UTC.
			var t = new Tokens
			{
				IdToken      = MiniJson.Str(ar, "IdToken", ""),
				AccessToken  = MiniJson.Str(ar, "AccessToken", ""),
				RefreshToken = MiniJson.Str(ar, "RefreshToken", ""),
				ExpiresUtc   = DateTime.UtcNow.AddSeconds(MiniJson.Int(ar, "ExpiresIn", 3600)),
			};
			// Claims are read from the IdToken, so a result without one counts as no tokens.
			if (string.IsNullOrEmpty(t.IdToken)) return null;
			t.ReadClaims();
			return t;
		}

		private async Task<Dictionary<string, object>> Call(string op, Dictionary<string, object> body)
		{
			HttpResponseMessage resp;
			string text;
			try
			{
				var req = new HttpRequestMessage(HttpMethod.Post, cfg.Endpoint);
				// For example, op "InitiateAuth" produces
				// "AWSCognitoIdentityProviderService.InitiateAuth".
				req.Headers.TryAddWithoutValidation("X-Amz-Target", "AWSCognitoIdentityProviderService." + op);
				req.Content = new StringContent(MiniJson.Serialize(body), Encoding.UTF8);
				// Replaces the text/plain type that StringContent sets, because the API expects
				// the amz-json media type.
				req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-amz-json-1.1");
				resp = await http.SendAsync(req).ConfigureAwait(false);
				text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
			catch (Exception ex) when (!(ex is AuthException))
			{
				// Transport, timeout and body-read failures all get code "network".
				// Account.Recheck relies on this code to keep the current state.
				throw new AuthException("network", ex.Message);
			}

			// An empty or unparsable body becomes an empty dictionary, so the error path can still
			// build a type.
			var obj = MiniJson.ParseObject(text) ?? new Dictionary<string, object>();
			if (!resp.IsSuccessStatusCode)
			{
				// The fallback is the status code, for example "HTTP 500". A value like
				// "prefix#NotAuthorizedException" is cut to "NotAuthorizedException".
				var type = MiniJson.Str(obj, "__type", "HTTP " + (int)resp.StatusCode);
				var hash = type.IndexOf('#');
				if (hash >= 0) type = type.Substring(hash + 1);
				// Reads "message" first, then "Message", and finally falls back to the type
				// itself.
				var msg  = MiniJson.Str(obj, "message", MiniJson.Str(obj, "Message", type));
				throw new AuthException(type, msg);
			}
			return obj;
		}
	}
}
