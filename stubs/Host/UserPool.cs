// Stand-in for the AWS Cognito user pool (a sign-in service, not rebuilt here). It answers the
// JSON actions that the launcher's Cognito class calls, plus AdminCreateUser and
// AdminAddUserToGroup for an operator. Users live in memory; e-mail codes are "sent" by writing
// them to the output; tokens are JWTs signed with a key made at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Lorveto.Core;
using Lorveto.Core.Auth;

sealed class PoolError : Exception
{
	public readonly string Type;
	public PoolError(string type, string message) : base(message) { Type = type; }
}

sealed class UserPool
{
	sealed class User
	{
		public string Email, Password, Name, Sub = Guid.NewGuid().ToString(), Code;
		public bool Confirmed, MustChangePassword;
		public readonly HashSet<string> Groups = new HashSet<string>();
	}

	const int ExpiresIn = 3600;
	readonly Dictionary<string, User> users = new Dictionary<string, User>();
	readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(), sessions = new Dictionary<string, string>();
	readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
	readonly byte[] key = new byte[32];
	readonly object gate = new object();

	public UserPool() { rng.GetBytes(key); }

	public Dictionary<string, object> Call(string action, Dictionary<string, object> q)
	{
		lock (gate)
		{
			var p = MiniJson.Obj(q, "AuthParameters");
			switch (action)
			{
				case "InitiateAuth":
					if (MiniJson.Str(q, "AuthFlow") == "REFRESH_TOKEN_AUTH")
					{
						if (!refreshTokens.TryGetValue(MiniJson.Str(p, "REFRESH_TOKEN"), out var owner)) throw new PoolError("NotAuthorizedException", "Invalid Refresh Token");
						return Tokens(users[owner], false);
					}
					if (MiniJson.Str(q, "AuthFlow") != "USER_PASSWORD_AUTH") throw new PoolError("InvalidParameterException", "Unsupported AuthFlow");
					var u = Find(MiniJson.Str(p, "USERNAME"));
					if (u.Password != MiniJson.Str(p, "PASSWORD")) throw new PoolError("NotAuthorizedException", "Incorrect username or password.");
					if (!u.Confirmed) throw new PoolError("UserNotConfirmedException", "User is not confirmed.");
					if (!u.MustChangePassword) return Tokens(u, true);
					var session = Random(24);
					// In this stub a challenge session stays open until it is answered, unlike
					// Cognito, where sessions expire after minutes.
					sessions[session] = u.Email;
					return new Dictionary<string, object> { { "ChallengeName", "NEW_PASSWORD_REQUIRED" }, { "Session", session }, { "ChallengeParameters", new Dictionary<string, object>() } };

				case "RespondToAuthChallenge":
					if (!sessions.TryGetValue(MiniJson.Str(q, "Session"), out var email)) throw new PoolError("NotAuthorizedException", "Invalid session for the user, session is expired.");
					var answers = MiniJson.Obj(q, "ChallengeResponses");
					u = users[email];
					u.Password = Policy(MiniJson.Str(answers, "NEW_PASSWORD"));
					u.Name = MiniJson.Str(answers, "userAttributes.name", u.Name);
					u.MustChangePassword = false;
					sessions.Remove(MiniJson.Str(q, "Session"));
					return Tokens(u, true);

				case "SignUp":
					email = Norm(MiniJson.Str(q, "Username"));
					if (users.ContainsKey(email)) throw new PoolError("UsernameExistsException", "An account with the given email already exists.");
					u = new User { Email = email, Password = Policy(MiniJson.Str(q, "Password")), Name = Attribute(q, "name") };
					users[email] = u;
					SendCode(u);
					return new Dictionary<string, object> { { "UserConfirmed", false }, { "UserSub", u.Sub } };

				case "ConfirmSignUp":
					u = Find(MiniJson.Str(q, "Username"));
					CheckCode(u, MiniJson.Str(q, "ConfirmationCode"));
					u.Confirmed = true;
					return new Dictionary<string, object>();

				case "ResendConfirmationCode":
					u = Find(MiniJson.Str(q, "Username"));
					if (u.Confirmed) throw new PoolError("InvalidParameterException", "User is already confirmed.");
					SendCode(u);
					return new Dictionary<string, object>();

				case "ForgotPassword":
					SendCode(Find(MiniJson.Str(q, "Username")));
					return new Dictionary<string, object>();

				case "ConfirmForgotPassword":
					u = Find(MiniJson.Str(q, "Username"));
					CheckCode(u, MiniJson.Str(q, "ConfirmationCode"));
					u.Password = Policy(MiniJson.Str(q, "Password"));
					return new Dictionary<string, object>();

				case "UpdateUserAttributes":
					var claims = Verify(MiniJson.Str(q, "AccessToken"), "access") ?? throw new PoolError("NotAuthorizedException", "Invalid Access Token");
					u = users[MiniJson.Str(claims, "username")];
					u.Name = Attribute(q, "name") ?? u.Name;
					return new Dictionary<string, object>();

				case "RevokeToken":
					refreshTokens.Remove(MiniJson.Str(q, "Token"));
					return new Dictionary<string, object>();

				case "AdminCreateUser":
					email = Norm(MiniJson.Str(q, "Username"));
					if (users.ContainsKey(email)) throw new PoolError("UsernameExistsException", "User account already exists.");
					u = new User { Email = email, Password = MiniJson.Str(q, "TemporaryPassword", Random(9)), Name = Attribute(q, "name"), Confirmed = true, MustChangePassword = true };
					users[email] = u;
					Console.WriteLine("[cognito] temporary password for " + email + ": " + u.Password);
					return new Dictionary<string, object> { { "User", new Dictionary<string, object> { { "Username", email } } } };

				case "AdminAddUserToGroup":
					Find(MiniJson.Str(q, "Username")).Groups.Add(MiniJson.Str(q, "GroupName"));
					return new Dictionary<string, object>();

				default:
					throw new PoolError("UnknownOperationException", "Unknown action " + action);
			}
		}
	}

