/*
 * Creates a vertically centred CheckBox that flags its enclosing RalraDor as changed on each
 * click.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovCheckBox : CheckBox
    {
        public dtovCheckBox() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
            // When no RalraDor ancestor is found, the click sets no flag.
            this.Click += (s, a) => { var dtv = RalraDor.GetParentOfType<RalraDor>(this); if (dtv != null) dtv.HasChanges = true; };
        }
    }
}
