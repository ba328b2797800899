namespace GalnoRel.Core.Licensing;

// The raw hardware values a fingerprint is computed from.
public readonly record struct MachineIdentity(
    string? MotherboardUuid,
    string? MachineGuid,
    string? VolumeSerial);
