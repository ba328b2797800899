namespace GalnoRel.Core.Models;

/// <summary>
/// One model a <see cref="AiService"/> will edit with, named the way the service names it, so what
/// the visitor sees chosen is what is sent.
/// </summary>
public sealed record AiModel(string Id, string Name, string Cost);
