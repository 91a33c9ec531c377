/*
 * Tests of the custom title part, which turns a window's process name and title into a document
 * through tab-separated rule lines. The rules come from a local file in the data folder and a
 * common one in the plug-in folder. Each test writes its rule files through TestHost before
 * starting a PluginHost. It then asks for documents either through the host, which tries every
 * retriever, or straight from the CustomTitleRetreiver, to check which answers are the same cached
 * object. The last test also writes a jump list file, so that documents come with their full
 * paths.
 */
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests : IDisposable
{
    private const string LocalRules = "Plugins/Plugins.CustomTitle/CustomTitleRulesLocal.txt";
    private const string CommonRules = "assemblies/Plugins.CustomTitle/CustomTitleRules.txt";
    private const string OldRules = "CustomTitle/Rules.cs";

    private readonly TestHost test = new();

    public void Dispose() => test.Dispose();

    /// <summary>
    /// Points the plug-in folder at Dir/assemblies, so a CommonRules file written there is what the
    /// part reads as its common rules; extra settings follow as key=value strings.
    /// </summary>
    private PluginHost Start(params string[] settings) => test.Start([$"{PluginHost.PluginsDirSetting}={Path.Combine(test.Dir, "assemblies")}", .. settings]);

    /// <summary>
    /// Uses this test process's id, so in the jump list test "before the process started" means
    /// before this test run began; handle tells windows apart for the per-window cache.
    /// </summary>
    private static ApplicationInfo Window(string process, string title, int handle = 1) =>
        new() { ProcessName = process, WindowTitle = title, ProcessId = Environment.ProcessId, WindowHandle = handle };

    /// <summary>
    /// Flattens a found document to "group | name | type", or null when no retriever gave one, so
    /// the tests can compare answers as plain strings.
    /// </summary>
    private static string Find(PluginHost host, string process, string title, int handle = 1) =>
        host.FindDocument(Window(process, title, handle)).Document is { } d ? $"{d.DocumentGroupName} | {d.DocumentName} | {d.DocumentType}" : null;

    [Fact]
    public void PluginStartWritesTheDefaultRulesMovesTheOldFileAndFollowsTheSetting()
    {
        // The first start with no rules file writes a default one whose non-empty lines are all
        // comments, so it matches no window.
        Start().Dispose();
        var defaultRules = File.ReadAllText(Path.Combine(test.Dir, LocalRules));
        Assert.All(defaultRules.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => Assert.StartsWith("#", line));

        // An old rules file that holds just the default text is deleted on start rather than
        // moved.
        var oldRules = test.Write(OldRules, defaultRules);
        Start().Dispose();
        Assert.False(File.Exists(oldRules));

        // An old file with a real rule is moved: it disappears, and its text replaces the defaults
        // in the local rules file.
        test.Write(OldRules, "notepad\t^(.+) - Notepad$");
        var host = Start("CustomTitleAnalyzer=true");
        Assert.False(File.Exists(oldRules));
        Assert.Equal("notepad\t^(.+) - Notepad$", File.ReadAllText(Path.Combine(test.Dir, LocalRules)));

        // The jump list lookup follows the CustomTitleAnalyzer setting while the host runs, so
        // changing it turns the retriever off without a restart.
        var jumpLists = host.Services.GetRequiredService<JumpListRecentFileRetriever>();
        Assert.True(jumpLists.IsEnabled);
        host.Settings.Set("CustomTitleAnalyzer", "false");
        Assert.False(jumpLists.IsEnabled);
    }

    [Fact]
    public void RulesOfTheLocalAndTheCommonFileTurnTitlesIntoDocuments()
    {
        test.Write(LocalRules, "notepad\t^(.+) - Notepad$\n");
        // The Notepad rule comes from the local file and the Word rule from the common one.
        // Process names match regardless of case (Notepad, WINWORD). In the Word rule the first
        // pattern's capture, without the bracketed suffix, gives the group "plan.docx", and the
        // second pattern gives the name "plan.docx [Read-Only]".
        test.Write(CommonRules, "winword\t^(.+?)( \\[.*\\])? - Word$\t^(.+) - Word$\n");
        var host = Start();

        Assert.Equal("report.txt | report.txt | File", Find(host, "Notepad", "report.txt - Notepad"));
        Assert.Equal("plan.docx | plan.docx [Read-Only] | File", Find(host, "WINWORD", "plan.docx [Read-Only] - Word"));
        // A title that no pattern matches, or a matching title under another process, gives no
        // document.
        Assert.Null(Find(host, "notepad", "Untitled"));
        Assert.Null(Find(host, "calc", "report.txt - Notepad"));
    }

    [Fact]
    public void AnswersAreCachedPerWindowWhileItsTitleStays()
    {
        test.Write(LocalRules, "notepad\t^(.+) - Notepad$\n");
        var retriever = Start().DocumentRetrievers.OfType<CustomTitleRetreiver>().Single();

        var first = retriever.GetDocument(Window("notepad", "a.txt - Notepad"));
        Assert.Same(first, retriever.GetDocument(Window("notepad", "a.txt - Notepad")));
        // Handle 2 is another window, so it gets an answer of its own even for the same title.
        Assert.NotSame(first, retriever.GetDocument(Window("notepad", "a.txt - Notepad", handle: 2)));
        Assert.Equal("b.txt", retriever.GetDocument(Window("notepad", "b.txt - Notepad")).DocumentName);
        // The window's entry now holds the b.txt answer, so going back to a.txt builds a new
        // object instead of returning first.
        Assert.NotSame(first, retriever.GetDocument(Window("notepad", "a.txt - Notepad")));
    }

    [Fact]
    public void RulesAreReloadedWhenTheLocalFileChanges()
    {
        var rules = test.Write(LocalRules, "notepad\t^(.+) - Notepad$\n");
        var host = Start();
        Assert.Equal("a.txt | a.txt | File", Find(host, "notepad", "a.txt - Notepad"));

        // The new line's fifth column, "edited $1", rewrites the answer with the first capture,
        // and the result shows in both the group and the name.
        File.WriteAllText(rules, "notepad\t^(.+) - Notepad$\t\t\tedited $1\n");

        // The reload happens in the background, so the test polls for up to ten seconds. Each try
        // uses a new window handle, so a cached answer for an earlier handle cannot hide the new
        // rules. Since handle has moved on after the loop, the final check also asks for a window
        // that has not been seen before.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var handle = 2;
        while (Find(host, "notepad", "b.txt - Notepad", handle++) != "edited b.txt | edited b.txt | File" && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.Equal("edited b.txt | edited b.txt | File", Find(host, "notepad", "b.txt - Notepad", handle));
    }

    /// <summary>
    /// The expected answers show how the columns combine: the process, then a group pattern and a
    /// name pattern. The fifth column rewrites the group, which the name copies when it has no
    /// pattern of its own, and the seventh rewrites only the name. In the fourth case the first
    /// line's name pattern fails, so that line is skipped and the second applies, its "(App)"
    /// capturing "App". A comment line, a line separated by spaces and a line with an empty process
    /// give nothing.
    /// </summary>
    [Theory]
    [InlineData("app\t^(.+) - App$\t\t\tfile $1", "file doc | file doc")]
    [InlineData("app\t^(.+) - Other$\t\t\tfile $1\napp\t^(.+) - App$", "doc | doc")]
    [InlineData("app\t^(.+) - App$\t^(.+) - App$\t\t\t\t[$1]", "doc | [doc]")]
    [InlineData("app\t^(.+) - App$\t^(.+) - Other$\t\t\t\t[$1]\napp\t^(.+) - App$\t(App)", "doc | App")]
    [InlineData("# app\t^(.+) - App$\napp ^(.+) - App$\n\tapp\t^(.+)$", null)]
    public void RuleColumnsAndLines(string rules, string? expected)
    {
        test.Write(LocalRules, rules);

        // [..^7] strips the seven characters " | File", leaving "group | name"; the ?. keeps null
        // when nothing matched.
        Assert.Equal(expected, Find(Start(), "app", "doc - App")?[..^7]);
    }

    [Fact]
    public void WithTheSettingOnTheDocumentComesWithItsPathFromTheJumpLists()
    {
        // The variable is set for the whole test process, and the retriever finds the
        // AutomaticDestinations folder under it, as the assertions below show.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(test.Dir, "config"));
        // Two files are named report.txt, one used now and one two days ago; old.txt was last used
        // in 2020, before this process started.
        JumpListFile.Write(Path.Combine(test.Dir, "config/Microsoft/Windows/Recent/AutomaticDestinations/1.automaticDestinations-ms"),
            (@"C:\Old\report.txt", DateTime.UtcNow.AddDays(-2)), (@"C:\Docs\report.txt", DateTime.UtcNow), (@"C:\Docs\old.txt", new DateTime(2020, 1, 1)));
        test.Write(LocalRules, "notepad\t^(.+) - Notepad$\n");
        var retriever = Start("CustomTitleAnalyzer=true").DocumentRetrievers.OfType<CustomTitleRetreiver>().Single();

        var report = retriever.GetDocument(Window("notepad", "report.txt - Notepad"));
        // The group keeps the file name from the title, while the name becomes the full path of
        // the most recently used file with that name.
        Assert.Equal(("report.txt", @"C:\Docs\report.txt"), (report.DocumentGroupName, report.DocumentName));
        Assert.Same(report, retriever.GetDocument(Window("notepad", "report.txt - Notepad")));

        // Used before the process started: the process may still put it in the jump list again, so it is asked again.
        var old = retriever.GetDocument(Window("notepad", "old.txt - Notepad", 2));
        Assert.Equal(@"C:\Docs\old.txt", old.DocumentName);
        Assert.NotSame(old, retriever.GetDocument(Window("notepad", "old.txt - Notepad", 2)));

        // Not in a jump list: asked again three times, then the title's answer is kept.
        var missing = Enumerable.Range(0, 5).Select(_ => retriever.GetDocument(Window("notepad", "new.txt - Notepad", 3))).ToArray();
        Assert.Equal("new.txt", missing[0].DocumentName);
        // The first four calls each build a new answer, and the fourth is the one kept, so the
        // fifth returns the same object.
        Assert.NotSame(missing[2], missing[3]);
        Assert.Same(missing[3], missing[4]);
    }
}
