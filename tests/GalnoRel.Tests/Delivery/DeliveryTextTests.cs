using GalnoRel.Delivery;

namespace GalnoRel.Tests.Delivery;

public sealed class DeliveryTextTests
{
    [Theory]
    [InlineData("Your pics: {link} - enjoy", "Your pics: https://p.test/a - enjoy")]
    [InlineData("Thanks for coming!", "Thanks for coming! https://p.test/a")]
    [InlineData("  ", "Your photos are ready! View and download them here: https://p.test/a")]
    public void Sms_fills_the_link_into_the_operators_text(string template, string expected) =>
        Assert.Equal(expected, DeliveryText.Sms(template, "https://p.test/a"));

    [Fact]
    public void Email_texts_fall_back_to_the_defaults_when_nothing_is_branded()
    {
        Assert.Equal("Your photos are ready", DeliveryText.EmailSubject(null));
        Assert.StartsWith("Thanks for stopping by!", DeliveryText.EmailMessage(null));
    }
}
