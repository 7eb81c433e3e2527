/*
 * Creates a vertically centred ComboBox that flags its enclosing RalraDor as changed when the user
 * changes the selection.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovComboBox : ComboBox
    {
        public dtovComboBox() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
            // Selection changes made while the box has neither the mouse over it nor focus, such
            // as changes set from code, are ignored.
            this.SelectionChanged += (s, a) => { if (!this.IsMouseOver && !this.IsFocused) return; var dtv = RalraDor.GetParentOfType<RalraDor>(this); if (dtv != null) dtv.HasChanges = true; };
            // this is to avoid too quick loos of focus
            this.PreviewMouseDown += (s, a) => { if (!this.IsKeyboardFocusWithin && IsEditable) { a.Handled = true; this.Focus(); } };
        }
    }
}
