using System;
using System.Threading.Tasks;
using Lorveto.Core.Auth;

namespace FentaTec
{
	/// <summary>
	/// The launcher's sign-in state: wires the shared <see cref="Cognito"/> client from the
	/// auth configuration, keeps the current tokens fresh, and publishes changes so
	/// the UI can react.
	/// </summary>
	public static class Account
	{
		public static AuthConfig Config  { get; private set; }
		public static Cognito    Cognito { get; private set; }

		/// <summary>null = not signed in.</summary>
		public static Tokens Current { get; private set; }

		/// <summary>True once an auth configuration has been set, making sign-in mandatory.</summary>
		public static bool Required  { get { return Config != null; } }
		public static bool SignedIn  { get { return Current != null && !string.IsNullOrEmpty(Current.RefreshToken); } }
		public static bool Approved  { get { return SignedIn && Current.Approved; } }
		public static bool Pending   { get { return SignedIn && !Current.Approved; } }

		public static string DisplayName { get { return SignedIn ? Current.DisplayName : null; } }

		public static event Action Changed;

		// ---------------------------------------------------------------- setup

		/// <summary>Sets up the client for the given pool. Calling again with the same settings does nothing.</summary>
		public static void Configure(AuthConfig cfg)
		{
			if (cfg == null || !cfg.IsValid) return;
			// Only pool, client and region are compared. Any other difference in cfg is ignored
			// once configured.
			if (Config != null && Config.UserPoolId == cfg.UserPoolId && Config.ClientId == cfg.ClientId && Config.Region == cfg.Region) return;
			Config  = cfg;
			Cognito = new Cognito(cfg);
			Log.Write("auth: pool " + cfg.UserPoolId);
		}

		/// <summary>Restores a saved session on launcher start. Never throws.</summary>
		public static async Task Restore()
		{
			// Without an auth configuration the saved session is used as is, with no refresh.
			if (!Required) { Current = AuthSession.Load(); return; }
			try
			{
				// Tokens with under two hours left are refreshed before use.
				var t = await AuthSession.LoadValid(Cognito, TimeSpan.FromHours(2)).ConfigureAwait(false);
				Set(t);
			}
			catch (Exception ex)
			{
				// Trouble here leaves us signed out for this run, but the saved tokens stay.
				Log.Write("auth restore: " + ex.Message);
			}
		}

		/// <summary>The current tokens, refreshed if less than <paramref name="minLeft"/> remains.</summary>
		public static async Task<Tokens> Fresh(TimeSpan minLeft)
		{
			if (!Required) return Current;
			// Read before the await so a sign-out during the refresh can be detected afterwards.
			bool was = SignedIn;
			var t = await AuthSession.LoadValid(Cognito, minLeft).ConfigureAwait(false);
			if (was && !SignedIn) { AuthSession.Clear(); return null; }  // signed out meanwhile: a refresh must not bring the session back
			Set(t);
			return t;
		}

		public static void SignedInWith(Tokens t)
		{
			AuthSession.Save(t);
			Set(t);
		}

		/// <summary>
		/// Background re-check: refreshes the tokens so a change in approval shows up, and
		/// signs out when the refresh token is rejected. Network trouble keeps the current state.
		/// </summary>
		public static async Task<bool> Recheck()
		{
			if (!SignedIn || Cognito == null) return false;
			try
			{
				var t = await Cognito.Refresh(Current).ConfigureAwait(false);
				if (!SignedIn) return false;  // signed out meanwhile: the refresh must not bring the session back
				// Saved before Set so a Changed handler never sees state that is missing from
				// disk.
				AuthSession.Save(t);
				Set(t);
			}
			catch (AuthException ex) when (ex.Code != "network")
			{
				// Refresh token rejected (revoked, reset elsewhere): make the UI honest.
				Set(null);
				// Only non-network errors reach here. Offline, the user stays signed in.
				AuthSession.Clear();
			}
			return Approved;
		}

		public static async Task SignOut()
		{
			var t = Current;
			// State is cleared before the revoke is awaited, so the UI updates at once and a
			// concurrent Fresh or Recheck sees SignedIn false after its await.
			Set(null);
			AuthSession.Clear();
			if (t != null && Cognito != null) await Cognito.SignOut(t).ConfigureAwait(false);
		}

		private static void Set(Tokens t)
		{
			// The key is "sub/approved", e.g. "abc/True". Changed fires only when the user or the
			// approval changes, not on every refresh.
			var before = (Current != null ? Current.Sub : "") + "/" + (Current != null && Current.Approved);
			Current = t;
			var after  = (t != null ? t.Sub : "") + "/" + (t != null && t.Approved);
			if (before != after && Changed != null) Changed();
		}
	}
}
