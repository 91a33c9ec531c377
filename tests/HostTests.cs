/*
 * Checks what the parts register with a freshly started host and how far calls get where a part
 * needs hidden strings or COM. Each test starts its own PluginHost on a temporary data folder and
 * inspects its timeline types, source types, unloaded parts and document retrievers.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.AutoCAD;
using Plugins.CustomTitle;

namespace Tests;

/// <summary>What the parts register with the host, and how far the work that ends at hidden strings or COM gets.</summary>
public class HostTests : IDisposable
{
    private readonly TestHost test = new();

    public void Dispose() => test.Dispose();

    [Theory]
    [InlineData(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, typeof(ExchangeCalendarTimeline))]
    [InlineData(OutlookCalendarPlugin.TimelineTypeName, typeof(OutlookCalendarTimeline))]
    public void CalendarPartsRegisterTheirTimelineAndSourceType(string typeName, Type timelineClass)
    {
        var host = test.Start();

        // A calendar part registers its type name both as a timeline type and as a source type.
        // The host can then create the timeline, its activity (a SingleGroupActivity), a day view
        // loader and an activity fetcher.
        Assert.Contains(typeName, host.Timelines.TimelineTypes.Select(t => t.TypeName));
        Assert.Contains(typeName, host.Sources.SourceTypes.Select(t => t.Name));
        var timeline = host.Timelines.Create(typeName, typeName);
        Assert.IsType(timelineClass, timeline);
        Assert.IsType<SingleGroupActivity>(host.Timelines.Create<Activity>(timeline));
        Assert.NotNull(host.Sources.GetDayViewLoader(typeName));
        Assert.NotNull(host.Sources.GetActivityFetcher(typeName));
    }

    [Fact]
    public void GoogleCalendarIsNotLoadedBecauseOfItsHiddenStringsAndTheOthersAre()
    {
        var host = test.Start();

        // Only the Google Calendar part fails to load; the host keeps the reason under the part's
        // name, and the reason mentions the hidden strings.
        Assert.Equal(["ClientPlugins.Timelines.GoogleCalendar"], host.NotLoaded.Keys);
        Assert.Contains("hidden", host.NotLoaded.Values.Single());
    }

    [Fact]
    public void OutlookDayViewReachesOutlookThroughComAndReportsThatItIsMissing()
    {
        var host = test.Start();
        var timeline = host.CreateTimeline(OutlookCalendarPlugin.TimelineTypeName, System.Text.Json.JsonDocument.Parse("{}").RootElement);

        // With no Outlook reachable through COM, the day view returns no activities and an error
        // instead of throwing.
        var (activities, error) = host.LoadDay(timeline, new DateOnly(2026, 12, 18));

        Assert.Null(activities);
        Assert.NotNull(error);
    }

    [Fact]
    public void AutoCADRetrieverIsAskedFirstAndStopsAtItsHiddenProcessName()
    {
        var host = test.Start();

        // The host asks the retrievers in this order. With only default rules, which are all
        // comments, the custom title retriever has nothing for acad either, so no document comes
        // back. The AutoCAD failure is reported as an error string that starts with the
        // retriever's name.
        Assert.Equal([typeof(AutoCADRetriever), typeof(CustomTitleRetreiver)], host.DocumentRetrievers.Select(r => r.GetType()));
        var (document, errors) = host.FindDocument(new ApplicationInfo { ProcessName = "acad", WindowTitle = "Drawing1.dwg", ProcessId = 1, WindowHandle = 1 });
        Assert.Null(document);
        Assert.Contains(errors, e => e.StartsWith(nameof(AutoCADRetriever)) && e.Contains("hidden"));
    }
}
