using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.App;

/// <summary>
/// Assembles the licensing provider: licence keys checked against the Polar product.
/// </summary>
internal static class LicensingFactory
{
	/// <summary>
	/// The product uses licence keys.
	/// </summary>
	public const bool UsesLicenseKeys = true;
	public static ILicensing Create()
	{
		// A product id that does not parse becomes Guid.Empty rather than throwing. Benefit ids
		// are parsed strictly and throw on a malformed entry.
		const string configuredProductId = "<polar-product-id>";
		var benefits = ProductInfo.PolarBenefitIds.ToList();

		var client = PolarServer.CreateHttpClient(null);
		var productId = Guid.TryParse(configuredProductId, out var parsedProductId)
			? parsedProductId
			: Guid.Empty;
		var benefitIds = benefits.Select(Guid.Parse).ToArray();

		// Kept in static fields so that UseUser can later retarget the storage and instance name
		// of the single provider made here. UseUser does nothing before Create has run.
		_storage = new ProtectedLicenseStorage(null, null);
		_keys = new KeyLicensing(new PolarServer(client, productId, benefitIds), _storage,
			TimeProvider.System, InstanceName(null));
		return _keys;
	}

	private static ProtectedLicenseStorage? _storage;
	private static KeyLicensing? _keys;

	/// <summary>A user's Polar activation: each user other than the main one keeps its licence in its
	/// own directory and activates its own copy of the key.</summary>
	public static void UseUser(UserProfile user, string directory)
	{
		if (_storage is null || _keys is null) return;
		// A null directory means the main user's default licence location.
		_storage.LicenseDirectory = user.Id == "main" ? null : directory;
		// Each copy counts as its own instance: two users are two machines as far as Polar knows.
		_keys.InstanceName = InstanceName(user.Id == "main" ? null : user.Name);
		// Called last so the provider reloads with both the new directory and the new instance
		// name already set.
		_keys.UserChanged();
	}

	/// <summary>
	/// For example, "PC1 (alice)" for the main user and "PC1 (alice · Guest)" for another profile,
	/// so each profile is a separate activation.
	/// </summary>
	private static string InstanceName(string? user) =>
		user is null ? $"{Environment.MachineName} ({Environment.UserName})"
			: $"{Environment.MachineName} ({Environment.UserName} · {user})";

	/// <summary>The working key and passport of the current user, for carrying onto the next one.
	/// Null when there is nothing to carry: a key that has not finished activating yet is not a key.</summary>
	public static (string Key, string Passport)? SyncIdentity()
	{
		var key = _keys?.LicenseKey;
		var passport = _keys?.InstanceId;
		return key is null || passport is null ? null : (key, passport);
	}
}
