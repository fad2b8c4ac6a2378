/*
 * Drives the sign-in form as a state machine. The UI calls Submit with every field value; Submit
 * normalizes the email, dispatches on Current, calls Cognito, and either moves Current and returns
 * null or returns tokens. Back, Forgot and CreateAccount only switch the step and clear Info.
 * challengeSession and pendingPassword carry data from one Submit call to a later one. Every UI
 * property is derived from Current alone.
 */
using System;
using System.Threading.Tasks;
using Lorveto.Core.Auth;

namespace FentaTec
{
	/// <summary>
	/// The sign-in form's state machine, kept UI-free so the launcher window only has to draw
	/// fields and forward button clicks:
	/// <c>Login → (NewPassword | Confirm* | Reset*)</c>, and from any of those back to
	/// <c>Login</c>. Sits over <see cref="Cognito"/>.
	///
	/// A sign-in that answers with <c>NEW_PASSWORD_REQUIRED</c> moves to the
	/// <c>NewPassword</c> step, letting the user choose their own password (and their
	/// nickname).
	/// </summary>
	public sealed class LoginFlow
	{
		/// <summary>
		/// Current starts at Login because it is the enum's default value.
		/// </summary>
		public enum Step { Login, NewPassword, ResetRequest, ResetConfirm, SignUp, ConfirmSignUp }

		private readonly Cognito  cognito;
		/// <summary>
		/// Set when a sign-in answers NEW_PASSWORD_REQUIRED, and used by the NewPassword step.
		/// </summary>
		private string            challengeSession;
		/// <summary>
		/// Set in the Login step (for unconfirmed users) or the SignUp step, so ConfirmSignUp can
		/// sign in right after verification. Back does not clear it.
		/// </summary>
		private string            pendingPassword;

		public Step Current { get; private set; }
		/// <summary>
		/// Submit overwrites this with the normalized address each time it runs.
		/// </summary>
		public string Email;                 // shared across screens
		public string Info = "";             // short status line ("code sent", errors)

		public LoginFlow(Cognito cognito, string email = null)
		{
			this.cognito = cognito;
			this.Email = email ?? "";
		}

		// ---------------------------------------------------------------- copy for the UI

		public string Title
		{
			get
			{
				switch (Current)
				{
					case Step.Login:         return "SIGN IN";
					case Step.NewPassword:   return "WELCOME";
					case Step.SignUp:        return "CREATE ACCOUNT";
					case Step.ConfirmSignUp: return "VERIFY YOUR E-MAIL";
					// Covers both ResetRequest and ResetConfirm.
					default:                 return "RESET PASSWORD";
				}
			}
		}

		public string Blurb
		{
			get
			{
				switch (Current)
				{
					case Step.Login:         return "Sign in, or create an account and ask to be approved. This build is private: only approved friends & family can play.";
					case Step.NewPassword:   return "First time here — choose your own password and the name other players will see.";
					case Step.SignUp:        return "Pick a password and the name other players will see. After verifying your e-mail your account waits for approval.";
					case Step.ConfirmSignUp: return "We e-mailed you a 6-digit code. Enter it to verify the address.";
					case Step.ResetRequest:  return "Enter your e-mail and we'll send you a reset code.";
					// Only ResetConfirm reaches this default.
					default:                 return "Check your e-mail for the code, then choose a new password.";
				}
			}
		}

		public string PrimaryLabel
		{
			get
			{
				switch (Current)
				{
					case Step.Login:         return "LOG IN";
					case Step.NewPassword:   return "SET PASSWORD";
					case Step.SignUp:        return "CREATE ACCOUNT";
					case Step.ConfirmSignUp: return "VERIFY";
					case Step.ResetRequest:  return "SEND CODE";
					default:                 return "CHANGE PASSWORD";
				}
			}
		}

		/// <summary>
		/// The 8-character minimum shown here matches CheckPasswords.
		/// </summary>
		public string PasswordHint { get { return Current == Step.Login ? "password" : Current == Step.SignUp ? "password (8+ characters)" : "new password (8+ characters)"; } }

		/// <summary>
		/// Hidden only on the two steps that take no password: requesting a reset code and
		/// verifying sign-up.
		/// </summary>
		public bool ShowPassword   { get { return Current != Step.ResetRequest && Current != Step.ConfirmSignUp; } }
		public bool ShowPassword2  { get { return Current == Step.NewPassword || Current == Step.ResetConfirm || Current == Step.SignUp; } }
		public bool ShowName       { get { return Current == Step.NewPassword || Current == Step.SignUp; } }
		public bool ShowCode       { get { return Current == Step.ResetConfirm || Current == Step.ConfirmSignUp; } }
		/// <summary>
		/// Locked on steps that continue from an address already submitted, such as a code or
		/// challenge tied to it.
		/// </summary>
		public bool EmailEditable  { get { return Current == Step.Login || Current == Step.ResetRequest || Current == Step.SignUp; } }
		public bool CanGoBack      { get { return Current != Step.Login; } }
		public bool CanForgot      { get { return Current == Step.Login; } }
		public bool CanSignUp      { get { return Current == Step.Login; } }
		public bool CanResendCode  { get { return Current == Step.ConfirmSignUp; } }

