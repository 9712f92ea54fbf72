// Stand-in for the Core library's settings store: string values kept in a small JSON file.
using System.Text.Json;

namespace ZaldaDex.Core;

public sealed class Settings(string path)
{
  readonly Dictionary<string, string> values = File.Exists(path)
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

  public string? Get(string key) => values.GetValueOrDefault(key);

  /// <summary>null removes the key. Every change is written at once.</summary>
  public void Set(string key, string? value)
  {
    if (value is null) values.Remove(key); else values[key] = value;
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    File.WriteAllText(path, JsonSerializer.Serialize(values));
  }
}
