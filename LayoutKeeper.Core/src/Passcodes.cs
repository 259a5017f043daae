namespace LayoutKeeper.Core;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A stored passcode is kept as a hash with a salt, not the digits, so reading users.json
/// doesn't give anyone the passcode.
///
/// This keeps someone who's been lent the computer out of another user's layouts; it isn't a vault.
/// </summary>
public static class Passcodes
{
	private const int Iterations = 120_000;

	public static PasscodeHash Hash(string code)
	{
		var salt = new byte[16];
		using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
		// The iteration count is stored with each hash, so changing Iterations doesn't break
		// passcodes already saved.
		return new PasscodeHash(Convert.ToBase64String(salt), Convert.ToBase64String(Derive(code, salt, Iterations)), Iterations);
	}

	public static bool Verify(string code, PasscodeHash? hash)
	{
		// No stored passcode means any input is accepted.
		if (hash == null) return true;
		byte[] salt, expected;
		try { salt = Convert.FromBase64String(hash.Salt); expected = Convert.FromBase64String(hash.Hash); }
		catch (FormatException) { return false; }
		var derived = Derive(code, salt, hash.Iterations);
		// Compare both all the way through rather than stopping at the first difference,
		// which would answer "how right was it" instead of "is it right".
		var different = derived.Length ^ expected.Length;
		for (var i = 0; i < Math.Min(derived.Length, expected.Length); i++) different |= derived[i] ^ expected[i];
		return different == 0;
	}

	/// <summary>
	/// 32 characters, without I, O, 0 and 1.
	/// </summary>
	private const string RecoveryLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

	/// <summary>
	/// A way back in for someone who's forgotten their passcode, drawn from letters and digits
	/// that can't be mistaken for one another.
	/// </summary>
	public static string NewRecoveryCode()
	{
		var bytes = new byte[12];
		using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
		// Twelve letters and numbers, shown in groups of four.
		var chars = bytes.Select(b => RecoveryLetters[b % RecoveryLetters.Length]).ToArray();
		return $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}";
	}

	/// <summary>Letters and digits only, so hyphens and case don't matter when reading it back.</summary>
	public static string NormalizeRecovery(string code) => new(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

	/// <summary>
	/// Unlike Verify, a user with no recovery hash is never let in by a recovery code.
	/// </summary>
	public static bool VerifyRecovery(string code, PasscodeHash? hash) => hash != null && Verify(NormalizeRecovery(code), hash);

	private static byte[] Derive(string code, byte[] salt, int iterations)
		=> new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(code), salt, iterations, HashAlgorithmName.SHA256).GetBytes(32);
}
