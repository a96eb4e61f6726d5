/*
 * Builds the main window, where the user gathers GPS files into an ordered list and merges them
 * into one output file. Files come in through the Add buttons, folder scans and drag-and-drop, all
 * through AddPaths, which stores each file's full path in the item's Tag. The sort and merge code
 * later reads those paths in list order. SortByTimeAsync and MergeClicked do their slow work on
 * the thread pool and come back to the UI thread before they touch any control. The shared _busy
 * flag, set only by SetBusy, locks the controls while a merge runs and tells the progress,
 * spinner, sort and close handlers whether a merge is still going.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;

namespace GpsMerger;

/// <summary>
/// The main window: a simple list of .kml / .kmz / .gpx files (add files, add a folder, drag-and-drop,
/// remove, reorder), the join-tracks option, a Help button that opens the embedded user manual, and a Merge
/// button that asks where to save the output file. The long-running work runs on a background thread so the
/// window never freezes.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Each item's Tag holds the file's full path, and the other columns are for display only. The
    /// Start time column stays blank until Sort by time fills it.
    /// </summary>
    private readonly ListView _list = new();
    private readonly Button _addFiles = new();
    private readonly Button _addFolder = new();
    private readonly Button _remove = new();
    private readonly Button _moveUp = new();
    private readonly Button _moveDown = new();
    private readonly Button _clear = new();
    private readonly Button _sortByTime = new();
    private readonly Button _merge = new();
    private readonly CheckBox _openWhenDone = new();
    private readonly CheckBox _joinTracks = new();
    /// <summary>
    /// Loaded once when the form is built. Each checkbox change writes it back straight away.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly ToolStripStatusLabel _status = new();
    private readonly ToolStripProgressBar _progress = new();
    /// <summary>
    /// Fires every 250 ms while busy, so the spinner goes through its four frames about once a
    /// second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _ticker = new() { Interval = 250 };
    private readonly Stopwatch _stopwatch = new();
    private static readonly string[] Spinner = ["|", "/", "-", "\\"];
    /// <summary>
    /// Index into Spinner. RefreshBusyText advances it before drawing, so after a reset to 0 the
    /// first frame shown is "/".
    /// </summary>
    private int _spinnerFrame;
    /// <summary>
    /// Holds the latest progress message so the timer can redraw it between reports.
    /// </summary>
    private string _progressMessage = "";
    /// <summary>
    /// True from SetBusy(true) until SetBusy(false). The closing, progress, spinner and sort code
    /// all check it.
    /// </summary>
    private bool _busy;

    public MainForm()
    {
        Text = "GPS File Merger - KML / KMZ / GPX";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(860, 500);
        MinimumSize = new Size(620, 380);
        StartPosition = FormStartPosition.CenterScreen;

        var intro = new Label
        {
            Text = "Add the KML, KMZ or GPX files you want to combine, or drag them onto the list.\n" +
                   "Files are used in list order, from top to bottom. When joining tracks, the first file\n" +
                   "starts the path and the last file ends it. Use Move up / Move down or Sort by time to set the order.",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 0, 0, 6),
        };

        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.HideSelection = false;
        _list.MultiSelect = true;
        _list.AllowDrop = true;
        _list.Dock = DockStyle.Fill;
        _list.Columns.Add("File", 240);
        _list.Columns.Add("Type", 60);
        _list.Columns.Add("Start time", 140);
        _list.Columns.Add("Location", 320);
        _list.DragEnter += (_, e) =>
        {
            // Only file-list drops are accepted. Anything else shows the no-drop cursor, and
            // DragDrop then gets no data.
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        };
        _list.DragDrop += (_, e) =>
        {
            // Dropped folders come through as well, and AddPaths scans them recursively.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths);
        };
        _list.KeyDown += (_, e) =>
        {
            // Ctrl+A selects every item, because this list has no built-in select-all.
            if (e.KeyCode == Keys.Delete) RemoveSelected();
            else if (e.Control && e.KeyCode == Keys.A) foreach (ListViewItem i in _list.Items) i.Selected = true;
        };
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();

        SetupButton(_addFiles, "Add files...", (_, _) => BrowseFiles());
        SetupButton(_addFolder, "Add folder...", (_, _) => BrowseFolder());
        SetupButton(_remove, "Remove", (_, _) => RemoveSelected());
        SetupButton(_moveUp, "Move up", (_, _) => MoveSelected(-1));
        SetupButton(_moveDown, "Move down", (_, _) => MoveSelected(1));
        // The async lambda runs as an async void handler, so the click returns at once and the
        // window stays responsive while the time stamps are read.
        SetupButton(_sortByTime, "Sort by time", async (_, _) => await SortByTimeAsync());
        new ToolTip().SetToolTip(_sortByTime, "Put the files in the order they were recorded, earliest first,\nusing the time stamps inside each file.");
        SetupButton(_clear, "Clear list", (_, _) => { _list.Items.Clear(); UpdateButtons(); });
        // A little extra space above Move up and above Clear sets the groups apart, so the destructive
        // "clear everything" button is not next to the reordering ones.
        _moveUp.Margin = new Padding(0, 18, 0, 6);
        _clear.Margin = new Padding(0, 18, 0, 6);

        var rightPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(10, 0, 0, 0),
        };
        rightPanel.Controls.AddRange([_addFiles, _addFolder, _remove, _moveUp, _moveDown, _sortByTime, _clear]);

        _openWhenDone.Text = "Open the merged file in Google Earth when done";
        _openWhenDone.AutoSize = true;
        // The saved values are applied before the CheckedChanged handlers below are attached, so
        // loading them does not trigger a save.
        _openWhenDone.Checked = _settings.OpenWhenDone;
        _openWhenDone.Margin = new Padding(0, 2, 0, 0);
        _joinTracks.Text = "Join all tracks into one continuous track (in list order)";
        new ToolTip { AutoPopDelay = 15000 }.SetToolTip(_joinTracks,
            "The end of each track is connected to the start of the next one, in the order of the list.\n" +
            "Use Move up / Move down to change the order. Waypoints and other placemarks are kept separately.");
        _joinTracks.AutoSize = true;
        _joinTracks.Margin = new Padding(0, 8, 0, 2);
        _joinTracks.Checked = _settings.JoinTracks;
        // Each toggle saves the settings at once, so the choice survives a restart even if the
        // program is not closed normally.
        _openWhenDone.CheckedChanged += (_, _) => { _settings.OpenWhenDone = _openWhenDone.Checked; _settings.Save(); };
        _joinTracks.CheckedChanged += (_, _) => { _settings.JoinTracks = _joinTracks.Checked; _settings.Save(); };
        var optionsPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0),
        };
        optionsPanel.Controls.Add(_joinTracks);
        optionsPanel.Controls.Add(_openWhenDone);

        _merge.Text = "Merge...";
        _merge.Font = new Font(Font, FontStyle.Bold);
        _merge.Size = new Size(140, 40);
        _merge.Anchor = AnchorStyles.Right;
        _merge.Margin = new Padding(10, 8, 0, 0);
        _merge.Click += MergeClicked;
        // Pressing Enter anywhere in the window clicks Merge when it is enabled.
        AcceptButton = _merge;

        // Column 0 takes all spare width and row 1 all spare height, so the list grows with the
        // window. The button column, header row and options row take only the size they need.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 3 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var helpButton = new Button { Text = "Help", Size = new Size(66, 30), Margin = new Padding(0, 0, 8, 0) };
        helpButton.Click += (_, _) => ShowHelp();
        var aboutButton = new Button { Text = "About", Size = new Size(66, 30), Margin = new Padding(0) };
        aboutButton.Click += (_, _) => ShowAbout();
        var helpPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Margin = new Padding(10, 0, 0, 6) };
        helpPanel.Controls.Add(helpButton);
        helpPanel.Controls.Add(aboutButton);
        // F1 opens the user manual too (the Help button just makes the manual discoverable).
        KeyPreview = true;
        // KeyPreview lets the form see F1 before the focused control, so F1 works whichever
        // control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F1) { e.Handled = true; ShowHelp(); } };
        grid.Controls.Add(intro, 0, 0);
        grid.Controls.Add(helpPanel, 1, 0);
        grid.Controls.Add(_list, 0, 1);
        grid.Controls.Add(rightPanel, 1, 1);
        grid.Controls.Add(optionsPanel, 0, 2);
        grid.Controls.Add(_merge, 1, 2);

        _status.Spring = true;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _progress.Size = new Size(220, 18);
        _progress.Visible = false;
        _progress.MarqueeAnimationSpeed = 30;
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        statusStrip.Items.Add(_progress);
        // The timer only redraws. RefreshBusyText does nothing unless a merge is running.
        _ticker.Tick += (_, _) => RefreshBusyText();

        // Don't let the user quit while a merge is still running (it would be thrown away / might corrupt the
        // output being written).
        FormClosing += (_, e) =>
        {
            // When idle, the window closes without asking. If the user answers Yes, closing goes
            // ahead even though a merge is running.
            if (!_busy)
                return;
            if (MessageBox.Show(this, "A merge is still running. Close anyway? The merged file will not be saved.", "GPS File Merger",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                e.Cancel = true;
        };

        Controls.Add(grid);
        Controls.Add(statusStrip);
        UpdateButtons();
    }

    /// <summary>
    /// Gives every side button the same size and bottom gap, and wires its click handler.
    /// </summary>
    private static void SetupButton(Button b, string text, EventHandler onClick)
    {
        b.Text = text;
        b.Size = new Size(140, 32);
        b.Margin = new Padding(0, 0, 0, 6);
        b.Click += onClick;
    }

    // --- adding / removing files ---------------------------------------------------------------------------
    private void BrowseFiles()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose GPS files to merge",
            Multiselect = true,
            Filter = "GPS files (*.kml;*.kmz;*.gpx)|*.kml;*.kmz;*.gpx|KML / KMZ (*.kml;*.kmz)|*.kml;*.kmz|GPX (*.gpx)|*.gpx|All files (*.*)|*.*",
        };
        // Every chosen file is passed on. AddPaths drops the unsupported ones even when the "All
        // files" filter was used.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            AddPaths(dialog.FileNames);
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Add every KML, KMZ and GPX file in this folder (and its subfolders)",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            AddPaths([dialog.SelectedPath]);
    }

    /// <summary>
    /// Adds the given files (and anything found under the given folders, recursively, sorted by name) to the list,
    /// skipping unsupported files and ones already in the list.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        // The set is seeded with the paths already listed and gets each new one as it is added.
        // This catches duplicates both against the list and within the same batch, ignoring case,
        // so "C:\A.gpx" and "c:\a.gpx" count as one.
        var existing = new HashSet<string>(_list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag!), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        int skipped = 0;
        // BeginUpdate stops the list from redrawing after every Add. The finally block always ends
        // the update, even when an error cuts the loop short.
        _list.BeginUpdate();
        try
        {
            foreach (var input in paths)
            {
                // A folder becomes all the supported files beneath it, sorted by full path
                // ignoring case. Because of this filter, unsupported files inside folders are
                // never counted as skipped. Anything else is treated as a single file.
                IEnumerable<string> files = Directory.Exists(input)
                    ? Directory.EnumerateFiles(input, "*.*", SearchOption.AllDirectories)
                               .Where(KmlMerger.IsSupported)
                               .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    : [input];
                foreach (var path in files)
                {
                    // Only files given one by one reach this count. For example, dropping a.gpx
                    // and notes.txt adds 1 file and skips 1.
                    if (!KmlMerger.IsSupported(path))
                    {
                        skipped++;
                        continue;
                    }
                    // Full paths are compared and stored, so the same file reached by different
                    // relative paths is added only once.
                    string full = Path.GetFullPath(path);
                    if (!existing.Add(full))
                        continue;
                    var item = new ListViewItem(Path.GetFileName(full)) { Tag = full };
                    item.SubItems.Add(Path.GetExtension(full).TrimStart('.').ToUpperInvariant());
                    item.SubItems.Add("");
                    item.SubItems.Add(Path.GetDirectoryName(full) ?? "");
                    _list.Items.Add(item);
                    added++;
                }
            }
        }
        catch (Exception ex)
        {
            // Items added before the failure stay in the list.
            ShowError("Could not add files:\n" + ex.Message);
        }
        finally
        {
            _list.EndUpdate();
        }
        // UpdateButtons rewrites the status text, so the skipped note is appended afterwards or it
        // would be lost.
        UpdateButtons();
        if (skipped > 0)
            _status.Text += $"   ({skipped} file(s) skipped - only .kml, .kmz and .gpx are supported)";
    }

    private void RemoveSelected()
    {
        // The selection is copied first, because removing items changes SelectedItems while it is
        // being enumerated.
        foreach (ListViewItem item in _list.SelectedItems.Cast<ListViewItem>().ToList())
            _list.Items.Remove(item);
        UpdateButtons();
    }

    private void MoveSelected(int direction)
    {
        // The indices are taken in ascending order. For a move down they are reversed, so the item
        // nearest the destination always moves first. For example, moving [1,2] up sends 1 to 0
        // and then 2 to 1, so the two selected items never swap with each other.
        var selected = _list.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
        if (selected.Count == 0)
            return;
        if (direction > 0)
            selected.Reverse();
        // After the ordering above, selected[0] is the item closest to the edge it is moving
        // toward. If that item is already at the edge, the whole move is cancelled, so the
        // selected block keeps its shape.
        if (direction < 0 && selected[0] == 0)
            return;
        if (direction > 0 && selected[0] == _list.Items.Count - 1)
            return;
        _list.BeginUpdate();
        foreach (int index in selected)
        {
            var item = _list.Items[index];
            _list.Items.RemoveAt(index);
            _list.Items.Insert(index + direction, item);
            // RemoveAt clears the item's selection, so it is selected again after it is
            // reinserted. That keeps the group selected for repeated moves.
            item.Selected = true;
        }
        _list.EndUpdate();
        // Focus goes back to the list so the moved selection is visible and the keyboard shortcuts
        // keep working.
        _list.Focus();
        UpdateButtons();
    }

    /// <summary>
    /// Reads the start time of every file in the list (off the UI thread - it can mean opening a KMZ archive)
    /// and re-orders the list by it, earliest first.
    /// </summary>
    private async Task SortByTimeAsync()
    {
        // Snapshot of the list at the start. The read times line up with it by index.
        var items = _list.Items.Cast<ListViewItem>().ToList();
        if (items.Count < 2)
            return;
        _sortByTime.Enabled = false;
        UseWaitCursor = true;
        _status.Text = $"Reading the time stamps in {items.Count} file(s)...";
        try
        {
            var paths = items.Select(i => (string)i.Tag!).ToList();
            // Only the path strings go to the worker thread. ListViewItems stay on the UI thread,
            // and the results come back in the same order as items.
            var times = await Task.Run(() => paths.Select(KmlMerger.GetStartTime).ToList());
            // A merge that started while the time stamps were being read has disabled the list, and
            // the list stays as it is until that merge ends.
            if (_busy)
                return;
            // Files removed while the time stamps were being read stay out. Files added meanwhile
            // have no time read, so they stay at the bottom, after the sorted ones.
            var current = _list.Items.Cast<ListViewItem>().ToList();
            // Items with a time come first, in ascending order, followed by items with none. For
            // example, times [10:00, none, 08:00] give the order 08:00, 10:00, then the file with
            // no time.
            var sorted = items
                .Select((item, index) => (Item: item, Time: times[index]))
                .Where(x => current.Contains(x.Item))
                .OrderBy(x => !x.Time.HasValue)
                .ThenBy(x => x.Time)
                .ToList();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var (item, time) in sorted)
            {
                // Times are shown in local time, or marked "(no time)". The text replaces the
                // blank that AddPaths put in this column.
                item.SubItems[2].Text = time.HasValue ? time.Value.ToLocalTime().ToString("yyyy-MM-dd  HH:mm") : "(no time)";
                _list.Items.Add(item);
            }
            // Items added during the read are put back after the sorted ones, in their current
            // order.
            foreach (var item in current.Except(items))
                _list.Items.Add(item);
            _list.EndUpdate();
            UpdateButtons();
            int noTimes = sorted.Count(x => x.Time is null);
            _status.Text = "Sorted by recording time, earliest at the top." + (noTimes > 0 ? $"   {noTimes} file(s) have no time stamps and were put at the bottom." : "");
        }
        finally
        {
            UseWaitCursor = false;
            // If a merge is running, the button is left disabled so SetBusy(false) can re-enable
            // it.
            if (!_busy)
                _sortByTime.Enabled = _list.Items.Count > 1;
        }
    }

    /// <summary>
    /// Enables buttons from the current list and selection, and rewrites the status line. Any
    /// message shown before it is replaced.
    /// </summary>
    private void UpdateButtons()
    {
        bool hasItems = _list.Items.Count > 0;
        bool hasSelection = _list.SelectedItems.Count > 0;
        _remove.Enabled = hasSelection;
        _moveUp.Enabled = hasSelection;
        _moveDown.Enabled = hasSelection;
        _clear.Enabled = hasItems;
        // Sorting needs at least two files to do anything.
        _sortByTime.Enabled = _list.Items.Count > 1;
        _merge.Enabled = hasItems;
        _status.Text = hasItems ? $"{_list.Items.Count} file(s) ready to merge." : "Add or drag in some .kml, .kmz or .gpx files to get started.";
    }

    // --- merging (off the UI thread) -----------------------------------------------------------------------
    private void SetBusy(bool busy, int fileCount = 0)
    {
        _busy = busy;
        UseWaitCursor = busy;
        // The options are locked too, so the settings cannot change during a merge.
        foreach (Control c in new Control[] { _list, _addFiles, _addFolder, _remove, _moveUp, _moveDown, _clear, _sortByTime, _merge, _openWhenDone, _joinTracks })
            c.Enabled = !busy;
        _merge.Text = busy ? "Merging..." : "Merge...";
        if (busy)
        {
            // A single file gives too few steps to show useful progress, so the bar uses marquee
            // mode. For example, 3 files give a continuous bar with a maximum of 4.
            _progress.Style = fileCount > 1 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            _progress.Minimum = 0;
            _progress.Maximum = fileCount + 1; // one step per file, plus one for writing the output
            _progress.Value = 0;
            _progress.Visible = true;
            _progressMessage = "Merging...";
            _spinnerFrame = 0;
            _stopwatch.Restart();
            _ticker.Start();
            RefreshBusyText();
        }
        else
        {
            _ticker.Stop();
            _stopwatch.Stop();
            _progress.Visible = false;
            UpdateButtons();
        }
    }

    /// <summary>Called on the UI thread each time the merger finishes a file.</summary>
    private void OnProgress(MergeProgress p)
    {
        // A report that arrives after SetBusy(false) is ignored, so it cannot overwrite the final
        // status or progress bar.
        if (!_busy)
            return;
        _progressMessage = p.Message;
        if (_progress.Style != ProgressBarStyle.Marquee)
        {
            _progress.Maximum = p.TotalSteps;
            // The step is kept within the bar's range, so an out-of-range report cannot throw. For
            // example, step 5 of 4 shows as 4.
            _progress.Value = Math.Max(0, Math.Min(p.Step, p.TotalSteps));
        }
        RefreshBusyText();
    }

    /// <summary>
    /// Updates the status line with the current step, an animated spinner and the elapsed time - so the window
    /// shows obvious activity even when one step takes a while (for example, converting a large Google Timeline).
    /// </summary>
    private void RefreshBusyText()
    {
        if (!_busy)
            return;
        _spinnerFrame = (_spinnerFrame + 1) % Spinner.Length;
        // Whole seconds since SetBusy(true) restarted the stopwatch.
        int seconds = (int)_stopwatch.Elapsed.TotalSeconds;
        _status.Text = $"{Spinner[_spinnerFrame]}  {_progressMessage}   ({seconds} s)";
    }

    /// <summary>
    /// An async void event handler, so the awaited merge below does not block the UI thread.
    /// </summary>
    private async void MergeClicked(object? sender, EventArgs e)
    {
        if (_list.Items.Count == 0)
        {
            MessageBox.Show(this, "Add at least one KML, KMZ or GPX file first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "Save the merged file as",
            Filter = "Google Earth KML (*.kml)|*.kml|Google Earth KMZ - compressed (*.kmz)|*.kmz",
            FileName = "Merged.kml",
            DefaultExt = "kml",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        string output = dialog.FileName;
        // The path list and the join option are read here on the UI thread. The worker thread must
        // not touch the controls.
        var files = _list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToList();
        bool join = _joinTracks.Checked;
        SetBusy(true, files.Count);
        // Progress is created on the UI thread, which is what sends each report back through
        // OnProgress there.
        var progress = new Progress<MergeProgress>(OnProgress);
        try
        {
            // Any exception from the merge is thrown again at this await and handled by the catch
            // below.
            var result = await Task.Run(() => KmlMerger.Merge(files, output, join, progress));
            // The window is unlocked before any message box appears, so the user never sees a busy
            // window behind the dialog.
            SetBusy(false);
            _status.Text = "Saved " + output;
            string summary = Describe(result, output);
            if (_openWhenDone.Checked)
            {
                try
                {
                    // Shell execute opens the file with whatever program handles its extension.
                    Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, summary + "\n\nThe file could not be opened automatically (" + ex.Message +
                        ").\nIs Google Earth Pro installed? You can also open it from Google Earth with File > Open, or import it in Google Earth on the web (Projects > New project > Import KML file).",
                        "Merge complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                MessageBox.Show(this, summary, "Merge complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // The controls are unlocked again on failure, so the list is kept and the merge can be
            // retried.
            SetBusy(false);
            _status.Text = "Merge failed.";
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Builds the completion message from the counts in the result. Categories with a count of zero
    /// are left out.
    /// </summary>
    private static string Describe(MergeResult r, string output)
    {
        var parts = new List<string>();
        if (r.Tracks > 0)
            parts.Add($"{r.Tracks} track(s)");
        if (r.Routes > 0)
            parts.Add($"{r.Routes} route(s)");
        if (r.Waypoints > 0)
            parts.Add($"{r.Waypoints} waypoint(s)");
        if (r.KmlPlacemarks > 0)
            parts.Add($"{r.KmlPlacemarks} placemark(s) from KML/KMZ");
        // The join summary goes first. Distance is shown in km and in miles: 10 km gives 6.21 mi.
        if (r.JoinRequested)
            parts.Insert(0, r.JoinedParts > 0
                ? $"1 combined track ({r.JoinedParts} part(s) joined, {r.JoinedPoints} points, {r.JoinedKm:0.00} km / {r.JoinedKm * 0.621371:0.00} mi)"
                : "no tracks were found to join");
        string message = $"Merged {r.Files} file(s) into:\n{output}";
        if (parts.Count > 0)
            message += "\n\nContents: " + string.Join(", ", parts) + ".";
        if (r.ResourceFolder is not null)
            message += $"\n\nIcons/images from the KMZ files were saved in the \"{r.ResourceFolder}\" folder next to the KML. Keep that folder with the file (or save as KMZ instead).";
        return message;
    }

    // Extract the user manual that's embedded in the program and open it in the default browser.
    private void ShowHelp()
    {
        try
        {
            // A fixed name in the temp folder, so each opening overwrites the copy from last time.
            string manualPath = Path.Combine(Path.GetTempPath(), "GpsMerger-Help.html");
            using Stream html = typeof(MainForm).Assembly.GetManifestResourceStream("GpsMerger.Help.html")
                ?? throw new FileNotFoundException("The user manual is missing from this build.");
            // The using block closes the file before the shell opens it.
            using (var output = File.Create(manualPath))
                html.CopyTo(output);
            Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError("Could not open the user manual:\n" + ex.Message);
        }
    }

    private void ShowAbout()
    {
        using var dialog = new Form
        {
            Text = "About GPS File Merger",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoScaleDimensions = new SizeF(96F, 96F),
            AutoScaleMode = AutoScaleMode.Dpi,
            Font = Font,
            ClientSize = new Size(340, 190),
        };
        var title = new Label
        {
            Text = "GPS File Merger",
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(10, 18, 320, 36),
        };
        // For example, "1.2.3+abc123" becomes "1.2.3".
        string version = Application.ProductVersion.Split('+')[0]; // strip any "+commit" build-metadata suffix
        var versionLabel = new Label
        {
            Text = "Version " + version,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.GrayText,
            Bounds = new Rectangle(10, 56, 320, 22),
        };
        var credit = new Label
        {
            Text = "Example Author\n© 2026",
            Font = new Font("Segoe UI", 10F),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(10, 86, 320, 48),
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(125, 145, 90, 30) };
        // The dialog uses fixed pixel positions with DPI scaling instead of layout panels.
        dialog.Controls.AddRange(new Control[] { title, versionLabel, credit, ok });
        dialog.AcceptButton = ok;
        dialog.CancelButton = ok; // Esc closes the About box as well
        dialog.ShowDialog(this);
    }

    private void ShowError(string message)
        => MessageBox.Show(this, message, "GPS File Merger", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
