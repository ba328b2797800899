using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoRel.Core.Ios;

/// <summary>
/// This machine's sign-in to the Vertex account: the e-mail that fills the form next time and
/// the session the account service handed out. Persisted to
/// <c>%LOCALAPPDATA%\GalnoRel\vertex-account.json</c>; the password is never kept.
/// </summary>
public sealed class VertexAccountSettings
{
    public string Email { get; set; } = "";

    /// <summary>Empty when signed out.</summary>
    public string Session { get; set; } = "";

    [JsonIgnore]
    public bool SignedIn => Session.Length > 0;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", "vertex-account.json");

    /// <summary>The saved sign-in, or signed out when the file is missing or can't be read.</summary>
    public static VertexAccountSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<VertexAccountSettings>(File.ReadAllText(path)) ?? new VertexAccountSettings()
                : new VertexAccountSettings();
        }
        catch (Exception)
        {
            return new VertexAccountSettings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
