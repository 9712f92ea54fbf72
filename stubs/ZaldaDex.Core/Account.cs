// Stand-in for the Core library's account: HTTP to the expenses server named by the setting
// "server", with the session's bearer token; sign-in posts an e-mail to the server's /signin
// (no browser). The token and the profile are kept in Settings across restarts.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

public sealed record Profile(string Name, string Email, string Theme, string Language);

public sealed class Account(Settings settings)
{
  static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

  public sealed record ApiInfo(string Version);

  public ApiInfo Api { get; } = new(typeof(Account).Assembly.GetName().Version!.ToString(3));

  /// <summary>Who is signed in, null when nobody is.</summary>
  public Profile? Profile { get; private set; } = Read(settings.Get("profile"));

  static Profile? Read(string? json) => json is null ? null : JsonSerializer.Deserialize<Profile>(json, JsonSerializerOptions.Web);

  /// <summary>The status code and the JSON reply; code 0 and null when the server can't be reached.</summary>
  public async Task<(int code, JsonNode? json)> AppApiAsync(HttpMethod method, string path, JsonObject? body = null)
  {
    using var request = new HttpRequestMessage(method, (settings.Get("server") ?? "http://localhost:5080").TrimEnd('/') + path);
    if (settings.Get("token") is { } token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    try
    {
      using var response = await http.SendAsync(request);
      var text = await response.Content.ReadAsStringAsync();
      JsonNode? json = null;
      try { json = text.Length > 0 ? JsonNode.Parse(text) : null; } catch (JsonException) { }
      return ((int)response.StatusCode, json);
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
    {
      return (0, null);
    }
  }

  /// <summary>doneTitle and doneText are for the real sign-in's browser page, which the stand-in has not.</summary>
  public async Task<bool> SignInAsync(bool signUp, string doneTitle, string doneText, string with)
  {
    var (code, json) = await AppApiAsync(HttpMethod.Post, "/signin", new JsonObject { ["email"] = with.Trim(), ["signUp"] = signUp });
    if (code != 200 || json?["token"]?.GetValue<string>() is not { } token || json["profile"] is not JsonObject profile) return false;
    settings.Set("token", token);
    settings.Set("profile", profile.ToJsonString());
    Profile = Read(profile.ToJsonString());
    return true;
  }

  public Task SignOutAsync()
  {
    settings.Set("token", null);
    settings.Set("profile", null);
    Profile = null;
    return Task.CompletedTask;
  }
}
