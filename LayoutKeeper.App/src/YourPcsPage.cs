/*
 * Lists the layouts that other PCs keep in the sync store, with a preview of each, and lets the
 * user copy a layout to this PC, choose how to connect to a PC, remove a PC from sync or clear all
 * the user's data. LoadAsync does each refresh: it asks SyncRunner for a store, loads every other
 * PC's manifest and layout bodies through LoadAllAsync off the UI thread, then rebuilds the list
 * through ShowPcs and LayoutRow. Sync now, RemovePc and RemoveEverything each end by calling
 * LoadAsync. A shared load counter lets only the latest refresh write the status and list, so a
 * slow earlier load can't overwrite newer results.
 */
using LayoutKeeper.Core;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.App;

/// <summary>The Your PCs tab: layouts other PCs in LayoutKeeper sync keep in the same folder.</summary>
internal sealed class YourPcsPage : FlowLayoutPanel
{
    private readonly LayoutService _service;
    private readonly SyncRunner _sync;
    private readonly Action _layoutsChanged;
    private readonly Action _showSyncSettings;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose captured number no longer matches
    /// has been superseded and leaves the page alone.
    /// </summary>
    private int _loadNumber;

    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 3, 3, 8) };
    private readonly FlowLayoutPanel _list = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = Padding.Empty };
    private readonly ThemedButton _syncNow = new(L.T("Sync now"));
    private readonly ThemedButton _removeAll = new(L.T("Remove my data from LayoutKeeper sync..."));

    public YourPcsPage(LayoutService service, SyncRunner sync, Action layoutsChanged, Action showSyncSettings)
    {
        _service = service;
        _sync = sync;
        _layoutsChanged = layoutsChanged;
        _showSyncSettings = showSyncSettings;

        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        Padding = new Padding(3);
        AutoScroll = true;
        // The dark scrollbar call needs the native window handle, so it waits for HandleCreated
        // instead of running in the constructor.
        HandleCreated += (_, _) => WindowChrome.DarkScrollbars(Handle);

        ThemedButton settings = new(L.T("Sync settings..."));
        settings.Click += (_, _) => _showSyncSettings();
        _syncNow.Click += async (_, _) =>
        {
            // Disabled while syncing so clicks can't pile up; the finally block in LoadAsync
            // enables it again when sync isn't off.
            _syncNow.Enabled = false;
            await _sync.SyncNowAsync("Your PCs");
            await LoadAsync();
        };
        // BeginInvoke posts the confirmation dialog to run after the click event has finished,
        // instead of opening it inside the handler.
        _removeAll.Click += (_, _) => BeginInvoke(RemoveEverything);

        FlowLayoutPanel toolbar = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        toolbar.Controls.AddRange([_syncNow, settings]);

        Controls.AddRange(
        [
            new Label
            {
                Text = L.T("Layouts from your other PCs. Copy one to this PC and it fits these monitors; the other PC keeps its own."),
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                Margin = new Padding(3, 3, 3, 8)
            },
            _status,
            toolbar,
            _list,
            _removeAll
        ]);
    }

    /// <summary>Refresh the page: this PC's status and the other PCs' layouts.</summary>
    public async Task LoadAsync()
    {
        int number = ++_loadNumber;
        SyncMode mode = _sync.Mode;
        // Clearing everything is offered only for cloud sync with a license; folder sync never
        // shows the button.
        _removeAll.Visible = mode == SyncMode.Cloud && _sync.Licensed;
        _syncNow.Enabled = mode != SyncMode.Off;

        // A null store comes with a problem text; the page shows that text, and ShowPcs with an
        // empty list clears any rows from an earlier load.
        ISyncStore? store = _sync.CreateStore(out string? problem);
        if (store is null)
        {
            _status.Text = problem!;
            ShowPcs([], null);
            return;
        }

        _status.Text = L.T("Looking for your other PCs...");
        try
        {
            // Task.Run keeps the manifest and layout downloads off the calling thread; for many
            // PCs this is one fetch per layout.
            IReadOnlyList<PcView> pcs = await Task.Run(() => LoadAllAsync(store));
            // A newer LoadAsync started meanwhile, or the page was closed, so these results are
            // dropped.
            if (number != _loadNumber || IsDisposed)
            {
                return;
            }
            _status.Text = StatusText(pcs.Count);
            ShowPcs(pcs, store);
        }
        catch (SyncException ex)
        {
            // Only SyncException is turned into status text, and only for the current load; other
            // exceptions propagate to the caller.
            if (number == _loadNumber && !IsDisposed)
            {
                _status.Text = ex.Message;
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                // Runs for stale loads too, since the button state depends only on the mode, not
                // on the load's results.
                _syncNow.Enabled = mode != SyncMode.Off;
            }
        }
    }

    private string StatusText(int count)
    {
        string where = _sync.Mode == SyncMode.Cloud ? L.T("LayoutKeeper sync") : L.T("your folder");
        // A recorded sync problem takes precedence over the last sync time. Example: no problem
        // and no sync yet gives "This PC (name) syncs every few minutes."
        string last = _sync.LastProblem ?? (_sync.LastSync is { } at
            ? L.T("This PC ({0}) last synced at {1:t}.", SyncRunner.PcName, at.LocalDateTime)
            : L.T("This PC ({0}) syncs every few minutes.", SyncRunner.PcName));
        // With no other PCs, the hint names the place to choose ("LayoutKeeper sync" in cloud
        // mode, "your folder" otherwise) and then adds the this-PC line.
        return count == 0
            ? L.T("No other PCs in {0} yet. On your other PC, choose the same in Settings, and its layouts appear here.", where) + " " + last
            : last;
    }

    /// <summary>
    /// Fetches sequentially, one layout at a time; a null body is kept as a null in the pair, while
    /// a SyncException from any fetch ends the whole load.
    /// </summary>
    private async Task<IReadOnlyList<PcView>> LoadAllAsync(ISyncStore store)
    {
        List<PcView> result = [];
        IReadOnlyList<SyncPc> others = await _sync.OthersAsync(store);
        foreach (SyncPc pc in others)
        {
            List<(SyncedLayout, LocalLayout?)> layouts = [];
            foreach (SyncedLayout entry in pc.Manifest.Layouts)
            {
                layouts.Add((entry, await LayoutSync.FetchAsync(store, pc.Key, entry)));
            }
            result.Add(new PcView(pc, layouts));
        }
        return result;
    }

    /// <summary>Rebuild the view from the loaded manifests (fresh lists; fine for a handful of PCs).</summary>
    private void ShowPcs(IReadOnlyList<PcView> pcs, ISyncStore? store)
    {
        SuspendLayout();
        // Controls.Clear only detaches controls, so the old rows are disposed first to free their
        // handles and fonts.
        foreach (Control old in _list.Controls.Cast<Control>().ToArray())
        {
            old.Dispose();
        }
        _list.Controls.Clear();

        foreach (PcView view in pcs)
        {
            FlowLayoutPanel header = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 4) };
            header.Controls.Add(new Label
            {
                Text = view.Pc.Manifest.PcName,
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size * 1.2f, FontStyle.Bold),
                Margin = new Padding(3, 3, 10, 3)
            });
            header.Controls.Add(new Label
            {
                Text = view.Layouts.Count == 1
                    ? L.T("1 layout, updated {0:g}", view.Pc.Manifest.UpdatedAt.LocalDateTime)
                    : L.T("{0} layouts, updated {1:g}", view.Layouts.Count, view.Pc.Manifest.UpdatedAt.LocalDateTime),
                AutoSize = true,
                ForeColor = Theme.SoftText,
                Margin = new Padding(3, 7, 10, 3)
            });
            ThemedButton connect = new(L.T("Connect..."));
            // Each loop pass has its own view variable, so every button acts on its own PC.
            connect.Click += (_, _) => BeginInvoke(() => Connect(view.Pc));
            header.Controls.Add(connect);
            ThemedButton remove = new(L.T("Remove this PC..."));
            // store is null only in the call with an empty list, so any PC shown here has a real
            // store.
            remove.Click += (_, _) => BeginInvoke(() => RemovePc(store!, view.Pc));
            header.Controls.Add(remove);
            _list.Controls.Add(header);

            foreach ((SyncedLayout entry, LocalLayout? local) in view.Layouts)
            {
                _list.Controls.Add(LayoutRow(store!, view.Pc, entry, local));
            }
        }
        ResumeLayout();
    }

    private Control LayoutRow(ISyncStore store, SyncPc pc, SyncedLayout entry, LocalLayout? local)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = new Padding(12, 2, 0, 6) };
        // Without a fetched body there is nothing to preview, so the row shows only name and
        // counts.
        if (local is not null)
        {
            MonitorPreview preview = new(local.Layout, Picture(local.Picture))
            {
                Size = new Size(this.LogicalToDeviceUnits(220), this.LogicalToDeviceUnits(90)),
                Margin = new Padding(0, 0, 10, 0)
            };
            // This preview shows a layout from another PC, so the reload and pin controls that
            // apply to this PC's layouts are hidden.
            preview.Reload.Visible = false;
            preview.Pin.Visible = false;
            row.Controls.Add(preview);
        }

        FlowLayoutPanel details = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        details.Controls.Add(new Label
        {
            Text = entry.Name,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(3, 3, 3, 2)
        });
        details.Controls.Add(new Label
        {
            Text = L.T("{0} windows on {1} monitors", entry.Windows, entry.Monitors),
            AutoSize = true,
            ForeColor = Theme.SoftText,
            Margin = new Padding(3, 0, 3, 6)
        });
        // Copy needs the fetched body, so it stays disabled when the fetch returned null.
        ThemedButton copy = new(L.T("Copy to this PC")) { Enabled = local is not null };
        copy.Click += async (_, _) =>
        {
            copy.Enabled = false;
            try
            {
                // A null result means the entry is no longer on that PC, for example removed
                // between the load and this click.
                Layout? saved = await Task.Run(() => _sync.CopyAsync(store, pc, entry));
                if (saved is null)
                {
                    ThemedMessage.Show(FindForm(), L.T("That layout isn't on {0} anymore.", pc.Manifest.PcName),
                        L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Tells the owner that this PC's layouts changed, so other views can refresh.
                _layoutsChanged();
                ThemedMessage.Show(FindForm(), L.T("\"{0}\" is now one of this PC's layouts. Choose it under Layouts to use it.", saved.Name),
                    L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) when (ex is SyncException or IOException or UnauthorizedAccessException)
            {
                // A SyncException message is shown as it is; file and access errors are wrapped in
                // the "couldn't be copied" text.
                ThemedMessage.Show(FindForm(), ex is SyncException ? ex.Message : L.T("The layout couldn't be copied: {0}", ex.Message),
                    L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // A refresh during the copy may have disposed this row's button, so it is enabled
                // only if it still exists.
                if (!copy.IsDisposed)
                {
                    copy.Enabled = true;
                }
            }
        };
        details.Controls.Add(copy);
        row.Controls.Add(details);
        return row;
    }

    /// <summary>
    /// Decodes the stored image bytes; null bytes or data that Image.FromStream rejects with
    /// ArgumentException give no picture.
    /// </summary>
    private static Bitmap? Picture(byte[]? bytes)
    {
        if (bytes is null)
        {
            return null;
        }
        try
        {
            using MemoryStream stream = new(bytes);
            using Image image = Image.FromStream(stream);
            // new Bitmap copies the pixels, so the result stays valid after the stream and source
            // image are disposed.
            return new Bitmap(image);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private void Connect(SyncPc pc)
    {
        // The saved choice for this PC's key, if any, prefills the dialog.
        ConnectChoice? current = _service.Settings.Load().ConnectTo.TryGetValue(pc.Key, out ConnectChoice? known) ? known : null;
        using ConnectForm form = new(pc.Manifest.PcName, current);
        if (form.ShowDialog(FindForm()) != DialogResult.OK || form.Choice is not { } choice)
        {
            return;
        }
        // Copies the saved ConnectTo map into a case-insensitive dictionary and sets this PC's
        // key, replacing any earlier choice for it.
        Dictionary<string, ConnectChoice> connect = new(_service.Settings.Load().ConnectTo.ToDictionary(p => p.Key, p => p.Value), StringComparer.OrdinalIgnoreCase)
        {
            [pc.Key] = choice
        };
        // Settings are loaded again here, so the save keeps other fields as they are at save time
        // and changes only ConnectTo.
        _service.Settings.Save(_service.Settings.Load() with { ConnectTo = connect });
    }

    private async void RemovePc(ISyncStore store, SyncPc pc)
    {
        // The OK button is the default, so pressing Enter confirms the removal.
        if (ThemedMessage.Show(FindForm(), L.T("Remove {0} and its layouts from sync? Nothing changes on that PC itself; if LayoutKeeper still syncs there, it comes back.", pc.Manifest.PcName),
            L.T("Your PCs"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
        {
            return;
        }
        try
        {
            await _sync.RemovePcAsync(store, pc.Key);
        }
        catch (SyncException ex)
        {
            ThemedMessage.Show(FindForm(), ex.Message, L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Reloads after success or failure, so the list shows what is actually left in the store.
        await LoadAsync();
    }

    private async void RemoveEverything()
    {
        if (ThemedMessage.Show(FindForm(), L.T("Remove every PC's layouts from LayoutKeeper sync? Layouts on your PCs stay. Sync is turned off on this PC; other PCs that still sync send theirs again."),
            L.T("Your PCs"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Sync is switched off before the data is removed, and stays off even if
            // RemoveEverythingAsync fails.
            _service.Settings.Save(_service.Settings.Load() with { SyncMode = SyncMode.Off });
            await _sync.RemoveEverythingAsync();
            ThemedMessage.Show(FindForm(), L.T("Your layouts are removed from LayoutKeeper sync."),
                L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (SyncException ex)
        {
            ThemedMessage.Show(FindForm(), ex.Message, L.T("Your PCs"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Refreshes the page after the removal so the status, buttons and list show the settings
        // and store as they are now.
        await LoadAsync();
    }

    /// <summary>
    /// One PC with its manifest entries, each paired with its fetched body, or null when none was
    /// fetched.
    /// </summary>
    private sealed record PcView(SyncPc Pc, IReadOnlyList<(SyncedLayout Entry, LocalLayout? Local)> Layouts);
}
