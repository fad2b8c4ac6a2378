using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Lorveto.Core;
using Lorveto.Core.Auth;
using Xunit;

public class CoreTests
{
	[Fact]
	public void JsonRoundTripsAndRefusesBadInput()
	{
		// This covers escapes, a negative number, a value above the int range, a fraction, a bool,
		// null and nested values. Compact and indented output must both read back the same.
		var text = "{\"s\":\"a\\\"b\\n\\u00e9\",\"n\":-12,\"big\":5000000000,\"f\":1.5,\"t\":true,\"z\":null,\"l\":[1,\"two\",{}],\"o\":{\"k\":false}}";
		foreach (var again in new[] { MiniJson.Serialize(MiniJson.ParseObject(text)), MiniJson.Serialize(MiniJson.ParseObject(text), true) })
		{
			var o = MiniJson.ParseObject(again);
			Assert.Equal("a\"b\né", MiniJson.Str(o, "s"));
			Assert.Equal(-12, MiniJson.Int(o, "n"));
			Assert.Equal(5000000000L, MiniJson.Int(o, "big"));
			Assert.Equal(1.5, (double)o["f"]);
			Assert.True(MiniJson.Bool(o, "t"));
			Assert.Null(o["z"]);
			// Whole numbers come back as long, so the expected list holds 1L.
			Assert.Equal(new object[] { 1L, "two", new Dictionary<string, object>() }, MiniJson.List(o, "l"));
			Assert.False(MiniJson.Bool(MiniJson.Obj(o, "o"), "k", true));
		}
		// Indented output puts each member on a line of its own, two spaces in.
		Assert.Contains("\n  \"n\": -12", MiniJson.Serialize(MiniJson.ParseObject(text), true));
		foreach (var bad in new[] { "", "  ", "{", "[1]", "\"x\"", "{\"a\":}", "{\"a\":1} x", "{\"a\":nul}", "{\"a\":\"\\u12\"}" })
			Assert.Null(MiniJson.ParseObject(bad));
		// A null object reads as an empty list, which is what Publish relies on when there is no
		// earlier manifest.
		Assert.Empty(MiniJson.List(null, "history"));
		// Str returns the default when the value is not a string; it does not convert numbers.
		Assert.Equal("d", MiniJson.Str(MiniJson.ParseObject("{\"a\":1}"), "a", "d"));
	}

	[Fact]
	public void ScanToJsonAndParseKeepFilesAndChunks()
	{
		string root = Temp.Dir(), chunks = Temp.Dir();
		// Two full chunks plus 1234 bytes, so the chunks start at 0, ChunkSize and 2 × ChunkSize.
		var big = new byte[Chunker.ChunkSize * 2 + 1234];
		new Random(1).NextBytes(big);
		Directory.CreateDirectory(Path.Combine(root, "data"));
		File.WriteAllBytes(Path.Combine(root, "data", "big.bin"), big);
		File.WriteAllText(Path.Combine(root, "version.json"), "{\"version\":\"1\"}");
		File.WriteAllText(Path.Combine(root, "skip.me"), "x");

		var seen = new List<string>();
		// The filter drops skip.me. The callback gets each kept path, relative and with '/', in
		// the order asserted below.
		var idx = BuildIndex.Scan(root, "1", "Lorveto.exe", chunks, seen.Add, rel => rel != "skip.me");
		var back = BuildIndex.Parse(idx.ToJson(true));

		Assert.Equal(new[] { "data/big.bin", "version.json" }, seen);
		Assert.Equal("1", back.Version);
		Assert.Equal("Lorveto.exe", back.Exe);
		Assert.Null(back.Find("skip.me"));
		var f = back.Find("data/big.bin");
		Assert.Equal(big.Length, f.Size);
		Assert.Equal(IndexFile.MtimeOf(Path.Combine(root, "data", "big.bin")), f.Mtime);
		Assert.Equal(Chunker.Sha256(Path.Combine(root, "data", "big.bin")), f.Hash);
		Assert.Equal(new long[] { 0, Chunker.ChunkSize, Chunker.ChunkSize * 2 }, f.Chunks.Select(c => c.Offset));
		Assert.Equal(idx.Find("data/big.bin").Chunks.Select(c => c.Hash), f.Chunks.Select(c => c.Hash));
		// Joining the chunk files, each named by its hash, in index order must give back the
		// original bytes.
		Assert.Equal(big, f.Chunks.SelectMany(c => File.ReadAllBytes(Path.Combine(chunks, c.Hash))).ToArray());
		Assert.Equal("data/big.bin", BuildIndex.Rel(root + Path.DirectorySeparatorChar, Path.Combine(root, "data", "big.bin")));
		// Parse throws on bad text, while ParseObject returns null.
		Assert.Throws<InvalidDataException>(() => BuildIndex.Parse("not json"));
	}

