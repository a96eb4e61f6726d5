using System.Reflection;
using Xunit;

namespace GpsMerger.Tests;

[CollectionDefinition(nameof(MainFormTests), DisableParallelization = true)]
public sealed class WindowCollection;

/// <summary>
/// The list window's jobs, worked through the real MainForm and its controls (needs an X display: run under
/// xvfb-run)
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class MainFormTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GpsMergerTests", Guid.NewGuid().ToString("N"))).FullName;
    private readonly MainForm _form;

    public MainFormTests()
    {
        // Mono puts ApplicationData under XDG_CONFIG_HOME, so the saved options go to this test's own
        // folder and not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
        _form = new MainForm();
        _form.Show();
    }

    public void Dispose()
    {
        _form.Dispose();
        Directory.Delete(_dir, true);
    }

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private ListView List => All(_form).OfType<ListView>().Single();

    private string Status => All(_form).OfType<StatusStrip>().Single().Items[0].Text;

    private string[] Names => List.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

    private Button Button(string text) => All(_form).OfType<Button>().Single(b => b.Text == text);

    private void Click(string text) => Button(text).PerformClick();

    private string Write(string relativePath, string content = "<kml/>")
    {
        var path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private object? Call(string method, params object[] arguments) =>
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_form, arguments);

    /// <summary>
    /// Runs <paramref name="start"/> under the form's synchronization context and pumps messages until
    /// <paramref name="done"/>, because the sort ends on the form's message loop, which only runs while messages
    /// are pumped
    /// </summary>
    private static void PumpUntil(Action start, Func<bool> done)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            start();
            var deadline = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < deadline)
                Application.DoEvents();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// The Add files and Add folder dialogs and drag and drop all hand their paths to the private AddPaths
    /// </summary>
    private void Add(params string[] paths) => Call("AddPaths", [paths]);

    private void Select(params int[] indices)
    {
        foreach (var index in indices)
            List.Items[index].Selected = true;
    }

    [Fact]
    public void AddSearchesSubfoldersSkipsOtherTypesAndIgnoresDuplicates()
    {
        var folder = Path.Combine(_dir, "trips");
        Write("trips/b.kml");
        Write("trips/a/c.gpx");
        Write("trips/notes.txt");
        var other = Write("other.txt");

        Add(folder, other, Path.Combine(folder, "b.kml"));

        Assert.Equal(["c.gpx", "b.kml"], Names);
        Assert.Equal("2 file(s) ready to merge.   (1 file(s) skipped - only .kml, .kmz and .gpx are supported)", Status);
    }

    [Fact]
    public void RemoveMoveAndClearChangeTheList()
    {
        Add(Write("a.kml"), Write("b.kml"), Write("c.kml"), Write("d.kml"));
        Select(1, 2);

        Click("Move up");
        Assert.Equal(["b.kml", "c.kml", "a.kml", "d.kml"], Names);
        Click("Move up");
        Assert.Equal(["b.kml", "c.kml", "a.kml", "d.kml"], Names);
        Click("Move down");
        Click("Move down");
        Assert.Equal(["a.kml", "d.kml", "b.kml", "c.kml"], Names);
        Assert.Equal([2, 3], List.SelectedIndices.Cast<int>());
        Click("Remove");
        Assert.Equal(["a.kml", "d.kml"], Names);
        Click("Clear list");
        Assert.Empty(Names);
    }

    [Fact]
    public void SortByTimePutsTheEarliestFirstAndFilesWithoutTimeLast()
    {
        Add(Write("none.kml"),
            Write("late.kml", "<kml><Placemark><TimeStamp><when>2024-06-01T10:00:00Z</when></TimeStamp></Placemark></kml>"),
            Write("early.gpx", "<gpx><trk><trkseg><trkpt lat='1' lon='2'><time>2024-01-01T10:00:00Z</time></trkpt></trkseg></trk></gpx>"));
        PumpUntil(() => Click("Sort by time"), () => Status.StartsWith("Sorted"));

        Assert.Equal(["early.gpx", "late.kml", "none.kml"], Names);
        static string Local(int month) => new DateTime(2024, month, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd  HH:mm");
        Assert.Equal([Local(1), Local(6), "(no time)"], List.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
    }

    /// <summary>
    /// Starts the sort that Sort by time's button awaits, does <paramref name="meanwhile"/> while the time stamps
    /// are read, and waits until the sort has ended
    /// </summary>
    private void SortByTime(Action meanwhile)
    {
        Task? sort = null;
        PumpUntil(() =>
        {
            sort = (Task)Call("SortByTimeAsync")!;
            meanwhile();
        }, () => sort!.IsCompleted);
    }

    [Fact]
    public void SortByTimeKeepsChangesMadeWhileItReadsAndLeavesAMergeThatStartedAlone()
    {
        const string early = "<kml><Placemark><TimeStamp><when>2024-01-01T10:00:00Z</when></TimeStamp></Placemark></kml>";
        // Reading this one outlasts the start of the sort, so the sort ends on the message loop after meanwhile.
        var none = "<kml>" + string.Concat(Enumerable.Repeat("<Placemark><name>a</name></Placemark>", 50000)) + "</kml>";
        Add(Write("none.kml", none), Write("early.kml", early), Write("gone.kml"));

        SortByTime(() =>
        {
            Select(2);
            Click("Remove");
            Add(Write("added.kml"));
        });
        Assert.Equal(["early.kml", "none.kml", "added.kml"], Names);
        Assert.EndsWith("   1 file(s) have no time stamps and were put at the bottom.", Status);

        Select(0);
        Click("Move down");
        // MergeClicked calls SetBusy(true, file count) once its save dialog closes.
        SortByTime(() => Call("SetBusy", true, 3));
        Assert.Equal(["none.kml", "early.kml", "added.kml"], Names);
        Assert.False(Button("Merging...").Enabled);
        Assert.Contains("Merging...", Status);
    }

    [Fact]
    public void JoinTracksStaysTickedInTheNextWindow()
    {
        CheckBox JoinTracks(Control form) => All(form).OfType<CheckBox>().Single(c => c.Text.StartsWith("Join all tracks"));
        Assert.False(JoinTracks(_form).Checked);

        JoinTracks(_form).Checked = true;

        using var next = new MainForm();
        Assert.True(JoinTracks(next).Checked);
    }
}
