// Stand-in for the Core library's localisation: the program's Strings/<language>.json beside it,
// English as the fallback for a missing file or key.
using System.Globalization;
using System.Text.Json;

namespace ZaldaDex.Core;

public static class L10n
{
  static readonly Dictionary<string, string> english = Load("en") ?? [];
  static Dictionary<string, string> strings = english;

  public static string Language { get; private set; } = "en";
  public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

  static Dictionary<string, string>? Load(string language)
  {
    var path = Path.Combine(AppContext.BaseDirectory, "Strings", language + ".json");
    return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null;
  }

  /// <summary>A language without a string table leaves the one in use.</summary>
  public static void Use(string language)
  {
    if (Load(language) is not { } table) return;
    strings = table;
    Language = language;
    Culture = CultureInfo.GetCultureInfo(language);
  }

  public static string L(string key, params object?[] args)
    => strings.TryGetValue(key, out var text) || english.TryGetValue(key, out text) ? string.Format(Culture, text, args) : key;

  /// <summary>The key with "_one" for a count of one, "_other" otherwise.</summary>
  public static string P(string key, int count, params object?[] args)
    => L(key + (count == 1 ? "_one" : "_other"), args);
}
