/*
 * Immutable record with value equality, holding one shape option's flags, named rectangles, cells
 * and note.
 */
using System.Collections.Generic;
namespace LayoutKeeper.Core;
public sealed record TidyOption(TidyShape Shape, bool Possible, bool Adjusted,
    IReadOnlyDictionary<string, Rect> Spots, IReadOnlyList<Rect> Cells, string Note);
