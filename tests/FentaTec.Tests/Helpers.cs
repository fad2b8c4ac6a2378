using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorveto.Core;
using Lorveto.Core.Auth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Temp
{
	/// <summary>
	/// Binding port 0 lets the OS choose a free port. The listener is stopped so the host can then
	/// bind that port.
	/// </summary>
	public static int Port()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public static string Dir()
	{
		var d = Path.Combine(Path.GetTempPath(), "lorveto-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(d);
		return d;
	}
}

/// <summary>Answers a Cognito client's requests in the test itself.</summary>
class Fake : HttpMessageHandler
{
	/// <summary>
	/// The pool id carries a region, so this config is valid. The Fake handler answers every
	/// request, so nothing leaves the test.
	/// </summary>
	public static readonly AuthConfig Config = AuthConfig.From(MiniJson.ParseObject("{\"userPoolId\":\"eu-west-1_T\",\"clientId\":\"c\"}"));
	readonly Func<HttpRequestMessage, string, HttpResponseMessage> answer;

	public Fake(Func<HttpRequestMessage, string, HttpResponseMessage> answer) { this.answer = answer; }

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
	{
		return answer(req, await req.Content.ReadAsStringAsync());
	}

	public static HttpResponseMessage Json(HttpStatusCode status, string json)
	{
		return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
	}

	public static string Jwt(string claims)
	{
		// The claims are base64url-encoded as in a JWT (padding trimmed, '+' and '/' replaced).
		// The last part is not a real signature; these tests only read the claims.
		return "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
	}
}

/// <summary>A copy of the built launcher in a folder of its own, run under Mono as a user runs it.</summary>
class LauncherCopy
{
	public readonly string Dir = Temp.Dir();

	public LauncherCopy()
	{
		// Only the exe and the core dll are copied, so the launcher runs from its own folder and
		// writes its log and Game folder there.
		foreach (var f in new[] { "FentaTec.exe", "FentaTec.Core.dll" }) File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, f));
	}

	public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }
	public string Game { get { return Path.Combine(Dir, "Game"); } }
	public string Log { get { var f = Path.Combine(Dir, "launcher.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

	public (int code, string output) Run(params string[] args)
	{
		var p = Proc.Start("FentaTec.exe " + string.Join(" ", args), Dir);
		// Stdout is read asynchronously while waiting, so a full pipe cannot stall the child.
		// Stderr is read only after it exits.
		var output = p.StandardOutput.ReadToEndAsync();
		Assert.True(p.WaitForExit(120000), "the launcher did not finish");
		return (p.ExitCode, output.Result + p.StandardError.ReadToEnd());
	}
}

static class Proc
{
	public static Process Start(string args, string dir)
	{
		return Process.Start(new ProcessStartInfo("mono", args) {
			WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
	}
}

static class Wait
{
	public static void Until(Func<bool> done, int seconds = 60)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!done())
		{
			// The assert fails the test once the deadline passes; the check is repeated every 100
			// ms.
			Assert.True(DateTime.UtcNow < end, "timed out");
			Thread.Sleep(100);
		}
	}

	/// <summary>The game stand-in's record of its starts, once there is one.</summary>
	public static string Started(string game)
	{
		var f = Path.Combine(game, "started.txt");
		// Waiting for the closing newline avoids reading a line that is only half written.
		Until(() => File.Exists(f) && File.ReadAllText(f).EndsWith("\n"));
		return File.ReadAllText(f);
	}
}

/// <summary>Game builds and the manifests over them, as a host would publish them.</summary>
static class Builds
{
	/// <summary>A build folder: the game stand-in, a data file that changes with <paramref name="seed"/> and one that never does.</summary>
	public static string Make(int seed)
	{
		var dir = Temp.Dir();
		File.Copy(Path.Combine(LauncherCopy.Bin, "Lorveto.exe"), Path.Combine(dir, "Lorveto.exe"));
		// data.bin changes with the seed, while same.bin always uses seed 0, so it is identical in
		// every build.
		File.WriteAllBytes(Path.Combine(dir, "data.bin"), Bytes(seed));
		File.WriteAllBytes(Path.Combine(dir, "same.bin"), Bytes(0));
		return dir;
	}

	public static byte[] Bytes(int seed)
	{
		var b = new byte[300000];
		new Random(seed).NextBytes(b);
		return b;
	}

	/// <summary>Zips the build into <paramref name="site"/> and writes manifest.json beside it.</summary>
	public static void Publish(string site, string version, string build, bool nested = false, bool index = false, string sha256 = null, string history = "[]")
	{
		string zip = Path.Combine(site, "Lorveto-" + version + ".zip");
		// The manifest is written by hand with a fixed date. history is inserted as raw JSON.
		var m = "{\"version\":\"" + version + "\",\"date\":\"2026-01-01\",\"notes\":\"Build " + version + "\",\"history\":" + history + ",\"url\":\"Lorveto-" + version + ".zip\",\"exe\":\"Lorveto.exe\"";
		if (index)
		{
			// version.json is written before the scan, so it appears both in the index and in the
			// zip made below.
			File.WriteAllText(Path.Combine(build, "version.json"), "{\"version\":\"" + version + "\"}");
			File.WriteAllText(Path.Combine(site, "index-" + version + ".json"), BuildIndex.Scan(build, version, "Lorveto.exe", null, null, null).ToJson(false));
			m += ",\"index\":\"index-" + version + ".json\"";
		}
		using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
			foreach (var f in Directory.GetFiles(build)) z.CreateEntryFromFile(f, (nested ? "Lorveto/" : "") + Path.GetFileName(f));
		// A given sha256 is written as it is, so it need not match the zip; otherwise the zip's
		// real hash is used.
		File.WriteAllText(Path.Combine(site, "manifest.json"), m + ",\"sha256\":\"" + (sha256 ?? Chunker.Sha256(zip)) + "\",\"size\":" + new FileInfo(zip).Length + "}");
	}
}

/// <summary>One UI thread, with its message loop, for every window of the tests.</summary>
static class Ui
{
	static readonly Control marshal = Start();

	static Control Start()
	{
		Control c = null;
		var ready = new ManualResetEventSlim();
		// The control is created on an STA thread that runs a message loop. BeginInvoke on it then
		// runs code on that thread. Waiting for ready makes sure its handle exists before any
		// call.
		var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
		t.SetApartmentState(ApartmentState.STA);
		t.Start();
		ready.Wait();
		return c;
	}

	public static T Do<T>(Func<T> f)
	{
		var call = marshal.BeginInvoke(f);
		Assert.True(call.AsyncWaitHandle.WaitOne(60000), "the UI thread is stuck");
		return (T)marshal.EndInvoke(call);
	}

	/// <summary>Returns at once, for what opens a modal window.</summary>
	public static void Post(Action a) { marshal.BeginInvoke(a); }

	public static IEnumerable<Control> All(Control c)
	{
		foreach (Control x in c.Controls)
		{
			yield return x;
			// The walk is depth-first, each parent before its children.
			foreach (var y in All(x)) yield return y;
		}
	}

	public static string Text(Form f) { return Do(() => f.IsDisposed ? "(closed)" : string.Join("\n", All(f).Where(c => c.Visible).Select(c => c.Text))); }

	public static void WaitFor(Form f, string text) { Wait.Until(() => Text(f).Contains(text)); }

	/// <summary>
	/// The click is posted because it may open a modal window.
	/// </summary>
	public static void Click(Form f, string button) { Post(() => All(f).OfType<Button>().First(b => b.Visible && b.Text == button).PerformClick()); }

	/// <summary>Types into the form's text boxes, in their order; null leaves one as it is.</summary>
	public static void Fill(Form f, params string[] texts)
	{
		// Boxes are counted depth-first over the whole form. More texts than boxes throws on the
		// UI thread.
		Do(() => { var boxes = All(f).OfType<TextBox>().ToList(); for (int i = 0; i < texts.Length; i++) if (texts[i] != null) boxes[i].Text = texts[i]; return 0; });
	}

	/// <summary>The open window of type T (a dialog, say) once it shows.</summary>
	public static T Open<T>(Func<T, bool> which = null) where T : Form
	{
		T f = null;
		Wait.Until(() => (f = Do(() => Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (which == null || which(x))))) != null);
		return f;
	}
}

/// <summary>The host's stand-in (stubs/Host) serving a folder of its own on a free loopback port.</summary>
sealed class HostStandIn : IDisposable
{
	public readonly string Site = Temp.Dir();
	public readonly int Port = Temp.Port();
	readonly Process p;
	readonly StringBuilder output = new StringBuilder();

	public HostStandIn()
	{
		// The host runs from the test binaries folder and serves only Site.
		p = Proc.Start("Host.exe serve --port " + Port + " --dir " + Site, LauncherCopy.Bin);
		// Output events arrive on another thread, hence the lock here and in Output.
		p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
		p.BeginOutputReadLine();
		// Tests must not use the port before the host reports "serving".
		Wait.Until(() => Output.Contains("serving"));
	}

	public string Root { get { return "http://127.0.0.1:" + Port + "/"; } }
	public string Output { get { lock (output) return output.ToString(); } }
	/// <summary>
	/// This matches the auth section Publish writes: pool id local_&lt;port&gt; and the endpoint
	/// under /cognito/.
	/// </summary>
	public AuthConfig Auth { get { return AuthConfig.From(MiniJson.ParseObject("{\"userPoolId\":\"local_" + Port + "\",\"clientId\":\"launcher\",\"endpoint\":\"" + Root + "cognito/\"}")); } }

	public void Publish(string build, string version)
	{
		var pub = Proc.Start("Host.exe publish " + build + " " + version + " --port " + Port + " --dir " + Site, LauncherCopy.Bin);
		Assert.True(pub.WaitForExit(60000));
		Assert.Equal(0, pub.ExitCode);
	}

	/// <summary>The <paramref name="n"/>-th code "e-mailed" to <paramref name="email"/>, once it has been.</summary>
	public string Code(string email, int n = 1)
	{
		MatchCollection codes = null;
		Wait.Until(() => (codes = Regex.Matches(Output, Regex.Escape("[cognito] code for " + email + ": ") + "(\\d{6})")).Count >= n);
		return codes[n - 1].Groups[1].Value;
	}

	/// <summary>What an operator does: an action of the user pool's API, such as AdminAddUserToGroup.</summary>
	public void Admin(string action, string json)
	{
		using (var http = new HttpClient())
		{
			var req = new HttpRequestMessage(HttpMethod.Post, Root + "cognito/") { Content = new StringContent(json) };
			req.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + action);
			Assert.True(http.SendAsync(req).Result.IsSuccessStatusCode);
		}
	}

	public void Approve(string email) { Admin("AdminAddUserToGroup", "{\"Username\":\"" + email + "\",\"GroupName\":\"approved\"}"); }

	/// <summary>A confirmed user with password "password1", signed in.</summary>
	public Tokens User(string email)
	{
		var c = new Cognito(Auth);
		// The display name is the part of the e-mail before '@'.
		c.SignUp(email, "password1", email.Substring(0, email.IndexOf('@'))).Wait();
		c.ConfirmSignUp(email, Code(email)).Wait();
		return c.SignIn(email, "password1").Result.Tokens;
	}

	/// <summary>
	/// Kill throws InvalidOperationException if the process has already exited; that case is
	/// ignored.
	/// </summary>
	public void Dispose() { try { p.Kill(); } catch (InvalidOperationException) { } }
}
