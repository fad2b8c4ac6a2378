/*
 * Runs a copied launcher headless against a manifest in a temp folder and checks exit codes and
 * output: 3 at --check when nothing is installed, 2 when a newer version is published, 0 on
 * success and 1 on an error. The other tests call Updater.CompareVersions, Manifest.Parse and
 * Config.Load and Save directly.
 */
using System;
using System.IO;
using FentaTec;
using Lorveto.Core;
using Xunit;

public class LauncherTests
{
	[Fact]
	public void HeadlessFlagsInstallUpdateAndPlayFromAFolder()
	{
		var site = Temp.Dir();
		var l = new LauncherCopy();
		string man = Path.Combine(site, "manifest.json");
		// nested puts every file under a Lorveto/ folder inside the zip; the install still records
		// version 1.0.
		Builds.Publish(site, "1.0", Builds.Make(1), nested: true);

		var r = l.Run("--check", "--manifest", man);
		Assert.Equal(3, r.code);
		Assert.Contains("status     not installed", r.output);
		Assert.Contains("account    not configured", r.output);

		r = l.Run("--update", "--manifest", man);
		Assert.Equal(0, r.code);
		Assert.Contains("status     up to date", r.output);
		Assert.Equal("1.0", new Updater(l.Dir).InstalledVersion());
		// A finished install leaves its file index in the game folder and no .update/new or
		// .update/old staging folder.
		Assert.True(File.Exists(Path.Combine(l.Game, ".hush-index.json")));
		Assert.False(Directory.Exists(Path.Combine(l.Dir, ".update", "new")) || Directory.Exists(Path.Combine(l.Dir, ".update", "old")));

		// An index but no download service: the delta can't fetch its chunks, so the full zip installs.
		var b2 = Builds.Make(2);
		Builds.Publish(site, "1.1", b2, index: true);
		Assert.Equal(2, l.Run("--check", "--manifest", man).code);
		r = l.Run("--update", "--manifest", man);
		Assert.Equal(0, r.code);
		// Without a download endpoint the chunks need a sign-in, so the launcher logs the fallback
		// and installs the zip instead.
		Assert.Contains("downloading the full build instead: Sign in to download the game.", l.Log);
		Assert.Equal(File.ReadAllBytes(Path.Combine(b2, "data.bin")), File.ReadAllBytes(Path.Combine(l.Game, "data.bin")));
		Assert.Equal("1.1", new Updater(l.Dir).InstalledVersion());

		r = l.Run("--play", "--manifest", man);
		Assert.Equal(0, r.code);
		Assert.Contains("Lorveto 1.1 started", Wait.Started(l.Game));

		// An install folder on another volume than the launcher (/dev/shm is a tmpfs).
		var far = new LauncherCopy();
		string shm = "/dev/shm/lorveto-" + Guid.NewGuid().ToString("N"), game = shm + "/Game";
		// An absolute installDir in launcher.json places the game on that volume.
		File.WriteAllText(Path.Combine(far.Dir, "launcher.json"), "{\"installDir\":\"" + game + "\"}");
		Assert.Equal(0, far.Run("--update", "--manifest", man).code);
		Assert.Equal("1.1", new Updater(far.Dir).InstalledVersion());
		Directory.Delete(shm, true);

		// A sha256 that does not match the zip fails with exit 1 and leaves 1.1 installed.
		Builds.Publish(site, "1.2", Builds.Make(3), sha256: new string('0', 64));
		r = l.Run("--update", "--manifest", man);
		Assert.Equal(1, r.code);
		Assert.Contains("error: Download is corrupt", r.output);
		Assert.Equal("1.1", new Updater(l.Dir).InstalledVersion());

		// --play on an outdated game updates it first.
		Builds.Publish(site, "1.3", Builds.Make(4));
		Assert.Equal(0, l.Run("--play", "--manifest", man).code);
		Assert.Contains("Lorveto 1.3 started", Wait.Started(l.Game));

		// A manifest path that does not exist is an error, exit 1.
		Assert.Equal(1, l.Run("--check", "--manifest", Path.Combine(site, "missing.json")).code);
	}

