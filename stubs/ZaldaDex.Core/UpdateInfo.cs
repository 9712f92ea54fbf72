// Stand-in for the Core library's update check: reads the release feed that the expenses server
// serves at /releases and keeps the entries newer than the running version.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaDex.Core;

public sealed record Release(string Version, IReadOnlyList<string> Notes, string Url, bool Required);

public sealed record UpdateInfo(bool Required, IReadOnlyList<Release> NewEntries, Release Latest)
{
  /// <summary>null when the program is up to date or the feed can't be read.</summary>
  public static async Task<UpdateInfo?> CheckAsync(Account account, string version)
  {
    var (code, json) = await account.AppApiAsync(HttpMethod.Get, "/releases");
    if (code != 200 || json?["releases"] is not JsonArray feed) return null;
    var newer = feed.Deserialize<List<Release>>(JsonSerializerOptions.Web)!
      .Where(r => System.Version.Parse(r.Version) > System.Version.Parse(version))
      .OrderByDescending(r => System.Version.Parse(r.Version)).ToList();
    return newer.Count == 0 ? null : new UpdateInfo(newer.Any(r => r.Required), newer, newer[0]);
  }
}
