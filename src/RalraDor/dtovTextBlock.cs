/*
 * Creates a TextBlock that is vertically centred, with no other changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovTextBlock : TextBlock
    {
        public dtovTextBlock() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
        }
    }
}
