using System.Text.Json;

namespace GalnoRel.Core.Support;

/// <summary>
/// The owner's contact details for the Help panel: either a mail account
/// or an HTTPS support service, read from support.json.
/// </summary>
public sealed class SupportSettings
{
  public const string FileName = "support.json";

  public const string DefaultServiceUrl =
    "https://support-worker.example/support";

  public string ServiceUrl { get; set; } = DefaultServiceUrl;
  public string SmtpHost { get; set; } = "smtp.gmail.com";
  public int SmtpPort { get; set; } = 587;
  public bool UseSsl { get; set; } = true;
  public string FromAddress { get; set; } = "";
  public string Username { get; set; } = "";
  public string Password { get; set; } = "";
  public string ToAddress { get; set; } = "";

  /// <summary>Mail only goes out when every mail field is real and filled.</summary>
  public bool HasMailbox =>
    !string.IsNullOrWhiteSpace(SmtpHost) &&
    SmtpPort > 0 &&
    !string.IsNullOrWhiteSpace(FromAddress) && !IsPlaceholder(FromAddress) &&
    !string.IsNullOrWhiteSpace(Username) && !IsPlaceholder(Username) &&
    !string.IsNullOrWhiteSpace(Password) && !IsPlaceholder(Password) &&
    !string.IsNullOrWhiteSpace(ToAddress) && !IsPlaceholder(ToAddress);

  /// <summary>A real, HTTPS endpoint for the support service.</summary>
  public bool HasService =>
    !string.IsNullOrWhiteSpace(ServiceUrl) &&
    !IsPlaceholder(ServiceUrl) &&
    Uri.TryCreate(ServiceUrl.Trim(), UriKind.Absolute, out Uri? uri) &&
    uri.Scheme == Uri.UriSchemeHttps;

  /// <summary>
  /// Where a guest's message goes: mail first, then the support service,
  /// otherwise nowhere.
  /// </summary>
  public SupportRoute Route =>
    HasMailbox ? SupportRoute.Smtp :
    HasService ? SupportRoute.Service :
    SupportRoute.None;

  /// <summary>Route != None.</summary>
  public bool IsConfigured => Route != SupportRoute.None;

  /// <summary>
  /// Null, blank, angle-bracketed like "&lt;your address&gt;" or containing "paste" in any case
  /// counts as unfilled.
  /// </summary>
  public static bool IsPlaceholder(string? value)
  {
    string v = (value ?? "").Trim();
    return v.Length == 0 ||
      (v.StartsWith('<') && v.EndsWith('>')) ||
      v.Contains("PASTE", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Order matters: the per-user file under LocalApplicationData wins over the copy beside the app.
  /// </summary>
  public static IReadOnlyList<string> SearchPaths(string appDirectory) => new[]
  {
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRel", FileName),
    Path.Combine(appDirectory, FileName)
  };

  public static SupportSettings Load(string appDirectory)
  {
    // The first file that exists and parses wins. A missing, unreadable or malformed file, or one
    // holding JSON null, falls through to the next path.
    foreach (string path in SearchPaths(appDirectory))
      try
      {
        if (!File.Exists(path)) continue;
        SupportSettings? loaded = JsonSerializer.Deserialize<SupportSettings>(File.ReadAllText(path), JsonOptions);
        if (loaded is not null) return loaded;
      }
      catch (Exception) { }
    // With no usable file the defaults apply: mail fields are empty, so Route depends only on
    // ServiceUrl.
    return new SupportSettings();
  }

  /// <summary>
  /// Case-insensitive names, comments and trailing commas let hand-edited files still load.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions =
    new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = true };
}
