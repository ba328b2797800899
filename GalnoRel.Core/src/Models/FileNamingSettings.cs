namespace GalnoRel.Core.Models;

/// <summary>How saved photo files are named and foldered.</summary>
public sealed class FileNamingSettings
{
    public bool SeparateFolderByDate { get; set; }

    /// <summary>
    /// New settings start with the IMG_ prefix and numbering on.
    /// </summary>
    public string FilenamePrefix { get; set; } = "IMG_";

    public bool SequentialNumbering { get; set; } = true;
}
