/*
 * Drives LauncherForm on the shared UI thread against manifests in temp folders or on a local
 * HttpListener, checking the visible text, the saved config and the game's start record. Open and
 * Source set up a launcher folder, and Menu clicks items of the ⚙ button's context menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FentaTec;
using Lorveto.Core;
using Xunit;

public class WindowTests
{
	/// <summary>These manifests have no "auth": forget a sign-in set up by the tests before.</summary>
	public WindowTests()
	{
		// xUnit builds a new instance for each test, so this reset runs before every one.
		typeof(Account).GetProperty("Config").SetValue(null, null);
		typeof(Account).GetProperty("Current").SetValue(null, null);
	}

	/// <summary>
	/// Returns as soon as the window shows; tests then wait for the text of each state.
	/// </summary>
	internal static LauncherForm Open(string dir) { return Ui.Do(() => { var w = new LauncherForm(new Updater(dir)); w.Show(); return w; }); }

	/// <summary>
	/// Writes launcher.json with only a manifest key, so every other setting keeps its default.
	/// </summary>
	internal static void Source(string dir, string manifest) { File.WriteAllText(Path.Combine(dir, "launcher.json"), MiniJson.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "manifest", manifest } })); }

	[Fact]
	public void WindowInstallsUpdatesPlaysAndShowsWhatsNew()
	{
		string site = Temp.Dir(), dir = Temp.Dir();
		Source(dir, Path.Combine(site, "manifest.json"));
		Builds.Publish(site, "1.0", Builds.Make(1));
		var w = Open(dir);
		Ui.WaitFor(w, "Lorveto 1.0 is ready to install");
		Assert.Contains("Launcher 1.0.0.0", Ui.Text(w));
		Ui.Click(w, "INSTALL");
		Ui.WaitFor(w, "Lorveto 1.0 is installed and up to date");

		// Publishing 1.1 overwrites manifest.json; the window is reopened to read it.
		Builds.Publish(site, "1.1", Builds.Make(2), history: "[{\"version\":\"1.0\",\"notes\":\"First build\"},{\"version\":\"1.1\",\"notes\":\"Second build\"}]");
		Ui.Do(() => { w.Close(); return 0; });
		w = Open(dir);
		Ui.WaitFor(w, "Version 1.1 is out (you have 1.0)");
		var text = Ui.Text(w);
		// What's new lists the newest notes first, although the history gives them oldest first.
		Assert.True(text.IndexOf("Second build") < text.IndexOf("First build"), text);
		Ui.Click(w, "UPDATE");
		Ui.WaitFor(w, "Lorveto 1.1 is installed and up to date");
		Ui.Click(w, "PLAY");
		Assert.Contains("Lorveto 1.1 started", Wait.Started(Path.Combine(dir, "Game")));
		// Without keep-open, starting the game closes the window.
		Wait.Until(() => Ui.Do(() => w.IsDisposed));
	}

	[Fact]
	public void WindowRetriesGoesOfflineAndKeepsItsSettings()
	{
		string site = Temp.Dir(), dir = Temp.Dir(), man = Path.Combine(site, "manifest.json");
		Source(dir, man);
		var w = Open(dir);
		// A missing manifest shows an error with TRY AGAIN; publishing and then retrying recovers
		// without reopening the window.
		Ui.WaitFor(w, "Update source not found");
		Assert.Contains("TRY AGAIN", Ui.Text(w));
		Builds.Publish(site, "1.0", Builds.Make(1));
		Ui.Click(w, "TRY AGAIN");
		Ui.WaitFor(w, "ready to install");
		Ui.Click(w, "INSTALL");
		Ui.WaitFor(w, "installed and up to date");

		Menu(w, "Keep the launcher open after starting the game");
		Menu(w, "Change update source…");
		var ask = Ui.Open<Form>(f => f.Text == "Update source");
		Assert.Contains(man, Ui.Text(ask));
		// The new path does not exist, so the window goes offline but the installed game stays
		// playable.
		Ui.Fill(ask, Path.Combine(site, "gone.json"));
		Ui.Click(ask, "OK");
		Ui.WaitFor(w, "Offline: Update source not found");
		var saved = Config.Load(dir);
		Assert.True(saved.KeepOpen);
		Assert.EndsWith("gone.json", saved.ManifestUrl);
		Ui.Click(w, "PLAY");
		Assert.Contains("Lorveto 1.0 started", Wait.Started(Path.Combine(dir, "Game")));
		// Keep-open leaves the window up after PLAY.
		Assert.False(Ui.Do(() => w.IsDisposed));
		Ui.Do(() => { w.Close(); return 0; });
	}

	static void Menu(LauncherForm w, string item)
	{
		// Posted rather than run through Ui.Do: an item that opens a modal dialog would keep that
		// call from returning until the dialog closed.
		Ui.Post(() => Ui.All(w).OfType<Button>().First(b => b.Text == "⚙").ContextMenuStrip.Items.OfType<ToolStripItem>().First(i => i.Text == item).PerformClick());
	}

	[Fact]
	public void WindowCancelsADownload()
	{
		int port = Temp.Port();
		var http = new HttpListener();
		http.Prefixes.Add("http://127.0.0.1:" + port + "/");
		http.Start();
		// Read by the server on each manifest request; true makes the manifest offer launcher 2.0,
		// which starts a self-update.
		bool selfUpdate = true;
		Task.Run(() => {
			while (http.IsListening)
			{
				var c = http.GetContext();
				Task.Run(() => {
					try
					{
						if (c.Request.Url.AbsolutePath == "/manifest.json")
						{
							var m = Encoding.UTF8.GetBytes("{\"version\":\"1.0\",\"url\":\"slow.zip\",\"size\":10000000" + (selfUpdate ? ",\"launcher\":{\"version\":\"2.0\",\"url\":\"slow.exe\"}}" : "}"));
							c.Response.OutputStream.Write(m, 0, m.Length);
						}
						else
						{
							c.Response.ContentLength64 = 10000000;
							// Declares 10,000,000 bytes, then sends 200 blocks of 4096 bytes 100
							// ms apart, so a download lasts about 20 seconds, well past the
							// cancel.
							for (int i = 0; i < 200; i++) { c.Response.OutputStream.Write(new byte[4096], 0, 4096); System.Threading.Thread.Sleep(100); }
						}
						c.Response.Close();
					}
					catch (Exception) { }
				});
			}
		});
		var dir = Temp.Dir();
		Source(dir, "http://127.0.0.1:" + port + "/manifest.json");
		var w = Open(dir);
		Ui.WaitFor(w, "Updating launcher…");
		Ui.Click(w, "CANCEL");
		Wait.Until(() => Ui.Text(w).Contains("TRY AGAIN"), 10);   // well before the download ends
		// Turning the offer off lets the retry reach the game install.
		selfUpdate = false;
		Ui.Click(w, "TRY AGAIN");
		Ui.WaitFor(w, "ready to install");
		Ui.Click(w, "INSTALL");
		Ui.WaitFor(w, "Downloading…  ");
		// A new update source during the download is checked once the download ends, not beside it.
		Menu(w, "Change update source…");
		var ask = Ui.Open<Form>(f => f.Text == "Update source");
		Ui.Click(ask, "OK");
		Wait.Until(() => Ui.Do(() => ask.IsDisposed));
		// OK on the unchanged source leaves the running download in place.
		Assert.Contains("CANCEL", Ui.Text(w));
		Ui.Click(w, "CANCEL");
		Ui.WaitFor(w, "ready to install");
		// A cancelled install leaves no Game folder.
		Assert.False(Directory.Exists(Path.Combine(dir, "Game")));
		Ui.Do(() => { w.Close(); return 0; });
		http.Close();
	}

	[Fact]
	public void WindowRefusesACorruptLauncherUpdateAndSkipsOneAlreadyTried()
	{
		string site = Temp.Dir(), dir = Temp.Dir(), man = Path.Combine(site, "manifest.json");
		Source(dir, man);
		Builds.Publish(site, "1.0", Builds.Make(1));
		// This file cannot match the sha256 added to the manifest below.
		File.WriteAllText(Path.Combine(site, "launcher-2.exe"), "not the launcher");
		File.WriteAllText(man, File.ReadAllText(man).TrimEnd('}') + ",\"launcher\":{\"version\":\"2.0\",\"url\":\"launcher-2.exe\",\"sha256\":\"" + new string('0', 64) + "\"}}");
		var w = Open(dir);
		Ui.WaitFor(w, "Launcher download is corrupt.");
		Assert.Contains("TRY AGAIN", Ui.Text(w));

		// Recording 2.0 in launcher_update.txt marks that launcher version as already tried, so
		// the retry skips it and offers the game.
		File.WriteAllText(Path.Combine(dir, ".update", "launcher_update.txt"), "2.0");
		Ui.Click(w, "TRY AGAIN");
		Ui.WaitFor(w, "Lorveto 1.0 is ready to install");
		Ui.Do(() => { w.Close(); return 0; });
	}
}
