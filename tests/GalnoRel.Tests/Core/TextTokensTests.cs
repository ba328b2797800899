/*
 * Checks that StyledText resolves tokens from TextTokens.For inside markup.
 */
using GalnoRel.Core;

namespace GalnoRel.Tests.Core;

public class TextTokensTests
{
    [Fact]
    public void Tokens_are_resolved_inside_a_styled_text_without_taking_its_style()
    {
        var tokens = TextTokens.For(new DateTime(2026, 12, 14, 18, 30, 0), null, "ABCD1234",
            new Dictionary<string, string> { ["first_name"] = "[b]Ann[/b]" });

        // Token names match without regard to case, and unknown tokens stay as typed. A token
        // value's markup is inserted as literal text, not parsed, so only the template's [b] makes
        // the first run bold.
        IReadOnlyList<StyledRun> runs = StyledText.Resolve("[b]Hi {First_Name}[/b], your code is {code} {unknown}", tokens);

        Assert.Equal("Hi [b]Ann[/b]", runs[0].Text);
        Assert.True(runs[0].Bold);
        Assert.Equal(", your code is ABCD1234 {unknown}", runs[1].Text);
        Assert.False(runs[1].Bold);
        Assert.Equal("Hi [b]Ann[/b], your code is ABCD1234 {unknown}", StyledText.Plain("[b]Hi {first_name}[/b], your code is {code} {unknown}", tokens));
    }
}
