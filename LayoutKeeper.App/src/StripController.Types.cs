using System.Drawing.Drawing2D;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;
using Microsoft.Win32;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace LayoutKeeper.App;
internal sealed partial class StripController : IDisposable
{
    /// <summary>One undoable action: a human label, the placements to restore afterwards
    /// (null = the action is the reverse move itself, re-run as is), and the re-run.</summary>
    private sealed partial record UndoStep;

    /// <summary>One fixed grid on one screen. While any exist, strip autosnap is frozen on
    /// that screen — see AttachedToGrid/RemoteFriendly. Windows live only in the grid's
    /// boxes; occupying one docks automatically.</summary>
    private sealed class GridSession
    {
        /// <summary>This grid's box set: tracks, plus any caught-overlay group reserve, plus any
        /// gap/frame toggle. Recomputed on demand, so it always reflects the current chrome.</summary>
        public IReadOnlyList<Rect> Boxes => StripGroups.Spaced(Tracks.Boxes(Inner), Inner, Gap);
        /// <summary>
        /// Device, Shape and Area are read-only after construction. Moving a grid to another screen
        /// or shape therefore needs a new session rather than an edit.
        /// </summary>
        public string Device { get; }
        public GridShape Shape { get; }
        /// <summary>
        /// Area is the fixed outer rectangle. Inner, and so every box, is derived from Area and
        /// Margin on each read, which means changing Margin moves the boxes without rebuilding
        /// Tracks.
        /// </summary>
        public Rect Area { get; }
        /// <summary>Live geometry — a caught other-grid window's own tracks replace it mid-
        /// drag, and the grid frame morphs to the new box set as the drag goes, not later.</summary>
        public GridTracks Tracks { get; set; }
        /// <summary>Gap between boxes, in screen pixels. 0 is the legacy flush grid.</summary>
        public int Gap { get; set; }
        /// <summary>Margin, in screen pixels — how far the boxes inset from the screen edge.
        /// Independent of a group's margin: a group reserve is its own gap/margin/frame, and two
        /// adjacent groups keep their separation however the host spaces its boxes.</summary>
        public int Margin { get; set; }
        /// <summary>The rectangle boxes actually fall in.</summary>
        public Rect Inner => StripGroups.Inner(Area, Margin);
        /// <summary>
        /// Settable and 0 until assigned, so 0 alone does not show that an id has been given.
        /// </summary>
        public int Id { get; set; }
        public StripGridOverlay Overlay { get; }
        public StripGridBar Bar { get; }
        /// <summary>Placements when the grid opened, for one undo at close — covers windows
        /// docked in, moved between boxes or dragged out by hand.</summary>
        public Dictionary<nint, StripPlacement> Before { get; } = new();
        /// <summary>In-box moves, box and the host's conflict suspension captured with each.</summary>
        public Dictionary<nint, (string Device, int Box, Rect Frame, string App, int Grid)> InBoxBefore { get; set; }
        /// <summary>Whole groups moved as a unit, old geometry when the first member moved.</summary>
        public GroupInfo? GroupBefore { get; set; }
        /// <summary>Windows taken (not closed away) when this grid caught them, with their exact
        /// spot: Close puts each back and any window since added to the grid is closed away.</summary>
        public Dictionary<nint, (string Device, int Box, Rect Frame, string App, int Grid)> TakenFrom { get; }
        /// <summary>Set while the grid's own window is being carried to another screen, so the
        /// source-grid finds and its windows stay home this drag.</summary>
        public int? CarriedFrom { get; set; }
        /// <summary>
        /// Keyed by an int, alongside GroupInfo, which carries its own Id. The whole group geometry
        /// is kept per key, so a caught group can be put back as a unit.
        /// </summary>
        public Dictionary<int, GroupInfo> TakenGroups { get; }
        /// <summary>Windows the reflow minimized, restored when their box empties again.</summary>
        public List<(nint Handle, StripPlacement Place)> MinimizedByGrid { get; }
        /// <summary>The bottom-right escape handle — its drags snap colored group boxes off.</summary>
        public StripEscape? Escape { get; set; }

        /// <summary>
        /// Gap, Margin and Id are not set here and start at 0, so a new session is a flush grid
        /// whose boxes fill the whole Area until a caller sets them.
        /// </summary>
        public GridSession(string device, GridShape shape, Rect area, GridTracks tracks,
                           StripGridOverlay overlay, StripGridBar bar)
        {
            Device = device; Shape = shape; Area = area; Tracks = tracks;
            Overlay = overlay; Bar = bar;
            // This starts empty but has a setter, so it can be swapped out whole. Code that reads
            // it should not keep an old reference across a replacement.
            InBoxBefore = new();
            // TakenFrom, TakenGroups and MinimizedByGrid are created once and have no setter, so
            // they are never null and always the same instance for the life of the session.
            TakenFrom = new();
            TakenGroups = new();
            MinimizedByGrid = new();
        }
    }

    /// <summary>Frozen geometry so a future <c>row</c> command can place whole rows.</summary>
    private sealed record GroupInfo(int Id, string Device, string MonitorKey, GridTracks Tracks, int Gap, int Margin);

    /// <summary>One member of a saved group: its box, and exactly what occupies it.</summary>
    private sealed record SavedMember(int Box, WindowSnapshot Window);

    /// <summary>
    /// One user group on disk, in contract order. The grid frame — gap, margin, the axes the user
    /// set by dragging — restores as saved, where it was. Legacy saves carry no frame and take
    /// the norm, with the members left to reflow into it.
    /// </summary>
    // RowMajor is the one field whose default is load-bearing: records without it (every save
    // written before the split option existed) deserialize with false — column-major, the latch
    // — so loading such a file reproduces exactly what the writer produced. Do not flip the
    // serializer's own row-major default in Core/State/StateSerializer.cs to true to "save a
    // line": that one reads rowMajor absent as true and would silently reinterpret every legacy
    // save of a column-split group.
    private sealed record SavedGroup(string MonitorKey, GridShape Shape, double[] Columns, double[][] Rows,
                                     int Gap, int Margin, List<SavedMember> Members, bool RowMajor = false);

}
