namespace FT710Remote
{
    /// <summary>
    /// One VFO read-out being edited: the radio's text when editing began (kept up to date until
    /// the operator types), the digits typed so far, and the digit the cursor sits on.
    /// </summary>
    internal sealed class VfoEditState
    {
        public VfoEditState(string originalText) => OriginalText = originalText;

        public string OriginalText { get; set; }

        /// <summary>Typed digits and decimal mark; empty until the first keystroke.</summary>
        public string Input { get; set; } = "";

        public int SelectedIndex { get; set; }
    }
}
