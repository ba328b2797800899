using System.Collections.Generic;

namespace GalnoRel.Core.Abstractions;

public interface ISessionImageComposer
{
    /// <summary>
    /// The token overload calls this by default, dropping the tokens.
    /// </summary>
    byte[] Compose(IReadOnlyList<byte[]> photos);

    /// <summary>Compose with tokens to fill in. Defaults to ignoring the tokens.</summary>
    byte[] Compose(IReadOnlyList<byte[]> photos, IReadOnlyDictionary<string, string> tokens)
        => Compose(photos);
}
