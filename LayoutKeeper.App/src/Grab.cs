using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm
{
    private sealed partial class WizardCanvas
    {
        /// <summary>
        /// A window taken hold of on the canvas: where and by which edges, where it stood, and
        /// what the drag has found out so far.
        /// </summary>
        private sealed class Grab
        {
            public WizardWindow Window { get; set; } = null!;
            public Drawn Screen { get; set; } = null!;
            public Edges Edges { get; set; }
            /// <summary>The press, on the canvas.</summary>
            public Point Down { get; set; }
            /// <summary>The window's visible rectangle on the desktop when it was taken.</summary>
            public Rect Start { get; set; }
            /// <summary>The screen's grid when the window was taken in its spot; null for a free window.</summary>
            public ScreenGrid? Grid { get; set; }
            /// <summary>The pointer went past the drag size: this is a drag, not a click.</summary>
            public bool Started { get; set; }
            /// <summary>The undo step for this drag is taken.</summary>
            public bool Remembered { get; set; }
            /// <summary>The other windows on the screen, found once per drag, and where they stood.</summary>
            public List<WizardWindow>? Others { get; set; }
            public List<Rect> OtherStarts { get; set; } = [];
            /// <summary>The other windows that follow the dragged sides, each by its facing side.</summary>
            public IReadOnlyList<(int Index, FreeEdit.Sides Sides)> Touch { get; set; } = [];
            /// <summary>Why the drag stopped short, if it did.</summary>
            public string? Note { get; set; }
            /// <summary>A minimum held the window back.</summary>
            public bool Clamped { get; set; }
        }
    }
}
