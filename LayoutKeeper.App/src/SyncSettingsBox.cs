/*
 * Shows and edits how this PC's layouts sync: three radio buttons pick off, cloud or a chosen
 * folder, and a button picks the folder. Each change is written straight to the saved settings,
 * then Reload redraws every control from those settings and a sync is started. Reload sets the
 * radios itself, so the _loading flag stops those changes from being saved back as if a user made
 * them.
 */
using LayoutKeeper.Core;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.App;

/// <summary>The sync settings, a card on the Settings page: where this PC's
/// layouts go to find your other PCs.</summary>
internal sealed class SyncSettingsBox : Card
{
	readonly LayoutService _service;
	readonly SyncRunner _sync;
	bool _loading;

	readonly ThemedRadio _off = new() { Text = L.T("Off"), AutoSize = true };
	readonly ThemedRadio _cloud = new()
	{
		Text = L.T("LayoutKeeper sync (encrypted, comes with a license)"),
		AutoSize = true,
	};
	readonly ThemedRadio _folder = new() { Text = L.T("My own folder"), AutoSize = true };
	readonly Label _folderText = new()
	{
		AutoSize = true,
		MaximumSize = new Size(420, 0),
		ForeColor = Theme.SoftText,
		Margin = new Padding(8, 7, 3, 3)
	};
	readonly ThemedButton _choose = new(L.T("Choose folder..."));

	public SyncSettingsBox(LayoutService service, SyncRunner sync) : base("")
	{
		_service = service;
		_sync = sync;
		Text = L.T("Sync layouts between my PCs");

		var folderRow = new FlowLayoutPanel
		{
			AutoSize = true,
			WrapContents = false,
			Margin = new Padding(18, 0, 3, 4)
		};
		folderRow.Controls.AddRange(new Control[] { _choose, _folderText });

		var body = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoSize = true,
			Dock = DockStyle.Top,
			Padding = new Padding(2)
		};
		body.Controls.AddRange(new Control[] {
			_off,
			_cloud,
			new Label
			{
				Text = L.T("Your layouts are encrypted on this PC with your license key before they're sent, and only your PCs can open them. No account needed."),
				AutoSize = true,
				MaximumSize = new Size(540, 0),
				ForeColor = Theme.SoftText,
				Margin = new Padding(21, 0, 3, 6)
			},
			_folder,
			new Label
			{
				Text = L.T("A folder your PCs share, such as a cloud drive's folder, a network share or a USB drive. No server involved."),
				AutoSize = true,
				MaximumSize = new Size(540, 0),
				ForeColor = Theme.SoftText,
				Margin = new Padding(21, 0, 3, 2)
			},
			folderRow });
		Controls.Add(body);

		foreach ((ThemedRadio radio, SyncMode mode) in new[] { (_off, SyncMode.Off),
			(_cloud, SyncMode.Cloud),
			(_folder, SyncMode.Folder) })
		{
			radio.CheckedChanged += (_, _) =>
			{
				// Checking one radio also unchecks another, which raises this event too, so only
				// the newly checked radio acts.
				if (_loading || !radio.Checked)
				{
					return;
				}

				// Folder mode needs a folder first: with none saved, the picker opens, and
				// cancelling it leaves the stored mode unchanged.
				if (mode == SyncMode.Folder
					&& string.IsNullOrWhiteSpace(_service.Settings.Load().SyncFolder)
					&& !ChooseFolder())
				{
					Reload();   // they cancelled, so nothing changes
					return;
				}

				// Settings are loaded again here, after ChooseFolder may have saved a folder, so
				// the with-copy keeps that new folder rather than an older value.
				_service.Settings.Save(_service.Settings.Load() with { SyncMode = mode });
				AppLog.Info($"Sync: {mode}");
				Reload();
				_sync.SyncNowAsync("setting");
			};
		}

		_choose.Click += (_, _) =>
		{
			// Once a folder is saved, the mode is saved as Folder and a sync starts, just as for a
			// radio change.
			if (ChooseFolder())
			{
				_service.Settings.Save(_service.Settings.Load() with { SyncMode = SyncMode.Folder });
				Reload();
				_sync.SyncNowAsync("setting");
			}
		};

		Reload();
	}

	public void Reload()
	{
		_loading = true;
		AppSettings settings = _service.Settings.Load();
		// The radios follow the effective mode for the current license state, not the stored
		// SyncMode directly.
		SyncMode effective = settings.EffectiveSyncMode(_sync.Licensed);
		_off.Checked = effective == SyncMode.Off;
		_cloud.Checked = effective == SyncMode.Cloud;
		_folder.Checked = effective == SyncMode.Folder;

		// Without a license, Cloud stays enabled only while it is the mode in effect, so a checked
		// Cloud radio is not shown greyed out.
		_cloud.Enabled = _sync.Licensed || effective == SyncMode.Cloud;
		_folderText.Text = settings.SyncFolder
			?? L.T("No folder chosen yet.");
		_choose.Enabled = _folder.Checked;
		_loading = false;
	}

	/// <summary>
	/// Opens the picker over the owning form and saves only SyncFolder, leaving the mode to the
	/// caller. Returns false on cancel or a blank path, with nothing saved.
	/// </summary>
	bool ChooseFolder()
	{
		using var dialog = new FolderBrowserDialog
		{
			Description = L.T("Choose a folder all your PCs can reach. LayoutKeeper puts a \"LayoutKeeper Sync\" folder in it."),
			SelectedPath = _service.Settings.Load().SyncFolder ?? "",
		};
		Form? host = FindForm();
		if (dialog.ShowDialog(host) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
		{
			return false;
		}

		_service.Settings.Save(_service.Settings.Load() with { SyncFolder = dialog.SelectedPath });
		return true;
	}
}
