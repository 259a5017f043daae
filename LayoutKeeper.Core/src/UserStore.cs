namespace LayoutKeeper.Core;

using System.IO;
using System.Text.Json;

/// <summary>
/// Users for this computer. The first one is the plain data folder and is always there,
/// so a solo user never meets the idea.
/// A user is a profile with its own layouts, settings and licence.
/// </summary>
public sealed class UserStore
{
	public const string MainId = "main";
	public const int MinimumPasscode = 4;

	/// <summary>For a test, a different folder.</summary>
	public UserStore(string? root = null) => _root = root ?? AppPaths.DataDirectory;

	private readonly string _root;
	private string FilePath => Path.Combine(_root, "users.json");

	public UsersFile Load()
	{
		UsersFile? file = null;
		if (File.Exists(FilePath))
		{
			// A file that won't parse is copied aside before being replaced by a fresh one, so
			// what the user had isn't lost on the next save.
			try { file = JsonSerializer.Deserialize<UsersFile>(SafeFile.ReadAllText(FilePath), LayoutStore.JsonOptions); }
			catch (JsonException) { KeepDamaged(); }
		}
		file = FileRepair.Repair(file ?? new UsersFile());
		// Entries whose id couldn't be a folder name are dropped here, so DirectoryOf never throws
		// for a loaded user.
		file = file with { Users = file.Users.Where(u => u.Id == MainId || IsValidId(u.Id)).ToList() };
		if (!file.Users.Any(u => u.Id == MainId))
			file = file with { Users = [new UserProfile(MainId, DefaultMainName()), .. file.Users] };
		// A current id naming a user who's gone falls back to the first user, so Current's First
		// call always finds someone.
		if (!file.Users.Any(u => u.Id == file.Current)) file = file with { Current = MainId };
		return file;
	}

	public void Save(UsersFile file)
	{
		Directory.CreateDirectory(_root);
		// Written to a side file first and swapped in, so a crash mid-write leaves the old
		// users.json whole.
		var temp = FilePath + ".new";
		File.WriteAllText(temp, JsonSerializer.Serialize(file, LayoutStore.JsonOptions));
		if (File.Exists(FilePath))
			SafeFile.Retry(() => File.Replace(temp, FilePath, null));
		else
			File.Move(temp, FilePath);
	}

	private void KeepDamaged()
	{
		try
		{
			// Named to the second; a second failure within the same second keeps the first copy
			// rather than overwriting it.
			var copy = Path.Combine(_root, $"users.damaged-{DateTime.Now:yyyyMMdd-HHmmss}.json");
			if (!File.Exists(copy)) File.Copy(FilePath, copy);
			AppLog.Info("Users: users.json couldn't be read; kept as " + Path.GetFileName(copy));
		}
		catch (IOException) { } catch (UnauthorizedAccessException) { }
	}

	/// <summary>
	/// Ids are folder names and in file paths, so letters and digits only.
	/// </summary>
	private static bool IsValidId(string id) => id is { Length: > 0 and <= 30 }
		&& id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');

	/// <summary>
	/// Whether this user's folder holds a licence, so each user's answer is their own.
	/// </summary>
	public bool HasLicense(string id) => File.Exists(Path.Combine(DirectoryOf(id), "license.dat"));

	/// <summary>Who the switch is currently shown as, and whether there's more than one of them.</summary>
	public UserProfile Current
	{
		// Reads the file on every access, so two reads in a row may see different users if
		// something saved between them.
		get { var file = Load(); return file.Users.First(u => u.Id == file.Current); }
	}

	public bool HasSeveral => Load().Users.Count > 1;

	/// <summary>Where this user's layouts, settings and licence live.</summary>
	public string DirectoryOf(string id)
	{
		// The first user's folder is the data folder itself, so a solo user's files sit where they
		// always did.
		if (id == MainId) return _root;
		if (!IsValidId(id)) throw new ArgumentException("Not a user id: " + id, nameof(id));
		return Path.Combine(_root, "users", id);
	}

	public LayoutStore LayoutsOf(string id) => new LayoutStore(Path.Combine(DirectoryOf(id), "layouts"));
	public SettingsStore SettingsOf(string id) => new SettingsStore(Path.Combine(DirectoryOf(id), "settings.json"));

