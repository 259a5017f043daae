using System.IO;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

// Shows one saved layout. A window can be left in the layout without being restored, or a program can
// be taken out of it, so you can keep several layouts from one setup: one holding everything, one with
// only work in it.
internal sealed class LayoutEditorForm : Form
{
	readonly LayoutService _service;
	Layout _layout;
	readonly List<WindowSnapshot> _windows;
	readonly ListView _list = new() { View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
	readonly Label _selectedName = new() { AutoSize = true, MaximumSize = new(285, 0), Margin = new(3, 0, 3, 8) };
	readonly ThemedCheck _reopenBox = new() { Text = L.T("Reopen this app if it isn't running"), AutoSize = true };
	readonly Label _kindLabel = new() { Text = L.T("Reopen as:"), AutoSize = true, Margin = new(3, 12, 3, 3) };
	readonly ThemedRadio _programRadio = new() { Text = L.T("Program"), AutoSize = true };
	readonly ThemedRadio _documentRadio = new() { Text = L.T("Document"), AutoSize = true };
	readonly FlowLayoutPanel _kindRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
	readonly Label _opensLabel = new() { AutoSize = true, MaximumSize = new(285, 0), Margin = new(3, 10, 3, 3) };
	readonly Label _fileLabel = new() { Text = L.T("File:"), AutoSize = true, Margin = new(3, 6, 3, 3) };
	readonly TextBox _openWithBox = new() { Width = 195 };
	readonly Button _browseButton = NewButton(L.T("Browse..."));
	readonly FlowLayoutPanel _fileRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
	readonly Label _openWithHint = new() { AutoSize = true, MaximumSize = new(285, 0), ForeColor = SystemColors.GrayText, Margin = new(3, 6, 3, 3) };
	readonly Label _profileLabel = new() { Text = L.T("Profile:"), AutoSize = true, Margin = new(3, 12, 3, 3) };
	readonly ThemedCombo _profileBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 285, AccessibleName = "Profile" };
	readonly List<string?> _profileDirs = []; // the profile directory behind each row of the list above; null is "as the browser decides"
	readonly Label _pagesLabel = new() { Text = L.T("Open these pages:"), AutoSize = true, Margin = new(3, 12, 3, 3) };
	readonly TextBox _pagesBox = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Width = 285, Height = 110, AccessibleName = "Open these pages" };
	readonly Label _pagesHint = new() { AutoSize = true, MaximumSize = new(285, 0), ForeColor = SystemColors.GrayText, Margin = new(3, 6, 3, 3) };

	// Indices into _windows for the ones treated as documents, and each one's own file. A window may
	// also be reopened as a program; the file stays here so switching back to a document brings it back.
	readonly HashSet<int> _documents = [];
	readonly Dictionary<int, string> _files = [];
	bool _loading;

	public Layout? Saved { get; private set; }

	public LayoutEditorForm(LayoutService service, Layout layout)
	{
		_service = service;
		_layout = layout;
		// Kept windows come first and removed ones after, so an index below _layout.Windows.Count
		// means the window was in the layout when the dialog opened. FillList depends on this
		// order to set the ticks.
		_windows = [.. layout.Windows, .. layout.RemovedWindows];
		for (var i = 0; i < _windows.Count; i++)
			if (!ExplorerFolders.IsExplorerWindow(_windows[i]) && _windows[i].OpenWith is { } file)
			{
				_documents.Add(i);
				_files[i] = file;
			}

		SuspendLayout();
		AutoScaleDimensions = new SizeF(96, 96);
		AutoScaleMode = AutoScaleMode.Dpi;
		Text = L.T("Edit layout \"{0}\"", layout.Name);
		Icon = AppIcon.Window;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		MinimizeBox = false;
		ClientSize = new(860, 520);
		MinimumSize = new(760, 400);
		Padding = new(8);

		// Column widths are given at 96 DPI and scaled to the form's current DPI.
		_list.Columns.Add(L.T("Window"), this.LogicalToDeviceUnits(150));
		_list.Columns.Add(L.T("App"), this.LogicalToDeviceUnits(90));
		_list.Columns.Add(L.T("Monitor"), this.LogicalToDeviceUnits(62));
		_list.Columns.Add(L.T("Reopen"), this.LogicalToDeviceUnits(58));
		_list.Columns.Add(L.T("Opens"), this.LogicalToDeviceUnits(150));
		_list.SelectedIndexChanged += (_, _) => ShowSelected();
		FillList();
		_reopenBox.CheckedChanged += (_, _) => { Edit(w => w with { Relaunch = _reopenBox.Checked }); ShowOpensPanel(); };
		_programRadio.CheckedChanged += (_, _) => { if (_programRadio.Checked) SetDocument(false); };
		_documentRadio.CheckedChanged += (_, _) => { if (_documentRadio.Checked) SetDocument(true); };
		_openWithBox.TextChanged += (_, _) => OpenWithChanged();
		_browseButton.Click += (_, _) => Browse();
		_pagesBox.TextChanged += (_, _) => PagesChanged();
		_profileBox.SelectionChangeCommitted += (_, _) =>
		{
			// The bounds check covers a selection that doesn't line up with _profileDirs, such as
			// no selection at all (-1).
			if (_profileBox.SelectedIndex >= 0 && _profileBox.SelectedIndex < _profileDirs.Count)
				Edit(w => w with { BrowserProfile = _profileDirs[_profileBox.SelectedIndex], BrowserProfileChosen = true });
		};
		_kindRow.Controls.AddRange([_programRadio, _documentRadio]);
		_fileRow.Controls.AddRange([_openWithBox, _browseButton]);

		var optionsPanel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, Padding = new(8, 0, 0, 0) };
		Control[] optionControls = [_selectedName, _reopenBox, _kindLabel, _kindRow, _opensLabel, _fileLabel, _fileRow, _openWithHint, _profileLabel, _profileBox, _pagesLabel, _pagesBox, _pagesHint];
		// The last row takes up the spare height, so the auto-sized rows above it stay packed at
		// the top.
		optionsPanel.RowCount = optionControls.Length + 1;
		for (var i = 0; i < optionControls.Length; i++)
		{
			optionsPanel.RowStyles.Add(new(SizeType.AutoSize));
			optionsPanel.Controls.Add(optionControls[i], 0, i);
		}
		optionsPanel.RowStyles.Add(new(SizeType.Percent, 100));

		var listHint = new Label { Text = L.T("Untick windows you don't want in this layout."), AutoSize = true, Margin = new(3, 3, 3, 8) };

		var saveButton = NewButton(L.T("Save"));
		saveButton.Click += (_, _) =>
		{
			if (_service.IsProtected(_layout.Name))
				switch (SaveFlow.AskAboutProtected(this, _service, _layout.Name, editing: true))
				{
				case ProtectedAnswer.SaveAsNew: SaveAsNew(); return;
				case ProtectedAnswer.Cancel: return;
				// The protected layout is overwritten under its own name only after it is
				// unprotected here. Cancel and Save as new leave _layout untouched.
				default: _layout = _layout with { Protected = false }; break;
				}
			SaveAs(_layout.Name, replace: true);
		};
		var asNewButton = NewButton(L.T("Save as new..."));
		asNewButton.Click += (_, _) => SaveAsNew();
		var cancelButton = NewButton(L.T("Cancel"));
		cancelButton.DialogResult = DialogResult.Cancel;
		CancelButton = cancelButton;

		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
		buttons.Controls.AddRange([cancelButton, asNewButton, saveButton]);

		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
		table.ColumnStyles.Add(new(SizeType.Percent, 100));
		table.ColumnStyles.Add(new(SizeType.Absolute, 310));
		table.RowStyles.Add(new(SizeType.AutoSize));
		table.RowStyles.Add(new(SizeType.Percent, 100));
		table.RowStyles.Add(new(SizeType.AutoSize));
		table.Controls.Add(listHint, 0, 0);
		table.SetColumnSpan(listHint, 2);
		table.Controls.Add(_list, 0, 1);
		table.Controls.Add(optionsPanel, 1, 1);
		table.Controls.Add(buttons, 0, 2);
		table.SetColumnSpan(buttons, 2);
		Controls.Add(table);
		ResumeLayout(false);
		PerformLayout();
		Theme.ApplyWindow(this);

		// Selecting the first row raises SelectedIndexChanged, which calls ShowSelected. The
		// explicit call after it makes sure an empty layout still gets "Select a window." and
		// hidden panels.
		if (_list.Items.Count > 0)
			_list.Items[0].Selected = true;
		ShowSelected();
	}

	void FillList()
	{
		// Which monitor number (1, 2, ...) each monitor has, in the order the layout lists them.
		var monitorNumber = _layout.Monitors.Select((m, i) => (m.DeviceName, Number: i + 1))
			.ToDictionary(m => m.DeviceName, m => m.Number, StringComparer.OrdinalIgnoreCase);
		_list.BeginUpdate();
		// Rows are sorted by monitor number, and a window whose monitor is not in the layout goes
		// last. Rows can therefore be in a different order from _windows, which is why each row's
		// Tag carries the index instead of relying on its position.
		foreach (var i in Enumerable.Range(0, _windows.Count).OrderBy(i => monitorNumber.TryGetValue(_windows[i].MonitorDeviceName, out var n) ? n : int.MaxValue))
		{
			var w = _windows[i];
			// The tick reflects whether the window was kept or removed when the dialog opened,
			// based on the order of _windows built in the constructor.
			var item = new ListViewItem(w.Title.Length > 0 ? w.Title : L.T("(no title)")) { Tag = i, Checked = i < _layout.Windows.Count };
			item.SubItems.Add(AppName(w));
			item.SubItems.Add(monitorNumber.TryGetValue(w.MonitorDeviceName, out var number) ? number.ToString() : "");
			item.SubItems.Add("");
			item.SubItems.Add("");
			_list.Items.Add(item);
			UpdateItem(item);
		}
		_list.EndUpdate();
	}

	void UpdateItem(ListViewItem item)
	{
		var w = _windows[(int)item.Tag];
		item.SubItems[3].Text = w.Relaunch ? L.T("Yes") : L.T("No");
		item.SubItems[4].Text = OpensText(w);
	}

	static string OpensText(WindowSnapshot w)
	{
		// What the window opens with: for a folder window, the folder (empty is File Explorer's Home); for
		// a browser window, its pages; for a document window, the file it was told to open.
		if (ExplorerFolders.IsExplorerWindow(w))
			return w.OpenWith ?? L.T("Home");
		if (BrowserPages.Supports(w))
			return w.Pages.Count switch
			{
				> 1 => L.T("{0} pages", w.Pages.Count),
				1 => new Uri(w.Pages[0]).Host,
				_ => L.T("Program"),
			};
		return w.OpenWith is not { } open ? L.T("Program")
			: Path.IsPathFullyQualified(open.Trim('"')) ? Path.GetFileName(open.Trim('"'))
			: open;
	}

	ListViewItem? SelectedItem => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;

	void ShowSelected()
	{
		var item = SelectedItem;
		_reopenBox.Enabled = item != null;
		// While the controls are filled from the selected window, their change events must not
		// write back. Otherwise setting the radios would call SetDocument and give OpenWith a
		// Manual origin just from selecting a row.
		_loading = true;
		if (item != null)
		{
			var i = (int)item.Tag;
			var w = _windows[i];
			// The app first, then the window: the title tells you what it shows, the app tells you what
			// it is, and the two together are what the Reopen and document choices below refer to.
			_selectedName.Text = AppName(w) + ": " + item.Text;
			_reopenBox.Checked = w.Relaunch;
			_documentRadio.Checked = _documents.Contains(i);
			_programRadio.Checked = !_documentRadio.Checked;
			_openWithBox.Text = w.OpenWith ?? "";
			_pagesBox.Text = string.Join(Environment.NewLine, w.Pages);
		}
		else
		{
			_selectedName.Text = L.T("Select a window.");
			_reopenBox.Checked = false;
			_programRadio.Checked = true;
			_openWithBox.Text = "";
			_pagesBox.Text = "";
		}
		_loading = false;
		ShowOpensPanel();
	}

	void ShowOpensPanel()
	{
		var item = SelectedItem;
		var w = item == null ? null : _windows[(int)item.Tag];
		var explorer = w != null && ExplorerFolders.IsExplorerWindow(w);
		var browser = w != null && BrowserPages.Supports(w);
		var document = !explorer && !browser && item != null && _documents.Contains((int)item.Tag);
		_kindLabel.Visible = _kindRow.Visible = w != null && !explorer && !browser;
		_opensLabel.Visible = _openWithHint.Visible = w != null && !browser;
		_fileLabel.Visible = document;
		_fileRow.Visible = explorer || document;
		// The kind and file choices apply only when the app is reopened, so they are disabled when
		// Reopen is off.
		_kindRow.Enabled = _fileRow.Enabled = w?.Relaunch == true;
		_pagesLabel.Visible = _pagesBox.Visible = _pagesHint.Visible = browser;
		// This is only reached with browser true, which requires w to be non-null. Pages can be
		// edited only while the window is set to reopen.
		_pagesBox.Enabled = browser && w!.Relaunch;
		_profileLabel.Visible = _profileBox.Visible = browser && FillProfiles(w!);
		if (w == null) return;
		if (browser)
		{
			ShowPagesHint(); // the hint depends on how many lines the box holds, too
			return;
		}
		_opensLabel.Text = explorer ? L.T("Opens this folder:")
			: document ? L.T("Opens in: {0}", AppName(w))
			: L.T("Opens: {0}", AppName(w));
		WindowChrome.SetCueBanner(_openWithBox.Handle, explorer ? L.T("Home / This PC") : L.T("Choose a file"));
		_openWithHint.Text = explorer ? L.T("Leave it empty for a plain File Explorer window.")
			: document ? L.T("Used when LayoutKeeper starts the app. If the app is already open, the file isn't opened.")
			: L.T("The app opens as usual.");
	}

	void SetDocument(bool document)
	{
		if (_loading || SelectedItem is not { } item) return;
		var i = (int)item.Tag;
		if (document) _documents.Add(i); else _documents.Remove(i);
		// A document gets back the file kept for it; a program opens no file.
		var file = document ? _files.GetValueOrDefault(i) : null;
		// The guard stops OpenWithChanged from reacting to this text change. Edit below sets
		// OpenWith explicitly instead, and it only runs once _loading is false again.
		_loading = true;
		_openWithBox.Text = file ?? "";
		_loading = false;
		// Switching kind always marks the choice as manual, including when it switches to program
		// and clears OpenWith.
		Edit(w => w with { OpenWith = file, OpenWithOrigin = OpenWithOrigin.Chosen });
		ShowOpensPanel();
	}

	void OpenWithChanged()
	{
		if (_loading || SelectedItem is not { } item) return;
		var file = string.IsNullOrWhiteSpace(_openWithBox.Text) ? null : _openWithBox.Text.Trim();
		var i = (int)item.Tag;
		if (_documents.Contains(i))
		{
			// Only a document keeps a remembered file. Clearing the box forgets the file, so
			// switching to program and back to document then brings back nothing.
			if (file == null) _files.Remove(i); else _files[i] = file;
		}
		Edit(w => w with { OpenWith = file, OpenWithOrigin = OpenWithOrigin.Chosen });
	}

	bool FillProfiles(WindowSnapshot w)
	{
		// The profiles reported for this window's browser, plus the one the window was saved with. A
		// missing profile stays in the list (and "(not on this PC)" names it) rather than being quietly
		// replaced: a layout saved on another PC should come through as it was meant.
		var reported = BrowserProfiles.For(w.ProcessPath);
		var recorded = w.BrowserProfile;
		var recordedPresent = reported.Any(p => string.Equals(p.Directory, recorded, StringComparison.OrdinalIgnoreCase));
		// With at most one reported profile, and the saved one either absent or among them, the
		// profile box stays hidden and the window's profile is left as it is.
		if (reported.Count <= 1 && (recorded == null || recordedPresent))
			return false; // nothing to choose from, and the profile (if any) is the one there is
		_profileBox.BeginUpdate();
		_profileBox.Items.Clear();
		_profileDirs.Clear();
		_profileBox.Items.Add(L.T("As the browser decides"));
		_profileDirs.Add(null);
		foreach (var profile in reported)
		{
			// For example, two profiles both named "Work" are shown as "Work (Profile 1)" and
			// "Work (Profile 2)".
			var duplicated = reported.Count(p => p.Name == profile.Name) > 1; // two profiles can share a display name; the folder tells them apart
			_profileBox.Items.Add(duplicated ? $"{profile.Name} ({profile.Directory})" : profile.Name);
			_profileDirs.Add(profile.Directory);
		}
		if (recorded != null && !recordedPresent)
		{
			_profileBox.Items.Add(L.T("{0} (not on this PC)", recorded));
			_profileDirs.Add(recorded);
		}
		// A null saved profile matches the first row ("As the browser decides"), because
		// string.Equals treats two nulls as equal. Math.Max covers the case where nothing matches,
		// giving index 0 instead of -1.
		_profileBox.SelectedIndex = Math.Max(0, _profileDirs.FindIndex(d => string.Equals(d, recorded, StringComparison.OrdinalIgnoreCase)));
		_profileBox.EndUpdate();
		return true;
	}

	void PagesChanged()
	{
		// One web address per line.
		if (_loading) return;
		Edit(w => w with { Pages = BrowserPages.Parse(_pagesBox.Text) });
		ShowPagesHint();
	}

	void ShowPagesHint()
	{
		if (SelectedItem is not { } item) return;
		var w = _windows[(int)item.Tag];
		// This counts words separated by any whitespace, not lines. If more were typed than Parse
		// kept as pages, some entries were rejected. For example, 3 entries typed with 2 pages
		// kept shows the extra sentence.
		var lines = _pagesBox.Text.Split(['\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Length;
		var hint = L.T("One web address per line. When this {0} window isn't open, LayoutKeeper opens a new window with these pages. A window that's already open is left as it is.", AppName(w));
		if (lines > w.Pages.Count)
			hint += " " + L.T("Some lines aren't web addresses, so they're left out.");
		_pagesHint.Text = hint;
	}

	// Applies a change to the selected window's entry and refreshes its row in the list.
	void Edit(Func<WindowSnapshot, WindowSnapshot> change)
	{
		// Edits made while loading or with nothing selected are dropped, so filling the controls
		// never changes a window.
		if (_loading || SelectedItem is not { } item) return;
		var i = (int)item.Tag;
		_windows[i] = change(_windows[i]);
		UpdateItem(item);
	}

	// The native chooser for this window: Browse picks a file or a folder depending on which this window
	// opens, starting in what the folder, or the file's own folder, already is.
	void Browse()
	{
		if (SelectedItem is { } item && ExplorerFolders.IsExplorerWindow(_windows[(int)item.Tag]))
			ChooseFolder();
		else
			ChooseFile();
	}

	void ChooseFile()
	{
		using var dialog = new OpenFileDialog { Title = L.T("Choose the file to open"), CheckFileExists = true };
		if (CurrentFolder() is { } folder) dialog.InitialDirectory = folder;
		if (dialog.ShowDialog(this) == DialogResult.OK)
			_openWithBox.Text = dialog.FileName;
	}

	void ChooseFolder()
	{
		using var dialog = new FolderBrowserDialog { Description = L.T("Choose the folder to open") };
		if (CurrentFolder() is { } folder) dialog.SelectedPath = folder;
		if (dialog.ShowDialog(this) == DialogResult.OK)
			_openWithBox.Text = dialog.SelectedPath;
	}

	// Where the editor's own choosers open: the folder the saved line already points at, or the folder
	// of the file it points at.
	string? CurrentFolder()
	{
		var path = ExplorerFolders.Normalize(_openWithBox.Text);
		// A path that is an existing folder is used as is. Otherwise the folder of a fully
		// qualified file path is used if it exists. Anything else, such as an empty box or a bare
		// program name, leaves the chooser at its default.
		if (Directory.Exists(path)) return path;
		return Path.IsPathFullyQualified(path) && Path.GetDirectoryName(path) is { } folder && Directory.Exists(folder) ? folder : null;
	}

	void SaveAsNew()
	{
		// The existing names are read before the prompt, so the check below is against the layouts
		// as they were when Save as new was clicked. The comparison ignores case, so "Work" and
		// "work" count as the same name.
		var others = _service.Layouts.LoadAll().Select(l => l.Name).ToList();
		using var dialog = new TextPromptDialog(L.T("Save as new layout"), L.T("Name for the new layout:"), _service.UniqueName(_layout.Name), [], L.T("Save"), false);
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		if (others.Contains(dialog.Value, StringComparer.OrdinalIgnoreCase))
		{
			ThemedMessage.Show(this, L.T("There is already a layout named \"{0}\". Choose another name.", dialog.Value), "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		SaveAs(dialog.Value, replace: false);
	}

	void SaveAs(string name, bool replace)
	{
		// Everything as edited since opening: ticked windows are kept, unticked ones are stored as
		// removed, each with its edited options.
		var kept = _list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => _windows[(int)i.Tag]).ToList();
		var updated = _layout with
		{
			Name = name,
			Windows = kept,
			RemovedWindows = _list.Items.Cast<ListViewItem>().Where(i => !i.Checked).Select(i => _windows[(int)i.Tag]).ToList(),
			Hotkey = replace ? _layout.Hotkey : null, // a new name does not keep the old one's shortcut
			Protected = replace && _layout.Protected, // a new one starts unprotected
			SchemaVersion = 6,
		};
		// If writing fails, the dialog stays open with all edits in place, and Saved stays null.
		try { _service.Layouts.Save(updated); }
		catch (IOException ex) { ThemedMessage.Show(this, ex.Message, "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
		AppLog.Info($"Editor: saved \"{name}\" with {kept.Count} of {_windows.Count} window(s)");
		Saved = updated;
		DialogResult = DialogResult.OK;
		Close();
	}

	/// <summary>
	/// The name comes from the executable's file name without extension. If there is no process
	/// path, the AppUserModelId is used, and failing that, the generic "app".
	/// </summary>
	static string AppName(WindowSnapshot w) =>
		ExplorerFolders.IsExplorerWindow(w) ? "File Explorer" :
		w.ProcessPath.Length > 0 ? Path.GetFileNameWithoutExtension(w.ProcessPath) : w.AppUserModelId ?? L.T("app");

	static Button NewButton(string text) => new ThemedButton(text);
}
