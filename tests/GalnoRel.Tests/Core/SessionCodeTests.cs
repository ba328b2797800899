/*
 * Checks that SessionCode.Generate gives DefaultLength characters from the allowed alphabet, and
 * that Normalize maps what a guest types onto the stored form or refuses it.
 */
using GalnoRel.Core;

namespace GalnoRel.Tests.Core;

public class SessionCodeTests
{
    [Fact]
    public void A_new_code_is_eight_Crockford_characters_and_survives_cleaning()
    {
        string code = SessionCode.Generate();

        Assert.Equal(SessionCode.DefaultLength, code.Length);
        // The alphabet leaves out I, L, O and U. A lowercased code normalizes back to the
        // original.
        Assert.All(code, c => Assert.Contains(c, "0123456789ABCDEFGHJKMNPQRSTVWXYZ"));
        Assert.Equal(code, SessionCode.Normalize(code.ToLowerInvariant()));
    }

    [Theory]
    [InlineData("abcd-efgh", "ABCDEFGH")]
    [InlineData(" o1lI 2345 ", "01112345")]
    public void Typed_codes_are_cleaned_the_way_the_booth_stores_them(string typed, string stored)
        => Assert.Equal(stored, SessionCode.Normalize(typed));

    [Theory]
    [InlineData("ABCDEFGU")]  // U is not in the alphabet
    [InlineData("ABCDEFG")]   // one short
    [InlineData("   ")]
    [InlineData(null)]
    public void Codes_that_cannot_be_a_session_code_are_refused(string? typed)
        => Assert.Null(SessionCode.Normalize(typed));

    /// <summary>
    /// A length of zero throws ArgumentOutOfRangeException.
    /// </summary>
    [Fact]
    public void A_code_needs_at_least_one_character()
        => Assert.Throws<ArgumentOutOfRangeException>(() => SessionCode.Generate(0));
}
