using System;

namespace Lorveto.Core.Auth
{
	/// <summary>
	/// A failed sign-in step. <see cref="Code"/> is Cognito's error type, "network" when the
	/// service couldn't be reached, or "validation" for the form's own checks.
	/// </summary>
	public sealed class AuthException : Exception
	{
		public string Code { get; private set; }

		public AuthException(string code, string message) : base(message)
		{
			Code = code ?? "";
		}

		/// <summary>The sentence a player reads.</summary>
		public string Friendly
		{
			get
			{
				switch (Code)
				{
					case "network":                       return "Can't reach the sign-in service. Check your connection and try again.";
					case "NotAuthorizedException":        return "Wrong e-mail or password.";
					case "UserNotFoundException":         return "There is no account with that e-mail.";
					case "UsernameExistsException":       return "An account with that e-mail already exists. Sign in instead.";
					case "UserNotConfirmedException":     return "Verify your e-mail address first.";
					case "CodeMismatchException":         return "That code is not right. Check the e-mail and try again.";
					case "ExpiredCodeException":          return "That code has expired. Ask for a new one.";
					case "InvalidPasswordException":      return "That password isn't allowed: " + Message;
					case "LimitExceededException":
					case "TooManyRequestsException":
					case "TooManyFailedAttemptsException": return "Too many attempts. Wait a few minutes, then try again.";
					case "CodeDeliveryFailureException":  return "The e-mail with the code couldn't be sent. Try again later.";
					default:                              return Message;
				}
			}
		}
	}
}
