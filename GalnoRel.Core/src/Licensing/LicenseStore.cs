using System.IO;
using System.Security.Cryptography;

namespace GalnoRel.Core.Licensing;

/// <summary>
/// Holds the key that signed activations are verified with.
///
/// Only the generator ever constructs the private key half. Everything a shipped
/// build needs is the public half, baked in as a constant, and this file does not
/// read a private-key argument or environment setting.
/// </summary>
public static class LicenseStore
{
    public const int KeySizeBits = 4096;

    /// <summary>
    /// The issuer's public key. A copied GalnoRel.exe plus a public key still
    /// cannot mint a valid license because the matching private key is not here.
    /// Only the holder of the generator's matching private key can change this constant.
    /// </summary>
    public const string PublicKeyBase64 =
        "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAv8NhwycUSjMsuNU0qjs5CqbZXYZIsj5Omy0s5sF8BeIGWX4KcsFdLb0e2E4rkMSTIlmymhozP2A0EiGRaPtMbikOu6nPaN0o14N6IOOO35niQB4QqVhenzKvAbXQsqx4v6TraGcvIi8qZ/UmhRt9OyMaUxuA0tKEdRS4KXjosb8rYe/HT/Q92UV6KHFOvk48Vi6nsynF5mO62YflrpX25HS2tFXWzXDuHf90FEPdW/lRUJc4u2RzDoXv2VY5Pc1r7so9bErni7AQFER5HRGDej3xJ8Li2jJw2o9jLpNi8mVwA3YDeZjNmt6F65Cc7Is8V6fYzkyCzprP37v378Mt7WykwfmYvulSCzX6BKTAL/y38CbJ/9x7FGv0Q2J9xsd96+jT3s82k/4/DWoyjNwxGOmfnrieZyElXY/TAEiz/K+MXe1ki7AyYQr0jDcBXyupdujjMcsy+fAAqbftyzonbpxNCY4WNxJtmP//+fXa/ol1I5HLc9BBniFCzbO5Mcty6nAlR2vZN3WC02JCyt21MXT/2zMqTk+Q8LGSfFxeN9gbQ0S506VyOq7NzDE7Obwf5lZjCyp58z+HalUMtPmNYNa+mW2/8YqYjaSzdcx4Fxbb2VbrjkSLNjo+Gls4s4mr+OsoBiUxJgY76rdq0TdhWFq5VX9TjI68iwXxCVdDw28CAwEAAQ==";

    /// <summary>
    /// Builds the verification key the app ships with. Null when the key is empty
    /// or unreadable, which makes the app fail closed to trial rather than
    /// accept anything.
    /// </summary>
    public static RSA? CreatePublicKey(string? base64 = null)
    {
        // A null argument falls back to the built-in key. An empty or whitespace argument returns
        // null instead of falling back.
        var source = base64 ?? PublicKeyBase64;
        if (string.IsNullOrWhiteSpace(source)) return null;

        try
        {
            // The caller owns the returned key and must dispose it; LicenseService does so with
            // using.
            var rsa = RSA.Create();
            // Throws if the bytes are not a valid DER SubjectPublicKeyInfo,
            // which is how a corrupted constant is caught.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(source), out _);
            return rsa;
        }
        catch (Exception)
        {
            // Any import failure returns null rather than throwing, so callers must handle a
            // missing key.
            return null;
        }
    }
}
