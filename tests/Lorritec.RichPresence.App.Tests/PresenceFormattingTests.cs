/*
 * Tests DestinyPresenceFormatterService.Format and DestinyActivityClassifier.GetCategory on
 * hand-built data, without a server or manifest.
 */
using Lorritec.RichPresence.App.Services;
using Xunit;

namespace Lorritec.RichPresence.App.Tests;

public sealed class PresenceFormattingTests
{
    private readonly DestinyPresenceFormatterService _formatter = new();

    /// <summary>
    /// Puts the activity name and the place name into two fields each and leaves every other field
    /// null, zero, false or empty.
    /// </summary>
    private static DestinyPresenceContext Context(long hash = 1, int modeType = 0, string? activity = null, string? place = null) =>
        new(hash, activity, activity, null, null, 0, modeType, 0, null, null, null, null, 0, place, place, 0, null, null, false, "");

    [Fact]
    public void OrbitHashGivesTheOrbitPresence()
    {
        // This hash gives the orbit text everywhere, whatever the mode type and place.
        var presence = _formatter.Format(Context(hash: 82913930, modeType: 10, activity: "Orbita", place: "Cresta di Brace"), "Titano", 2010);

        Assert.Equal(("In orbita...", "", "In orbita...", "In orbita..."), (presence.Details, presence.State, presence.ActivityLabel, presence.Category));
    }

    [Fact]
    public void CategoryAndPlaceAreTheDetailsAndTheActivityIsTheState()
    {
        // Mode type 10 alone gives the category Crogiolo, which is joined with the place into
        // Details.
        var presence = _formatter.Format(Context(modeType: 10, activity: "Controllo", place: "Cresta di Brace"), "Titano", 2010);

        Assert.Equal("Crogiolo • Cresta di Brace", presence.Details);
        Assert.Equal("Controllo", presence.State);
        Assert.Equal("Crogiolo • Cresta di Brace · Controllo", presence.ActivityLabel);
        Assert.Equal(("titan", "Titano · Potere 2010"), (presence.SmallImageKey, presence.SmallImageText));
    }

    [Fact]
    public void RepeatedAndRawActivityNamesAreNotShown()
    {
        // State stays empty when the activity repeats the place (La Torre, Torre) or the category
        // (Assalto).
        var tower = _formatter.Format(Context(modeType: 40, activity: "La Torre", place: "Torre"), "Stregone", 1990);
        var strike = _formatter.Format(Context(modeType: 3, activity: "Assalto", place: "Luna di Kestrel"), "Stregone", 1990);
        // Generic "Activity n" and "Attività n" names are never shown; only the category Attività
        // remains.
        var unknown = _formatter.Format(Context(activity: "Activity 12345", place: "Attività 67890"), "Stregone", 1990);

        Assert.Equal(("Torre", ""), (tower.Details, tower.State));
        Assert.Equal(("Assalto • Luna di Kestrel", ""), (strike.Details, strike.State));
        Assert.Equal(("Attività", "", "Attività"), (unknown.Details, unknown.State, unknown.Category));
    }

    [Fact]
    public void ModeTypeNumberDecidesBeforeAnyWord()
    {
        // Mode type 4 gives Incursione even though every word says Crucible.
        Assert.Equal("Incursione", DestinyActivityClassifier.GetCategory(4, "Crucible", "Control", "Crucible"));
        Assert.Equal("Crogiolo", DestinyActivityClassifier.GetCategory(72, null, null, null));
        Assert.Equal("Azzardo", DestinyActivityClassifier.GetCategory(75, null, null, null));
    }

    [Fact]
    public void WordsAreSearchedInModeThenTypeThenActivityName()
    {
        // The first argument is searched first, so Nightfall wins over Trials of Osiris in the
        // second argument.
        Assert.Equal("Cala la Notte", DestinyActivityClassifier.GetCategory(0, "Nightfall Strike", "Trials of Osiris", "Story"));
        Assert.Equal("Storia", DestinyActivityClassifier.GetCategory(0, null, "Iron Banner Control", "Story"));
        Assert.Equal("Settore perduto", DestinyActivityClassifier.GetCategory(0, "", "the lost sector", ""));
        // An empty string means no number or word matched.
        Assert.Equal("", DestinyActivityClassifier.GetCategory(0, "Menu", "Activity 1", null));
    }
}
