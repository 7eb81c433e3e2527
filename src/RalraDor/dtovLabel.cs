/*
 * Creates a Label that is vertically centred, with no other changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovLabel : Label
    {
        public dtovLabel() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
        }
    }
}
