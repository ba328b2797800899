namespace GalnoRel.Core.Licensing;

// What a plugin IS, apart from what any one machine holds of it: the identifier a
// license's plugin claim names, and what an operator is shown.
public sealed record PluginInfo(string Id, string Name, string Description);