	[Fact]
	public void AuthConfigTakesRegionFromThePoolAndAnEndpointOverride()
	{
		// The region is the part of the pool id before '_', and the endpoint is built from it.
		var aws = AuthConfig.From(MiniJson.ParseObject("{\"userPoolId\":\"eu-west-1_AbC\",\"clientId\":\"c1\"}"));
		Assert.True(aws.IsValid);
		Assert.Equal("eu-west-1", aws.Region);
		Assert.Equal("https://cognito-idp.eu-west-1.amazonaws.com/", aws.Endpoint);
		// An explicit region and endpoint take the place of the derived ones.
		var local = AuthConfig.From(MiniJson.ParseObject("{\"userPoolId\":\"local_X\",\"clientId\":\"c1\",\"region\":\"r\",\"endpoint\":\"http://127.0.0.1:9/\"}"));
		Assert.Equal("r", local.Region);
		Assert.Equal("http://127.0.0.1:9/", local.Endpoint);
		// A config without clientId is invalid; a null object gives no config at all.
		Assert.False(AuthConfig.From(MiniJson.ParseObject("{\"userPoolId\":\"nopool\"}")).IsValid);
		Assert.Null(AuthConfig.From(null));
	}

	[Fact]
	public void ClaimsGiveApprovalAndDisplayName()
	{
		// Approved comes from the "approved" group. With no name claim, DisplayName falls back to
		// the e-mail.
		var t = new Tokens { IdToken = Fake.Jwt("{\"sub\":\"s1\",\"email\":\"ann@x.org\",\"cognito:groups\":[\"players\",\"approved\"]}") };
		t.ReadClaims();
		Assert.Equal("s1", t.Sub);
		Assert.True(t.Approved);
		Assert.Equal("ann@x.org", t.DisplayName);
		t = new Tokens { IdToken = Fake.Jwt("{\"sub\":\"s2\",\"email\":\"bo@x.org\",\"name\":\"Bo\",\"cognito:groups\":[\"players\"]}") };
		t.ReadClaims();
		Assert.False(t.Approved);
		Assert.Equal("Bo", t.DisplayName);
	}

	[Fact]
	public async Task LoadValidRefreshesTokensNearExpiryAndKeepsFreshOnes()
	{
		// The session file is moved into a temp folder so the test does not touch a real one.
		AuthSession.File = Path.Combine(Temp.Dir(), "session.json");
		int calls = 0;
		var cognito = new Cognito(Fake.Config, new HttpClient(new Fake((req, body) => {
			calls++;
			Assert.Equal("AWSCognitoIdentityProviderService.InitiateAuth", req.Headers.GetValues("X-Amz-Target").Single());
			Assert.Contains("\"REFRESH_TOKEN\":\"r1\"", body);
			return Fake.Json(HttpStatusCode.OK, "{\"AuthenticationResult\":{\"IdToken\":\"" + Fake.Jwt("{\"sub\":\"s1\",\"email\":\"ann@x.org\"}") + "\",\"AccessToken\":\"a2\",\"ExpiresIn\":3600}}");
		})));
		Assert.Null(await AuthSession.LoadValid(cognito, TimeSpan.FromHours(2)));

		// This session expires in 3 hours. A 2-hour margin keeps it as it is; a 4-hour margin
		// makes it refresh.
		AuthSession.Save(new Tokens { IdToken = "old", RefreshToken = "r1", ExpiresUtc = DateTime.UtcNow.AddHours(3) });
		Assert.Equal("old", (await AuthSession.LoadValid(cognito, TimeSpan.FromHours(2))).IdToken);
		Assert.Equal(0, calls);

		var t = await AuthSession.LoadValid(cognito, TimeSpan.FromHours(4));
		Assert.Equal(1, calls);
		Assert.Equal("a2", t.AccessToken);
		// The refresh answer carries no RefreshToken, so the old one is kept.
		Assert.Equal("r1", t.RefreshToken);
		Assert.Equal("ann@x.org", AuthSession.Load().Email);
		Assert.Equal("a2", AuthSession.Load().AccessToken);
		AuthSession.Clear();
		Assert.Null(AuthSession.Load());
	}

	[Fact]
	public async Task ServiceAndNetworkErrorsReadAsFriendlySentences()
	{
		var refused = new Cognito(Fake.Config, new HttpClient(new Fake((req, body) =>
			Fake.Json(HttpStatusCode.BadRequest, "{\"__type\":\"com.amazonaws.cognito#UsernameExistsException\",\"message\":\"An account with the given email already exists.\"}"))));
		var e = await Assert.ThrowsAsync<AuthException>(() => refused.SignUp("Ann@X.org", "password1", "Ann"));
		Assert.Equal("UsernameExistsException", e.Code);
		Assert.Equal("An account with that e-mail already exists. Sign in instead.", e.Friendly);

		// A thrown HttpRequestException turns into an AuthException with the code "network".
		var offline = new Cognito(Fake.Config, new HttpClient(new Fake((req, body) => throw new HttpRequestException("connection refused"))));
		e = await Assert.ThrowsAsync<AuthException>(() => offline.SignIn("ann@x.org", "password1"));
		Assert.Equal("network", e.Code);
		Assert.StartsWith("Can't reach the sign-in service", e.Friendly);
		Assert.Equal("Enter your e-mail address.", new AuthException("validation", "Enter your e-mail address.").Friendly);
	}
}
