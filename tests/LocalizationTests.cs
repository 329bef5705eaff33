/*
 * Checks that AppResources gives the English UI text whether its Culture is null or fr-FR, and
 * that LocalizedStrings exposes an AppResources for a binding path.
 */
using System.Globalization;
using BazaarLocalization;
using Xunit;

public class LocalizationTests
{
    [Fact]
    public void AppResourcesGivesTheUiStrings()
    {
        // The culture is restored in finally, so other tests see it unchanged.
        CultureInfo culture = AppResources.Culture;
        try
        {
            foreach (CultureInfo current in new[] { null, new CultureInfo("fr-FR") })
            {
                AppResources.Culture = current;
                Assert.Equal("About", AppResources.LNG_about);
                Assert.Equal("Downloading now", AppResources.LNG_downloading);
                Assert.Equal("Rate & Review", AppResources.LNG_rate_and_review);
            }
        }
        finally
        {
            AppResources.Culture = culture;
        }
    }

    [Fact]
    public void LocalizedStringsIsTheBindingSource()
    {
        // resolves the path "LocalizedResources.LNG_search" by reflection, as a XAML binding does
        object source = new LocalizedStrings();
        // Each segment is read as a property of the value before it: LocalizedResources on
        // LocalizedStrings, then LNG_search on the result.
        foreach (string name in "LocalizedResources.LNG_search".Split('.'))
            source = source.GetType().GetProperty(name).GetValue(source);

        Assert.Equal("Search", source);
        Assert.IsType<AppResources>(new LocalizedStrings().LocalizedResources);
    }
}
