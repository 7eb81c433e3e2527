using Community.VisualStudio.Toolkit;
using EnvDTE;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using System.Windows;
using System.Windows.Controls;

namespace RalraDor
{
	public partial class RalraDor : Grid
	{
	}
}
