namespace GalnoRel.Core.Models;

/// <summary>One delivery-service field. <c>Kind</c> only changes the control type
/// (<see cref="DeliveryFieldKind"/>); <c>Account</c> marks an account login.</summary>
public sealed record DeliveryField(string Key, string Label, string Info, bool Required = true, string Default = "",
    DeliveryFieldKind Kind = DeliveryFieldKind.Text, bool Account = false);

/// <summary>A delivery channel, its fields and its self-service site.</summary>
public sealed record DeliveryService(string Channel, string Id, string Name, string Cost, string Setup,
    IReadOnlyList<DeliveryField> Fields, string Site = "")
{
    /// <summary>
    /// Lazy: it filters Fields on each enumeration. Fields are required unless they pass Required
    /// false.
    /// </summary>
    public IEnumerable<DeliveryField> RequiredFields => Fields.Where(f => f.Required);
}
