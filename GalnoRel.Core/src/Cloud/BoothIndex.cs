namespace GalnoRel.Core.Cloud;

using System.Text;
using System.Text.Json;

/// <summary>
/// Booth 一覧 (`booths/index.json`) のクラウドデータモデル。
/// 横持ち Booth 対応: 各モバイル端末が、自身が最初に見つけた Booth を 1 件ずつ追加する。
/// 合併は「既存エントリの Name / FirstSeenUtc を保持し、LastSeenUtc のみ更新する」方式で行う。
/// </summary>
public sealed record BoothIndex
{
    /// <summary>索引の論理スキーマ版</summary>
    public int Version { get; init; } = 1;

    /// <summary>確認されている全 Booth (初回確認順)。</summary>
    public IReadOnlyList<BoothIndexEntry> Booths { get; init; } = Array.Empty<BoothIndexEntry>();

    /// <summary>
    /// 既存索引 JSON (null / 空 / 壊れていれば空索引相当) に対して Booth を追加・更新する。
    /// 既存の同一 ID エントリは Name と FirstSeenUtc を保持する (最初に見つけた表示名を維持するため)。
    /// </summary>
    public static BoothIndex Merge(byte[]? existingJson, string boothId, string boothName, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(boothId);

        var existing = Parse(existingJson);
        // Removes every entry with this id, so duplicates in the stored data collapse into one,
        // and prior is the first match.
        var others = existing.Booths.Where(b => !string.Equals(b.Id, boothId, StringComparison.Ordinal)).ToList();
        var prior = existing.Booths.FirstOrDefault(b => string.Equals(b.Id, boothId, StringComparison.Ordinal));

        // A blank name falls back to the id. The first-seen time comes from the prior entry, or
        // nowUtc when there is none.
        var entry = new BoothIndexEntry(
            Id: boothId,
            Name: prior?.Name ?? (string.IsNullOrWhiteSpace(boothName) ? boothId : boothName.Trim()),
            FirstSeenUtc: prior?.FirstSeenUtc ?? nowUtc,
            LastSeenUtc: nowUtc);

        // OrderBy is stable, so the new entry follows others with the same first-seen time.
        var ordered = others.Append(entry).OrderBy(b => b.FirstSeenUtc).ToList();
        // Version is not carried over from the parsed index, so the result always has the default
        // of 1.
        return new BoothIndex { Booths = ordered };
    }

    /// <summary>
    /// 索引 JSON を解釈する。null / 空 / 壊れた内容はすべて空索引として扱う (耐障害)。
    /// </summary>
    public static BoothIndex Parse(byte[]? json)
    {
        if (json is null || json.Length == 0)
        {
            return new BoothIndex();
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<BoothIndex>(json, CloudJson.Options);
            // A JSON null for the list would leave Booths null, so that case also counts as an
            // empty index.
            return parsed is null || parsed.Booths is null ? new BoothIndex() : parsed;
        }
        catch (JsonException)
        {
            return new BoothIndex();
        }
        catch (NotSupportedException)
        {
            return new BoothIndex();
        }
        catch (InvalidOperationException)
        {
            return new BoothIndex();
        }
    }

    /// <summary>バケットへ書き込む JSON 本文 (UTF-8)。</summary>
    public byte[] ToJsonBytes() => Encoding.UTF8.GetBytes(CloudJson.Serialize(this));
}

/// <summary>Booth 一覧の 1 行。<see cref="StatusPath"/> はリレー規約 <c>{id}/status.json</c> に一致させる。</summary>
public sealed record BoothIndexEntry(
    string Id,
    string Name,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc)
{
    /// <summary>
    /// Derived from Id, so it is kept out of the stored JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusPath => $"{Id}/status.json";
}
