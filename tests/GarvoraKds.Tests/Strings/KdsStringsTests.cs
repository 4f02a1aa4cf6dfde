/*
 * Checks that lifecycle codes, counted phrases and serving units come out in the active language.
 * Each check runs inside In, which sets the process-wide language override and always clears it
 * afterwards, while units go through a KdsServingLabels picked by language code.
 */
using Garvora.Kds.Kitchen;
using Garvora.Kds.Logic;
using Garvora.Kds.Strings;
using Garvora.UI.Localization;

namespace Garvora.Kds.Tests.Strings;

/// <summary>The language override is process-wide, so tests that switch it run alone.</summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public sealed class LanguageCollection;

[Collection("Language")]
public class KdsStringsTests
{
    /// <summary>
    /// The finally clears the override even when an Assert inside check throws, so one failure
    /// cannot leave later tests reading another language.
    /// </summary>
    private static void In(string lang, Action check)
    {
        GarvoraLanguage.SetOverride(lang);
        try { check(); }
        finally { GarvoraLanguage.SetOverride(null); }
    }

    [Fact]
    public void LifecycleCodesReadInRussianAndEnglish()
    {
        In("ru", () =>
        {
            // The padded code still matches, so codes are trimmed before the lookup.
            Assert.Equal("Гость отказался от заказа", Lifecycle.Reason(" refused "));
            Assert.Equal("Другая причина", Lifecycle.Reason(null));
            Assert.Equal("Недостаточно прав для этого действия.", Lifecycle.Reject("write_forbidden"));
        });
        In("en", () =>
        {
            Assert.Equal("Customer refused the order", Lifecycle.Reason("refused"));
            // A null or unknown reason code falls back to the generic other-reason text, and an
            // unknown reject code such as teapot gets a generic failure message.
            Assert.Equal("Other reason", Lifecycle.Reason("something_new"));
            Assert.Equal("You're not allowed to do this.", Lifecycle.Reject("unauthorized"));
            Assert.Equal("The action didn't go through.", Lifecycle.Reject("teapot"));
        });
    }

    [Fact]
    public void CountsTakeTheRussianPluralForm()
    {
        In("ru", () =>
        {
            Assert.Equal("Ещё 1 заказ ниже", KdsStrings.InfoRailMore(1));
            Assert.Equal("Ещё 3 заказа ниже", KdsStrings.InfoRailMore(3));
            Assert.Equal("Ещё 5 заказов ниже", KdsStrings.InfoRailMore(5));
            // 11-14 take the "many" form although they end in 1-4; 21 and 102 go back to one/few.
            Assert.Equal("Ещё 12 заказов ниже", KdsStrings.InfoRailMore(12));
            // The form follows the last two digits: 21 ends in 1 but not 11, so it takes the one
            // form; 102 ends in 2, so the few form; 111 ends in 11, so the many form.
            Assert.Equal("21 опаздывает", KdsStrings.InfoRailMoreLate(21));
            Assert.Equal("+ ещё 102 позиции", KdsStrings.ItemsMore(102));
            Assert.Equal("Курс 2 · 111 позиций", KdsStrings.InfoCourseFolded("Курс 2", 111));
        });
        In("en", () =>
        {
            Assert.Equal("1 more order below", KdsStrings.InfoRailMore(1));
            Assert.Equal("3 more orders below", KdsStrings.InfoRailMore(3));
            Assert.Equal("+21 more items", KdsStrings.ItemsMore(21));
        });
    }

    [Fact]
    public void ServingUnitsMapBackendCodesAndKeepOthers()
    {
        var ru = KdsServingLabels.Of("ru");
        // Units are trimmed and matched without regard to case, so " KG" maps to the kilogram
        // label.
        Assert.Equal("кг", ru.Unit(" KG"));
        Assert.Equal("шт", ru.Unit("pcs"));
        // Null gives an empty string, and a unit with no mapping, here tbsp or ml under de, comes
        // back unchanged.
        Assert.Equal("", ru.Unit(null));
        Assert.Equal("tbsp", ru.Unit("tbsp"));
        Assert.Equal("ml", KdsServingLabels.Of("de").Unit("ml"));
    }
}