		/// <summary>
		/// Only the step and Info change. Email, challengeSession and pendingPassword are kept.
		/// </summary>
		public void Back()
		{
			Current = Step.Login;
			Info    = "";
		}

		public void Forgot()
		{
			Current = Step.ResetRequest;
			Info    = "";
		}

		public void CreateAccount()
		{
			Current = Step.SignUp;
			Info    = "";
		}

		/// <summary>
		/// Uses the stored Email rather than the form field. On failure the exception propagates
		/// and Info is left as it was.
		/// </summary>
		public async Task ResendCode()
		{
			await cognito.ResendConfirmationCode(Email).ConfigureAwait(false);
			Info = "New code sent to " + Email;
		}

		/// <summary>
		/// Does whatever the current step means with the values typed so far. Returns the
		/// tokens when this completes the flow; null when more steps are needed.
		/// </summary>
		public async Task<Tokens> Submit(string email, string password, string password2, string name, string code)
		{
			// Info is cleared first, so a validation throw leaves it empty.
			Info  = "";
			email = (email ?? "").Trim().ToLowerInvariant();
			// Only checks that the address is non-empty and contains an '@'.
			if (email.Length == 0 || email.IndexOf('@') < 0) throw new AuthException("validation", "Enter your e-mail address.");
			Email = email;

			switch (Current)
			{
				case Step.Login:
					if (string.IsNullOrEmpty(password)) throw new AuthException("validation", "Enter your password.");
					try
					{
						var r = await cognito.SignIn(email, password).ConfigureAwait(false);
						// On a challenge, the session is stored and the step advances.
						if (r.NeedsNewPassword) { challengeSession = r.Session; Current = Step.NewPassword; return null; }
						return r.Tokens;
					}
					catch (AuthException ex) when (ex.Code == "UserNotConfirmedException")
					{
						// Never finished confirming: re-send the code and go to the
						// verification step, signing in with this password afterwards.
						pendingPassword = password;
						// If resending fails, the exception propagates and Current stays Login.
						await cognito.ResendConfirmationCode(email).ConfigureAwait(false);
						Current = Step.ConfirmSignUp;
						Info    = "Verification code sent to " + email;
						return null;
					}

				case Step.SignUp:
					// Validation runs before any network call.
					CheckPasswords(password, password2);
					if (string.IsNullOrWhiteSpace(name)) throw new AuthException("validation", "Choose a display name.");
					// A service error propagates, and the step stays SignUp.
					await cognito.SignUp(email, password, name).ConfigureAwait(false);
					pendingPassword = password;
					Current = Step.ConfirmSignUp;
					Info    = "Verification code sent to " + email;
					return null;

				case Step.ConfirmSignUp:
					// Only the trimmed length is checked. For example, "12345 " has length 5 and
					// is rejected, while any 6 or more characters pass.
					if ((code ?? "").Trim().Length < 6) throw new AuthException("validation", "Enter the 6-digit code from the e-mail.");
					await cognito.ConfirmSignUp(email, code).ConfigureAwait(false);
					if (string.IsNullOrEmpty(pendingPassword))
					{
						// No password known from this run, so there is nothing to sign in with yet.
						Current = Step.Login;
						Info    = "E-mail verified — sign in.";
						return null;
					}
					return (await cognito.SignIn(email, pendingPassword).ConfigureAwait(false)).Tokens;

				case Step.NewPassword:
					CheckPasswords(password, password2);
					// The throw expression fires when Tokens is null, meaning the service answered
					// without tokens.
					return (await cognito.CompleteNewPassword(email, challengeSession, password, name).ConfigureAwait(false)).Tokens
						   ?? throw new AuthException("BadResponse", "Unexpected response, try again.");

				case Step.ResetRequest:
					// The step advances only after the code request succeeds.
					await cognito.ForgotPassword(email).ConfigureAwait(false);
					Current = Step.ResetConfirm;
					Info    = "Code sent to " + email;
					return null;

				case Step.ResetConfirm:
					if ((code ?? "").Trim().Length < 6) throw new AuthException("validation", "Enter the 6-digit code from the e-mail.");
					// The code check comes first, so a short code is reported before any password
					// problem.
					CheckPasswords(password, password2);
					await cognito.ConfirmForgotPassword(email, code, password).ConfigureAwait(false);
					// Signs in immediately with the new password, which can still lead to the
					// NewPassword step.
					var r2 = await cognito.SignIn(email, password).ConfigureAwait(false);
					if (r2.NeedsNewPassword) { challengeSession = r2.Session; Current = Step.NewPassword; return null; }
					return r2.Tokens;

				// Every defined Step has its own case, so only an out-of-range value gets here.
				default:
					return null;
			}
		}

		/// <summary>
		/// Length is checked before equality. For example, "abc"/"abc" fails on length, and
		/// "abcdefgh"/"abcdefgi" fails on the mismatch.
		/// </summary>
		private static void CheckPasswords(string p1, string p2)
		{
			if ((p1 ?? "").Length < 8) throw new AuthException("validation", "Password must be at least 8 characters.");
			if (p1 != p2)              throw new AuthException("validation", "The passwords don't match.");
		}
	}
}
