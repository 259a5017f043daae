/*
 * Three answers a user can give about a protected layout.
 */
namespace LayoutKeeper.App;

internal enum ProtectedAnswer
{
	Unlocked,
	SaveAsNew,
	Cancel
}
