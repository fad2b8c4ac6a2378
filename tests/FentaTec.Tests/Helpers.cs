using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorveto.Core;
using Lorveto.Core.Auth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Temp
{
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
		return "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
	}
}
