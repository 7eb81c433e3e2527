/*
 * Creates a Window that holds a settable RalraDor reference in its dtv property.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
    public class dtovWindow : Window
    {
        public RalraDor dtv { get; set; }
        public dtovWindow()
        {
        }
    }
}
