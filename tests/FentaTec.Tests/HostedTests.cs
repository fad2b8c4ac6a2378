/*
 * Sign-in, install and update run against a local Host.exe process that answers the user pool API
 * under /cognito/, serves downloads and chunks, and prints each e-mailed code to its output, where
 * HostStandIn.Code reads it. Window tests drive LoginForm and LauncherForm only through the Ui
 * helpers on the shared UI thread. Headless tests run a copied launcher under Mono and check its
 * exit code, its output and the host's request log. Account and AuthSession are static, so each
 * test configures Account or sets AuthSession.File before use.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FentaTec;
using Lorveto.Core;
using Lorveto.Core.Auth;
using Xunit;

/// <summary>The jobs that need the sign-in service, the download service and the game: against the stand-ins.</summary>
public class HostedTests
{
	/// <summary>
	/// Shows the window non-modally on the UI thread and returns it at once, so the test can keep
	/// clicking; it uses Account.Cognito, so callers configure Account first.
	/// </summary>
	static LoginForm SignInWindow(string email = null)
	{
		return Ui.Do(() => { var f = new LoginForm(Account.Cognito, email, SystemFonts.DefaultFont, SystemFonts.DefaultFont); f.Show(); return f; });
	}

	/// <summary>
	/// Polls IsDisposed through Ui.Do because the form belongs to the UI thread, and Wait.Until
	/// fails the test after 60 seconds; a successful window closes with OK and leaves its tokens in
	/// Result.
	/// </summary>
	static Tokens Result(LoginForm f)
	{
		Wait.Until(() => Ui.Do(() => f.IsDisposed));
		Assert.Equal(System.Windows.Forms.DialogResult.OK, f.DialogResult);
		return f.Result;
	}

	[Fact]
	public void SignInWindowCreatesAnAccountWithItsMessages()
	{
		using (var host = new HostStandIn())
		{
			Account.Configure(host.Auth);
			var f = SignInWindow();
			Ui.Click(f, "Create account");
			Ui.WaitFor(f, "CREATE ACCOUNT");
			Ui.Click(f, "CREATE ACCOUNT");
			Ui.WaitFor(f, "Enter your e-mail address.");
			// Text boxes fill in form order: e-mail, password, confirmation, display name; the
			// mixed-case address comes back lower-cased in later messages.
			Ui.Fill(f, "Ann@Example.org", "short", "short", "Ann");
			Ui.Click(f, "CREATE ACCOUNT");
			Ui.WaitFor(f, "Password must be at least 8 characters.");
			// Null keeps the e-mail box as it is, so only the password pair changes.
			Ui.Fill(f, null, "password1", "password2");
			Ui.Click(f, "CREATE ACCOUNT");
			Ui.WaitFor(f, "The passwords don't match.");
			Ui.Fill(f, null, "password1", "password1");
			Ui.Click(f, "CREATE ACCOUNT");
			Ui.WaitFor(f, "Verification code sent to ann@example.org");

			// The fifth box holds the verification code; three digits fail the length check before
			// anything is sent.
			Ui.Fill(f, null, null, null, null, "123");
			Ui.Click(f, "VERIFY");
			Ui.WaitFor(f, "Enter the 6-digit code from the e-mail.");
			Ui.Click(f, "Send a new code");
			Ui.WaitFor(f, "New code sent to ann@example.org");
			// Codes are read in the order the host printed them; if the resend repeated the first
			// code, trying it as stale would succeed, so that step is skipped.
			string stale = host.Code("ann@example.org", 1), code = host.Code("ann@example.org", 2);
			if (stale != code)
			{
				Ui.Fill(f, null, null, null, null, stale);
				Ui.Click(f, "VERIFY");
				Ui.WaitFor(f, "That code is not right.");
			}
			Ui.Fill(f, null, null, null, null, code);
			Ui.Click(f, "VERIFY");
			// The new account is not in the approved group yet, so its tokens report Approved
			// false.
			var t = Result(f);
			Assert.Equal("ann@example.org", t.Email);
			Assert.Equal("Ann", t.DisplayName);
			Assert.False(t.Approved);

			f = SignInWindow();
			Ui.Click(f, "Create account");
			Ui.Fill(f, "ann@example.org", "password1", "password1", "Ann");
			Ui.Click(f, "CREATE ACCOUNT");
			Ui.WaitFor(f, "An account with that e-mail already exists.");
			Ui.Click(f, "‹ Back");
			Ui.WaitFor(f, "SIGN IN");
			// Back keeps the e-mail, so only the password box is refilled.
			Ui.Fill(f, null, "password9");
			Ui.Click(f, "LOG IN");
			Ui.WaitFor(f, "Wrong e-mail or password.");
			Ui.Click(f, "Cancel");
			Wait.Until(() => Ui.Do(() => f.IsDisposed));
			Assert.Null(f.Result);
		}
	}

	[Fact]
	public void SignInWindowHandlesInvitedUnconfirmedAndForgottenAccounts()
	{
		using (var host = new HostStandIn())
		{
			Account.Configure(host.Auth);
			// A user created by an operator must replace the temporary password at first sign-in,
			// which the WELCOME step asks for along with a display name.
			host.Admin("AdminCreateUser", "{\"Username\":\"bo@example.org\",\"TemporaryPassword\":\"Temp-pass1\"}");
			var f = SignInWindow("bo@example.org");
			Ui.Fill(f, null, "Temp-pass1");
			Ui.Click(f, "LOG IN");
			Ui.WaitFor(f, "WELCOME");
			Ui.Fill(f, null, "newpass12", "newpass12", "Bo");
			Ui.Click(f, "SET PASSWORD");
			Assert.Equal("Bo", Result(f).DisplayName);

			// Signing up outside the window sends the first code; the unconfirmed sign-in makes
			// the window send a second, and that one is entered.
			Account.Cognito.SignUp("cy@example.org", "password1", "Cy").Wait();
			f = SignInWindow("cy@example.org");
			Ui.Fill(f, null, "password1");
			Ui.Click(f, "LOG IN");
			Ui.WaitFor(f, "VERIFY YOUR E-MAIL");
			Ui.Fill(f, null, null, null, null, host.Code("cy@example.org", 2));
			Ui.Click(f, "VERIFY");
			Assert.Equal("Cy", Result(f).DisplayName);

			f = SignInWindow("cy@example.org");
			Ui.Click(f, "Forgot password?");
			Ui.Click(f, "SEND CODE");
			Ui.WaitFor(f, "Code sent to cy@example.org");
			// The reset needs the third code; the direct sign-in below confirms the new password
			// took effect at the service.
			Ui.Fill(f, null, "password2", "password2", null, host.Code("cy@example.org", 3));
			Ui.Click(f, "CHANGE PASSWORD");
			Assert.Equal("cy@example.org", Result(f).Email);
			Assert.NotNull(Account.Cognito.SignIn("cy@example.org", "password2").Result.Tokens);
		}
	}

	[Fact]
	public void WindowRestoresTheAccountUntilApprovedThenRenamesAndSignsOut()
	{
		using (var host = new HostStandIn())
		{
			string dir = Temp.Dir();
			WindowTests.Source(dir, host.Root + "manifest.json");
			host.Publish(Builds.Make(1), "1.0");
			AuthSession.File = Path.Combine(dir, "session.json");
			var saved = host.User("dee@example.org");
			AuthSession.Save(saved);

			// Opening the window restores the saved session and refreshes it, so the stored
			// IdToken differs afterwards; the account is still pending, so INSTALL is refused.
			var w = WindowTests.Open(dir);
			Ui.WaitFor(w, "dee · waiting for approval");
			Assert.NotEqual(saved.IdToken, AuthSession.Load().IdToken);
			Ui.Click(w, "INSTALL");
			Ui.WaitFor(w, "Your account is waiting for approval.");

			host.Approve("dee@example.org");
			// Recheck returns true once fresh tokens carry the approved group, and the window
			// switches to the signed-in text.
			Assert.True(Account.Recheck().Result);
			Ui.WaitFor(w, "Signed in as dee");
			Ui.Click(w, "Change name");
			// Ui.Click only posts, so the modal name dialog can open while the test finds it by
			// its title.
			var ask = Ui.Open<System.Windows.Forms.Form>(f => f.Text == "Display name");
			Ui.Fill(ask, "Dee Two");
			Ui.Click(ask, "OK");
			Ui.WaitFor(w, "Signed in as Dee Two");
			Ui.Click(w, "INSTALL");
			Ui.WaitFor(w, "Lorveto 1.0 is installed and up to date");

			// Keeps the signed-in tokens so a refresh can be tried with them after sign-out.
			var before = Account.Current;
			// A re-check still in flight at sign-out must not bring the session back.
			var check = Ui.Do(() => { var c = Account.Recheck(); Ui.All(w).OfType<System.Windows.Forms.Button>().First(b => b.Text == "Sign out").PerformClick(); return c; });
			Ui.WaitFor(w, "Not signed in");
			// The re-check started before the click resolves false, and sign-out has deleted the
			// session file.
			Assert.False(check.Result);
			Assert.False(File.Exists(AuthSession.File));
			// The service rejects a refresh with the tokens from before sign-out.
			var e = Assert.ThrowsAsync<AuthException>(() => Account.Cognito.Refresh(before)).Result;
			Assert.Equal("NotAuthorizedException", e.Code);
			Ui.Do(() => { w.Close(); return 0; });
		}
	}

	[Fact]
	public void HeadlessUpdatesThroughTheDownloadServiceOnceApprovedThenByDelta()
	{
		using (var host = new HostStandIn())
		{
			var l = new LauncherCopy();
			string man = host.Root + "manifest.json";
			host.Publish(Builds.Make(1), "1.0");
			// Exit code 4 is the account refusal: first with no session at all, then with a
			// pending one.
			var r = l.Run("--update", "--manifest", man);
			Assert.Equal(4, r.code);
			Assert.Contains("account    not signed in", r.output);

			// Saved where the launcher copy looks for it, beside its own executable.
			AuthSession.File = Path.Combine(l.Dir, "session.json");
			AuthSession.Save(host.User("eve@example.org"));
			r = l.Run("--play", "--manifest", man);
			Assert.Equal(4, r.code);
			Assert.Contains("account    eve@example.org (PENDING)", r.output);

			host.Approve("eve@example.org");
			r = l.Run("--update", "--manifest", man);
			Assert.Equal(0, r.code);
			Assert.Contains("account    eve@example.org (approved)", r.output);
			// An approved full install fetches the zip through the download endpoint.
			Assert.Contains("GET /download/?file=Lorveto-1.0.zip", host.Output);

			var b2 = Builds.Make(2);
			host.Publish(b2, "2.0");
			// Counts the host's output lines so far, so only the requests of the delta update are
			// checked below.
			int served = host.Output.Split('\n').Length;
			Assert.Equal(2, l.Run("--check", "--manifest", man).code);
			r = l.Run("--update", "--manifest", man);
			Assert.Equal(0, r.code);
			Assert.Contains("updated to 2.0 (delta: ", l.Log);
			var fetched = string.Join("\n", host.Output.Split('\n').Skip(served));
			Assert.Equal(2, Regex.Matches(fetched, "GET /chunks/").Count);   // data.bin and version.json; same.bin and the game are kept
			Assert.DoesNotContain(".zip", fetched);
			Assert.Equal(File.ReadAllBytes(Path.Combine(b2, "data.bin")), File.ReadAllBytes(Path.Combine(l.Game, "data.bin")));
			// The installed files must match the published build by path and hash;
			// .hush-index.json is left out of the installed side because the published build has
			// none.
			Assert.Equal(BuildIndex.Scan(b2, "2.0", "Lorveto.exe", null, null, null).Files.Select(f => f.Path + f.Hash),
			             BuildIndex.Scan(l.Game, "2.0", "Lorveto.exe", null, null, rel => rel != ".hush-index.json").Files.Select(f => f.Path + f.Hash));

			Assert.Equal(0, l.Run("--play", "--manifest", man).code);
			Assert.Contains("Lorveto 2.0 started", Wait.Started(l.Game));
		}
	}

	[Fact]
	public async Task DownloadServiceRefusesWithAMessageForEachStatus()
	{
		using (var host = new HostStandIn())
		{
			string dir = Temp.Dir();
			WindowTests.Source(dir, host.Root + "manifest.json");
			host.Publish(Builds.Make(1), "1.0");
			var up = new Updater(dir);
			var ct = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;
			// The manifest's auth section configures Account, as the window would.
			var m = await up.FetchManifest(ct);
			Account.Configure(m.Auth);
			AuthSession.File = Path.Combine(dir, "session.json");

			Account.SignedInWith(host.User("fay@example.org"));
			var e = await Assert.ThrowsAsync<InvalidOperationException>(() => up.Update(m, null, ct));
			Assert.Equal("Your account hasn't been approved yet.", e.Message);

			// Puts the group claim into a token whose signature part the service never issued; the
			// download service still refuses it, with the expired-sign-in message.
			var forged = host.User("gil@example.org");
			forged.IdToken = Fake.Jwt("{\"sub\":\"x\",\"email\":\"gil@example.org\",\"cognito:groups\":[\"approved\"]}");
			Account.SignedInWith(forged);
			e = await Assert.ThrowsAsync<InvalidOperationException>(() => up.Update(m, null, ct));
			Assert.Equal("Your sign-in has expired — sign in again.", e.Message);

			host.Approve("fay@example.org");
			// A fresh sign-in after approval yields tokens that carry the approved group.
			Account.SignedInWith(await Account.Cognito.SignIn("fay@example.org", "password1").ContinueWith(t => t.Result.Tokens));
			// Pointing the manifest at an absent zip surfaces the host's not-found message with
			// the requested query.
			m.Url = "missing.zip";
			var nf = await Assert.ThrowsAsync<FileNotFoundException>(() => up.Update(m, null, ct));
			Assert.Equal("Not on the host: /?file=missing.zip", nf.Message);
		}
	}
}
