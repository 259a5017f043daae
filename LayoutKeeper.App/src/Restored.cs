using System.Collections.ObjectModel;

namespace LayoutKeeper.App;

/// <summary>The one thing an undo step puts back, as the list the step holds.</summary>
internal sealed class Restored<T>(T item) : ReadOnlyCollection<T>(new[] { item });
