/*
 * Part of a WPF panel that exposes its tree and editor controls as public properties. It builds a
 * styled tree whose mouse handler first commits any pending text edit. It also offers a static
 * check that splits property names into a fixed listed set and all others.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Runtime.CompilerServices;

namespace RalraDor
{
	public partial class DTOTreePanel : Grid, INotifyPropertyChanged
	{

		private int recentPropIndex;

		public TextBlock TXPath;

		public RalraDorTree Tree { get; set; }


		public dtovButton cmClassName { get; set; }

		public dtovTextBox txClassName { get; set; }

		public dtovButton CMAddControl { get; set; }

		public dtovButton CMRemoveControl { get; set; }

		public dtovTextBox txCreateLayoutMethodName { get; set; }

		public dtovTextBox txDesignHeight { get; set; }

		public dtovTextBox txDesignWidth { get; set; }

		public Grid TopGrid { get; set; }

		public StackPanel SPTopButtons { get; set; }


		/// <summary>
		/// The getter returns null when nothing is selected or the selected item is not a
		/// RalraDorControl. The setter marks the given control as selected, leaving it to the
		/// control to update the tree's selection.
		/// </summary>
		public RalraDorControl SelectedItem
		{
			get
			{
				return Tree.SelectedItem as RalraDorControl;
			}
			set
			{
				
				value.IsSelected = true;
			}
		}

		public virtual void CreateVisualTree()
		{
			Tree = new RalraDorTree();
			Tree.Margin = new Thickness(0, 0, 0, 100);
			Tree.VerticalContentAlignment = VerticalAlignment.Top;
			Tree.BorderBrush = new SolidColorBrush(Colors.Transparent);
			Tree.BorderThickness = new Thickness(0);
			// The preview event fires before the tree processes the click, so the focused
			// TextBox's text is written to its source before the selection changes. UpdateSource
			// writes the text whatever trigger the binding uses.
			Tree.PreviewMouseDown += (s, e) =>
			{
				var focusedControl = Keyboard.FocusedElement;
				if (focusedControl is TextBox textControl)
				{
					BindingExpression bindingExpression = textControl.GetBindingExpression(TextBox.TextProperty);

					if (bindingExpression != null)
					{
						bindingExpression.UpdateSource();
					}
				}
			};
		}



		public static bool PropertyNotDefault(object Control, string dpName)
		{
			// The names are compared case-sensitively. Source and Stretch count only on an Image,
			// and Orientation only on a StackPanel. For example, a StackPanel with "Orientation"
			// returns false, while a Button with "Orientation" returns true.
			if (dpName == "Background" || dpName == "BorderBrush" || dpName == "BorderThickness" || dpName == "Content" || dpName == "Enabled" ||
				dpName == "FontBold" || dpName == "FontName" || dpName == "FontItalic" || dpName == "FontSize" || dpName == "FontUnderline" ||
				dpName == "Foreground" || dpName == "Header" || dpName == "Height" || dpName == "HorizontalAlignment" ||
				dpName == "HorizontalContentAlignment" || (Control is Image && (dpName == "Source" || dpName == "Stretch")) || dpName == "Invisible" ||
				dpName == "Margin" || dpName == "Padding" || dpName == "MaxHeight" || dpName == "MaxWidth" || dpName == "MinHeight" ||
				dpName == "MinWidth" || (Control is StackPanel && dpName == "Orientation") || dpName == "Stroke" || dpName == "StrokeThickness" ||
				dpName == "Text" || dpName == "ToolTip" || dpName == "VerticalAlignment" || dpName == "Width" || dpName == "Grid.Column" || dpName == "Grid.ColumnSpan" ||
					dpName == "Grid.Row" || dpName == "Grid.RowSpan" || dpName == "VisualTreeLocation")
			{
				return false;
			}
			else
			{
				return true;
			}
		}
	}
}
