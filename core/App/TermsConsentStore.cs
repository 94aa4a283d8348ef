using System.Text.Json;

namespace Nwsc.Core.App;

/// <summary>同意した利用規約の版と日時（データフォルダーの terms.json）。</summary>
public sealed class TermsConsentStore(string directory)
{
    private sealed record Consent(string Version, DateTimeOffset At);

    private readonly string _file = Path.Combine(directory, "terms.json");

    /// <summary>すべての保存先のデータフォルダー。</summary>
    public static string DefaultDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Nwsc");

    public string? ReadVersion()
    {
        try { return JsonSerializer.Deserialize<Consent>(File.ReadAllText(_file))?.Version; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Write(string version, DateTimeOffset at)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(_file, JsonSerializer.Serialize(new Consent(version, at)));
    }
}
