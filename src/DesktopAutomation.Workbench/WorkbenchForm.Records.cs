/*
 * Defines immutable records for the workbench form's dictionary slot, search and parameter state,
 * along with the fields of its search dialog. The dialog's Settings property packs the dialog's
 * current values into a SearchSettings record.
 */
#pragma warning disable CA1416
namespace DesktopAutomation.Workbench;

internal sealed partial class WorkbenchForm : Form
{
    #region Slot
    private sealed partial record DictionarySlotState
    {
        /// <summary>
        /// A single shared starting value; its positional arguments must follow the parameter order
        /// declared in the record's other part.
        /// </summary>
        internal static readonly DictionarySlotState Empty = new([], null, false, true, "", "", []);
    }
    #endregion

    private sealed record SearchSettings(
        int Mode,
        int Direction,
        decimal Similarity,
        string Color,
        string Offsets,
        string Text,
        string Delta);

    /// <summary>
    /// Search nests a whole SearchSettings, so a Parameters value carries its search configuration
    /// with it.
    /// </summary>
    private sealed record Parameters(
        int Version,
        string Color,
        decimal Similarity,
        bool Precise,
        bool Configured,
        int RowGap,
        int ColumnGap,
        int? WordGap,
        int LineHeight,
        bool ApplyToExtraction,
        SearchSettings Search);

    /// <summary>
    /// Bounds defaults to null, so a hit can be built from origin, index and label alone.
    /// </summary>
    private sealed record SearchHit(
        Point Origin,
        int Index,
        string Label,
        Rectangle? Bounds = null);

    private sealed partial class SearchDialog : Form
    {
        private readonly WorkbenchForm owner;
        private readonly Region area;
        private readonly Button pick;
        private readonly Button go;
        private readonly Button mark;
        private readonly Button copy;
        private string colorPattern;
        private bool switching;
        private bool running;
        private bool closeAfterRun;

        /// <summary>
        /// Only the dialog assigns the marked hit; other code can only read it.
        /// </summary>
        public SearchHit? MarkedHit { get; private set; }

        /// <summary>
        /// Builds a new record on every read, so each caller gets a snapshot that later dialog
        /// changes do not alter.
        /// </summary>
        public SearchSettings Settings =>
            new(mode.SelectedIndex, direction.SelectedIndex, similarity.Value, colorPattern, offsets, query, delta);
    }
}