	[Fact]
	public void CompareVersionsIgnoresPrefixAndSuffix()
	{
		// Parts compare as numbers after a leading v is dropped: 10 beats 9, and 2 beats 1.9.9.
		Assert.True(Updater.CompareVersions("v1.10", "1.9") > 0);
		Assert.True(Updater.CompareVersions("2", "1.9.9") > 0);
		// Text from - or + onward is ignored, and null counts as 0.0.
		Assert.Equal(0, Updater.CompareVersions("1.2-beta", "v1.2+7"));
		Assert.Equal(0, Updater.CompareVersions(null, "0.0"));
		Assert.True(Updater.CompareVersions("1.0", null) > 0);
	}

	[Fact]
	public void ManifestParseKeepsHistoryInStepWithTheFlatFields()
	{
		// A flat manifest gets a one-entry history from its own fields; 3000000000 exceeds
		// int.MaxValue, so Size must be a long, and Exe defaults to Lorveto.exe.
		var old = Manifest.Parse("{\"version\":\"1.2\",\"date\":\"d\",\"notes\":\"n\",\"url\":\"a.zip\",\"size\":3000000000}");
		Assert.Equal(new[] { ("1.2", "d", "n") }, old.History);
		Assert.Equal(3000000000L, old.Size);
		Assert.Equal("Lorveto.exe", old.Exe);
		Assert.Null(old.Auth);

		var m = Manifest.Parse("{\"version\":\"1.2\",\"history\":[{\"version\":\"1.2\",\"notes\":\"new\"},{\"version\":\"1.1\",\"notes\":\"old\"}]," +
			"\"launcher\":{\"version\":\"2.0\",\"url\":\"l.exe\",\"sha256\":\"ab\"},\"auth\":{\"userPoolId\":\"eu-west-1_A\",\"clientId\":\"c\",\"download\":\"https://dl/\"}}");
		// History keeps the given order; the launcher block and auth.download fill their own
		// fields.
		Assert.Equal(new[] { "1.2", "1.1" }, m.History.ConvertAll(h => h.Version));
		Assert.Equal("2.0", m.LauncherVersion);
		Assert.Equal("https://dl/", m.DownloadApi);
		Assert.True(m.Auth.IsValid);
		Assert.Throws<FormatException>(() => Manifest.Parse("[]"));
	}

	[Fact]
	public void ConfigReadsLauncherJsonOverTheDefaultAndSaves()
	{
		var dir = Temp.Dir();
		var c = Config.Load(dir);
		// With no launcher.json the defaults are an empty source, a Game install folder and no
		// auth.
		Assert.Equal("", c.ManifestUrl);
		Assert.Equal("Game", c.InstallDir);
		Assert.Null(c.Auth);

		File.WriteAllText(Path.Combine(dir, "launcher.json"), "{\"manifest\":\"http://host/m.json\",\"installDir\":\"G\",\"auth\":{\"userPoolId\":\"eu-west-1_A\",\"clientId\":\"c\",\"download\":\"http://dl/\"}}");
		c = Config.Load(dir);
		Assert.Equal("http://host/m.json", c.ManifestUrl);
		Assert.Equal("eu-west-1_A", c.Auth.UserPoolId);
		Assert.Equal("http://dl/", c.DownloadApi);

		c.KeepOpen = true;
		c.ManifestUrl = "/srv/m.json";
		c.Save();
		// Save writes back the loaded fields as well as the changed ones, so installDir G survives
		// the reload.
		c = Config.Load(dir);
		Assert.True(c.KeepOpen);
		Assert.Equal("/srv/m.json", c.ManifestUrl);
		Assert.Equal("G", c.InstallDir);
	}
}
