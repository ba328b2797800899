namespace GalnoRel.Core.Models;

/// <summary>Whether one kind of fault alert is sent, and the words it is sent with.</summary>
public sealed class AlertRule
{
    public bool Enabled { get; set; }
    public string Message { get; set; } = "";
}
