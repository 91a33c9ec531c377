/*
 * Tests the Outlook colour table and how OutlookGroups picks a group for an item's category
 * string.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;

namespace Tests;

public class OutlookGroupsTests
{
    [Fact]
    public void MapsEachOutlookColourAndRefusesOthers()
    {
        // Indices 0 to 25 are the valid colours; 26 and -1 are out of range.
        Assert.Equal(0xE91E63, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xB79E6D, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void AnItemsGroupIsItsFirstCategorysOrTheCalendars()
    {
        var groups = new OutlookGroups();
        var red = new Group { DisplayName = "Red" };
        groups.Add(red);
        // Before a default group is set, even a category that has a group throws a plain
        // Exception.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var firstCalendar = new Group();
        groups.SetDefaultGroup(firstCalendar);
        var calendar = new Group();
        // A second default group replaces the first, which drops out of the collection.
        groups.SetDefaultGroup(calendar);

        Assert.Equal([red, calendar], groups);
        Assert.Same(calendar, groups.GetGroup(""));
        // Only the first comma-separated category counts, trimmed: " Red " finds red, while Blue
        // has no group and falls back to the calendar even though Red follows.
        Assert.Same(red, groups.GetGroup(" Red , Blue"));
        Assert.Same(calendar, groups.GetGroup("Blue, Red"));
    }
}