	/// <summary>Null if the name is fine, otherwise what's wrong with it.</summary>
	public string? CheckName(string name, string? exceptId = null)
	{
		name = name.Trim();
		if (name.Length == 0) return L.T("Type a name.");
		if (name.Length > 30) return L.T("That name is too long.");
		// Names are compared without regard to case, so "Ann" and "ann" count as the same;
		// exceptId lets a rename keep its own name.
		return Load().Users.Any(u => u.Id != exceptId && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))
			? L.T("There's already a user called \"{0}\".", name)
			: null;
	}

	/// <returns>The new user.</returns>
	/// <param name="copyFrom">Whose layouts and language the new user starts from, if anyone's.</param>
	public UserProfile Add(string name, string? copyFrom = null)
	{
		name = name.Trim();
		var file = Load();
		var user = new UserProfile(NewId(name, file), name);
		// The folder is made before the user is saved, so NewId's folder check sees it if another
		// Add follows.
		Directory.CreateDirectory(DirectoryOf(user.Id));

		var from = copyFrom == null ? null : SettingsOf(copyFrom).Load();
		// A new user skips first-run, taking only the copied user's language, or none.
		var starter = new AppSettings { Language = from?.Language, FirstRunDone = true };
		if (copyFrom != null)
		{
			var source = LayoutsOf(copyFrom);
			var own = LayoutsOf(user.Id);
			foreach (var layout in source.LoadAll())
			{
				own.Save(layout);
				if (File.Exists(source.ScreenshotPath(layout.Name)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(own.ScreenshotPath(layout.Name))!);
					File.Copy(source.ScreenshotPath(layout.Name), own.ScreenshotPath(layout.Name), true);
				}
			}
			// from is set whenever copyFrom is, so the null-forgiving use is sound here.
			starter = starter with { DefaultLayout = from!.DefaultLayout, LayoutOrder = from.LayoutOrder,
				ShowScreenshots = from.ShowScreenshots };
		}
		SettingsOf(user.Id).Save(starter);

		// The user goes into users.json last, after their folder and settings exist.
		Save(file with { Users = [.. file.Users, user] });
		return user;
	}

	public void Rename(string id, string name) => Update(id, u => u with { Name = name.Trim() });

	/// <summary>
	/// Their layouts, settings and licence go with them.
	/// </summary>
	public void Remove(string id)
	{
		if (id == MainId) throw new InvalidOperationException("The first user can't be removed.");
		// The folder goes before the entry; if deleting fails partway, the user is still listed
		// and can be removed again.
		if (Directory.Exists(DirectoryOf(id))) Directory.Delete(DirectoryOf(id), true);
		var file = Load();
		Save(file with { Users = file.Users.Where(u => u.Id != id).ToList(),
			Current = file.Current == id ? MainId : file.Current });
	}

	public void SetCurrent(string id) => Save(Load() with { Current = id });

	public void SetAskAtSignIn(bool ask) => Save(Load() with { AskAtSignIn = ask });

	/// <returns>The recovery code ("XXXX-XXXX-XXXX"), shown once and stored only as a hash.</returns>
	public string? SetPasscode(string id, string? passcode)
	{
		if (passcode == null)
		{
			Update(id, u => u with { Passcode = null, Recovery = null });
			return null;
		}
		var recovery = Passcodes.NewRecoveryCode();
		// The recovery code is normalised before hashing, matching what VerifyRecovery does on the
		// way back in.
		Update(id, u => u with { Passcode = Passcodes.Hash(passcode),
			Recovery = Passcodes.Hash(Passcodes.NormalizeRecovery(recovery)) });
		return recovery;
	}

	public void SetEmail(string id, string? email)
		=> Update(id, u => u with { Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim() });

	/// <summary>The address kept for this computer: the first user's.</summary>
	public string? Email => Find(MainId)?.Email;

	public UserProfile? Find(string id) => Load().Users.FirstOrDefault(u => u.Id == id);

	private void Update(string id, Func<UserProfile, UserProfile> change)
	{
		var file = Load();
		Save(file with { Users = file.Users.Select(u => u.Id == id ? change(u) : u).ToList() });
	}

	/// <summary>Something safe to call a new folder, unique among this computer's users.</summary>
	private string NewId(string name, UsersFile file)
	{
		// Only ASCII letters and digits survive, capped at 20, leaving room for a counter within
		// the 30-character id limit. "Anna-Lena" gives "annalena"; a name of only other letters
		// gives "user".
		var letters = new string(name.ToLowerInvariant().Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')
			.Take(20).ToArray());
		var baseId = letters.Length > 0 ? letters : "user";
		var candidate = baseId;
		var n = 2;
		// Skips "main", ids already listed and folders left on disk, counting up from 2: "anna",
		// then "anna2", "anna3".
		while (candidate == MainId || file.Users.Any(u => u.Id == candidate) || Directory.Exists(DirectoryOf(candidate)))
			candidate = $"{baseId}{n++}";
		return candidate;
	}

	private static string DefaultMainName()
	{
		var name = Environment.UserName;
		return name is { Length: > 0 } ? name : "Me";
	}
}
