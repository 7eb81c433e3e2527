/*
 * Creates a Button that is vertically centred, has 2-unit padding and shows no border.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovButton : Button
    {
        public dtovButton() : base()
        {
            this.VerticalAlignment = VerticalAlignment.Center;
            this.Padding = new Thickness(2);
            this.BorderThickness = new Thickness(0);
        }
    }
}
