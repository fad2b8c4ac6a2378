// Stand-in for the game Lorveto.exe, which can't be had here. Started by the launcher, it
// writes which version started (from version.json beside it) into started.txt in its folder.
using System;
using System.IO;
using System.Text.RegularExpressions;

static class Game
{
	static void Main(string[] args)
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		string vj = Path.Combine(dir, "version.json");
		string version = File.Exists(vj) ? Regex.Match(File.ReadAllText(vj), "\"version\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value : "?";
		File.AppendAllText(Path.Combine(dir, "started.txt"), "Lorveto " + version + " started in " + Environment.CurrentDirectory + "\n");
		Console.WriteLine("Lorveto " + version + " (stand-in) started.");
	}
}
