namespace GalnoRel.Core.Models;

/// <summary>
/// Every staff alert the booth raises, with the owner's switch and wording for each from
/// <see cref="MonitoringSettings.Alerts"/>.
/// </summary>
public static class AlertKinds
{
    public static readonly IReadOnlyList<AlertKind> All =
    [
        new("device-fault", "Device fault", "A device stopped working. {detail}", "fault", "problems", true, true, "The printer is offline."),
        new("device-recovered", "Device back", "Every device is working again.", "info", "problems", false, true, null),
        new("out-of-service", "Out of service", "The booth is out of service. {detail}", "fault", "problems", true, true, "The printer is offline."),
        new("back-in-service", "Back in service", "The booth is taking sessions again.", "info", "problems", false, true, null),
        new("paper-low", "Paper low", "{detail}", "fault", "problems", false, true, "Paper running low: about 20 prints left on the roll."),
        new("paper-out", "Paper out", "{detail}", "fault", "problems", true, true, "The roll is used up by the count. Load paper and reset the count."),
        new("camera-on-backup", "Backup camera", "The booth switched to its backup camera. {detail}", "fault", "problems", false, true, "The main camera stopped answering."),
        new("camera-primary-back", "Main camera back", "The main camera is back.", "info", "problems", false, true, null),
        new("delivery-failed", "Delivery failed", "A guest's photos were not sent. {detail}", "fault", "problems", false, true, "The email service refused the message."),
        new("ai-failed", "AI photo failed", "An AI photo did not come back. {detail}", "fault", "problems", false, false, "The AI service took too long."),
        new("payment-declined", "Card declined", "A guest's card was declined.", "payment", "declines", false, false, null),
        new("decline-spike", "Cards declined", "Several cards were declined. {detail}", "fault", "declines", true, true, "3 cards declined in the last 10 minutes."),
        new("booth-started", "Booth started", "{booth} has started.", "info", "problems", false, false, null),
    ];

    /// <summary>The kind with this id, ignoring case, or null for none.</summary>
    public static AlertKind? Find(string id) => All.FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the ntfy note for this kind goes out: the owner's switch, or the kind's default.</summary>
    public static bool IsOn(MonitoringSettings settings, string id)
        => settings.Alerts.TryGetValue(id, out var rule) ? rule.Enabled : Find(id)?.DefaultOn == true;

    /// <summary>The wording for this kind: the owner's, or the kind's own when theirs is blank.</summary>
    public static string MessageFor(MonitoringSettings settings, string id)
        => settings.Alerts.TryGetValue(id, out var rule) && !string.IsNullOrWhiteSpace(rule.Message) ? rule.Message
            : Find(id)?.Message ?? "";

    /// <summary>
    /// The wording with {booth} and {detail} filled in. A detail the wording has no place for is
    /// added at the end. Blank wording stays blank, detail or not.
    /// </summary>
    public static string Render(string message, string boothName, string? detail)
    {
        if (string.IsNullOrWhiteSpace(message)) return "";
        detail = detail?.Trim() ?? "";
        string text = message.Replace("{booth}", boothName, StringComparison.OrdinalIgnoreCase);
        text = text.Contains("{detail}", StringComparison.OrdinalIgnoreCase)
            ? text.Replace("{detail}", detail, StringComparison.OrdinalIgnoreCase)
            : detail.Length == 0 ? text : text.TrimEnd() + " " + detail;
        return text.Trim();
    }
}
