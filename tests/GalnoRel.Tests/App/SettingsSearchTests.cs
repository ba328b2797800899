using GalnoRel.App.Studio;

namespace GalnoRel.Tests.App;

public class SettingsSearchTests
{
    [Fact]
    public void Every_indexed_setting_is_reached_by_the_search_through_a_rail_tab()
    {
        // The search asks the index once per rail tab, by the tab's destination and tab name.
        var asked = StudioPages.All(jalleDor: true)
            .SelectMany(p => p.Tabs)
            .SelectMany(t => SettingsIndex.Labels(t.Destination, t.Tab).Select(label => (t.Destination, label)))
            .ToHashSet();

        foreach (var (page, labels) in SettingsIndex.LabelsByPage)
            foreach (string label in labels)
                Assert.Contains((page, label), asked);
    }

    [Fact]
    public void A_setting_is_found_on_its_own_tab_by_its_other_names_and_a_gated_page_only_with_its_plugin()
    {
        Assert.Equal("Printer swap", SettingsIndex.TabOf("Print", "Swap printers when the paper runs low"));
        Assert.Equal(["Printer swap", "Swap printers when the paper runs low"], SettingsIndex.Labels("print", "Printer swap"));
        Assert.Empty(SettingsIndex.Labels("Print", null));
        Assert.Empty(SettingsIndex.Labels("Nowhere", null));
        Assert.Contains("Always save changes", SettingsIndex.Labels("This booth", "any tab"));
        Assert.Contains("autosave", SettingsIndex.AlsoFoundBy("always save changes"));

        var (page, tab) = StudioPages.Find("Print", "Printer swap", jalleDor: false)!.Value;
        Assert.Equal(("Printers", "Printer swap", true), (page.Label, tab.Name, tab.Advanced));
        Assert.Null(StudioPages.Find("Session Recording", null, jalleDor: false));
        Assert.Equal("JalleDor Features", StudioPages.Find("Session Recording", "Backup camera", jalleDor: true)!.Value.Page.Label);
    }

    [Fact]
    public void On_the_iOS_build_a_settings_page_offers_only_the_tabs_that_build_keeps()
    {
        Assert.Equal(["Copies & reprints"], StudioPages.PanelTabs("Print", ios: true));
        Assert.Equal(["Live view", "Framing"], StudioPages.PanelTabs("Camera & Live View", ios: true));
        Assert.Equal(["Publish", "Devices"], StudioPages.PanelTabs(StudioPages.IosPublishPage, ios: true));
    }
}
