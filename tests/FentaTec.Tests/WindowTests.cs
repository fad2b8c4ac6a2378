using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FentaTec;
using Lorveto.Core;
using Xunit;

public class WindowTests
{
	static LauncherForm Open(string dir) { return Ui.Do(() => { var w = new LauncherForm(new Updater(dir)); w.Show(); return w; }); }

	static void Source(string dir, string manifest) { File.WriteAllText(Path.Combine(dir, "launcher.json"), MiniJson.Serialize(new System.Collections.Generic.Dictionary<string, object> { { "manifest", manifest } })); }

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

		Builds.Publish(site, "1.1", Builds.Make(2), history: "[{\"version\":\"1.0\",\"notes\":\"First build\"},{\"version\":\"1.1\",\"notes\":\"Second build\"}]");
		Ui.Do(() => { w.Close(); return 0; });
		w = Open(dir);
		Ui.WaitFor(w, "Version 1.1 is out (you have 1.0)");
		var text = Ui.Text(w);
		Assert.True(text.IndexOf("Second build") < text.IndexOf("First build"), text);
		Ui.Click(w, "UPDATE");
		Ui.WaitFor(w, "Lorveto 1.1 is installed and up to date");
		Ui.Click(w, "PLAY");
		Assert.Contains("Lorveto 1.1 started", Wait.Started(Path.Combine(dir, "Game")));
		Wait.Until(() => Ui.Do(() => w.IsDisposed));
	}
}
