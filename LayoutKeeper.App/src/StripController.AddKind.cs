/*
 * Nests in StripController a private three-value enum: App, File, Folder.
 */
namespace LayoutKeeper.App;

internal sealed partial class StripController : IDisposable
{
    private enum AddKind { App, File, Folder }
}