	/// <summary>The claims of a token this pool signed, of the given use, unexpired; else null.</summary>
	public Dictionary<string, object> Verify(string jwt, string use)
	{
		var parts = (jwt ?? "").Split('.');
		if (parts.Length != 3 || parts[2] != Sign(parts[0] + "." + parts[1])) return null;
		var claims = Jwt.Claims(jwt);
		bool fresh = MiniJson.Int(claims, "exp") > (long)(DateTime.UtcNow - Jwt.Epoch).TotalSeconds;
		return fresh && MiniJson.Str(claims, "token_use") == use ? claims : null;
	}

	Dictionary<string, object> Tokens(User u, bool withRefresh)
	{
		long exp = (long)(DateTime.UtcNow - Jwt.Epoch).TotalSeconds + ExpiresIn;
		var result = new Dictionary<string, object>
		{
			{ "IdToken", Token(new Dictionary<string, object> { { "sub", u.Sub }, { "email", u.Email }, { "name", u.Name ?? "" },
				{ "cognito:groups", u.Groups.ToList() }, { "token_use", "id" }, { "exp", exp }, { "jti", Guid.NewGuid().ToString() } }) },
			{ "AccessToken", Token(new Dictionary<string, object> { { "sub", u.Sub }, { "username", u.Email }, { "token_use", "access" }, { "exp", exp } }) },
			{ "ExpiresIn", ExpiresIn },
			{ "TokenType", "Bearer" },
		};
		if (withRefresh)
		{
			var refresh = Random(32);
			refreshTokens[refresh] = u.Email;
			result["RefreshToken"] = refresh;
		}
		return new Dictionary<string, object> { { "AuthenticationResult", result } };
	}

	string Token(Dictionary<string, object> claims)
	{
		string body = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(MiniJson.Serialize(claims)));
		return body + "." + Sign(body);
	}

	string Sign(string body)
	{
		using (var h = new HMACSHA256(key)) return B64(h.ComputeHash(Encoding.ASCII.GetBytes(body)));
	}

	static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

	User Find(string email)
	{
		if (!users.TryGetValue(Norm(email), out var u)) throw new PoolError("UserNotFoundException", "User does not exist.");
		return u;
	}

	void SendCode(User u)
	{
		var b = new byte[4];
		rng.GetBytes(b);
		// A code here stays valid until it is used or replaced by a new one, unlike Cognito, where
		// codes expire.
		u.Code = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("000000");
		Console.WriteLine("[cognito] code for " + u.Email + ": " + u.Code);
	}

	static void CheckCode(User u, string code)
	{
		if (u.Code == null || u.Code != code) throw new PoolError("CodeMismatchException", "Invalid verification code provided, please try again.");
		u.Code = null;
	}

	static string Policy(string password)
	{
		if (password.Length < 8) throw new PoolError("InvalidPasswordException", "Password did not conform with policy: Password not long enough");
		return password;
	}

	static string Attribute(Dictionary<string, object> q, string name)
	{
		var a = MiniJson.List(q, "UserAttributes").OfType<Dictionary<string, object>>().FirstOrDefault(e => MiniJson.Str(e, "Name") == name);
		return a == null ? null : MiniJson.Str(a, "Value");
	}

	static string Norm(string email) { return email.Trim().ToLowerInvariant(); }

	string Random(int bytes)
	{
		var b = new byte[bytes];
		rng.GetBytes(b);
		return B64(b);
	}
}
