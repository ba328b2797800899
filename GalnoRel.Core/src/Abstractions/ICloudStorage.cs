using System.Threading;
using System.Threading.Tasks;

namespace GalnoRel.Core.Abstractions;

/// <summary>
/// Stores the session's photos where a guest can fetch them later and a person can collect them in
/// bulk. Provider-agnostic, so the object store behind it is an implementation detail.
/// </summary>
public interface ICloudStorage
{
    /// <summary>
    /// Unlike GetAsync, writing, retention and the settings check have no default, so every store
    /// must implement them.
    /// </summary>
    Task PutAsync(string key, byte[] content, string? contentType, string? cacheControl = null,
        CancellationToken ct = default);

    /// <summary>Reads an object back. Defaults to returning nothing.</summary>
    Task<byte[]?> GetAsync(string key, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Asks the store to delete objects once they are that many days old.
    /// </summary>
    Task SetRetentionDaysAsync(int days, CancellationToken ct = default);

    /// <summary>
    /// Confirms the stored settings actually work with the store, not just that they are filled in.
    /// </summary>
    Task<CloudCheck> CheckAsync(CancellationToken ct = default);
}

/// <summary>
/// Message is null when built through Working and set when built through Failed.
/// </summary>
public readonly record struct CloudCheck(bool Ok, string? Message)
{
    public static CloudCheck Working { get; } = new(true, null);
    public static CloudCheck Failed(string message) => new(false, message);
}
