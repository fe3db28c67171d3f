/*
 * Checks that LocalizationService starts in Dutch and matches language codes without regard to
 * case. It raises LanguageCode and the indexer change "Item[]" only when the language really
 * changes. An unknown key comes back unchanged.
 */
using SetupAdvisor.Services;

namespace SetupAdvisor.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void SwitchLanguage_TranslatesAndRaisesItemOnlyOnRealChange()
    {
        var loc = new LocalizationService();
        var raised = new List<string?>();
        loc.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        loc.SetLanguage("NL");
        Assert.Empty(raised);
        Assert.Equal("Alles tonen", loc["ShowAll"]);
        Assert.Equal("Geladen: a.ibt", loc.Format("LoadedFormat", "a.ibt"));

        loc.SetLanguage("EN");
        Assert.Equal(["LanguageCode", "Item[]"], raised);
        Assert.Equal("Show all", loc.Translate("ShowAll"));
        Assert.Equal("Loaded: a.ibt", loc.Format("LoadedFormat", "a.ibt"));
        Assert.Equal("NoSuchKey", loc["NoSuchKey"]);

        // Same language in a different case, so nothing more is raised.
        loc.SetLanguage("en");
        Assert.Equal(2, raised.Count);
    }
}
