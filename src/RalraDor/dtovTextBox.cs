using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovTextBox : TextBox
    {
        /// <summary>
        /// When true, losing focus never sets HasChanges.
        /// </summary>
        public bool NotEdit;
        string LastValue = "";
        public dtovTextBox() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
            // Saves the text on entry so that leaving can tell whether it was edited.
            this.GotFocus += (s, a) => { LastValue = this.Text; this.SelectAll(); };
            // Compares trimmed text, so whitespace-only edits and null versus empty never count as
            // changes.
            this.LostKeyboardFocus += (s, a) => { if (!this.NotEdit)
                    if ((this.Text ?? "").Trim() != (this.LastValue ?? "").Trim())
                    {
                        // Try to find the containing RalraDor and set its HasChanges property
                        RalraDor dtv;
                        dtv = RalraDor.GetParentOfType<RalraDor>(this);
                        if (dtv != null) dtv.HasChanges = true;
                    } };

            // this is to avoid too quick loos of focus
            this.PreviewMouseDown += (s, a) => { if (!this.IsKeyboardFocusWithin) { a.Handled = true; this.Focus(); } };
        }
    }
}
