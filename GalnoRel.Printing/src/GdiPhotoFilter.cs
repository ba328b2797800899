using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Printing;

/// <summary>Puts the guest's chosen look on each photo as it is taken.</summary>
public sealed class GdiPhotoFilter : IPhotoFilter
{
    public byte[] Apply(byte[] jpeg, string filterId, IReadOnlyList<CustomFilter>? customFilters)
        => PhotoFilters.Apply(jpeg, filterId, customFilters);
}
