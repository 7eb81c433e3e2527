/*
 * Subclasses TreeView without adding behaviour; the constructor only calls the base constructor.
 */
using System.Windows.Controls;

namespace RalraDor
{
    public class RalraDorTree : TreeView
    {
        public RalraDorTree() : base()
        {
        }
    }
}
