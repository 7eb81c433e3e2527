/*
 * Builds the content of a dialog for picking a WPF element type. A tree lists built-in controls
 * under one folder node, followed by nodes added by AddOthersToControlList, by the optional
 * AddOthersToControlListFunc delegate and by assemblies the user adds at run time. Each leaf
 * TypeItem carries the Type to create and each added assembly folder carries its DTOAssembly, so
 * callers read the chosen Type from TV.SelectedItem. The buttons and double-click close the
 * hosting Window. Choosing a type sets DialogResult to true, while Inherit and Open set
 * DoSelectClass or DoOpenClass instead so the caller can tell the outcomes apart.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace RalraDor
{
	public partial class RalraDor : Grid
	{
		public partial class SelectControlTypeGrid : Grid
		{
			/// <summary>
			/// Sits in row 0 by default, the star-sized row that takes whatever height the 30-pixel
			/// button row leaves.
			/// </summary>
			public TreeView TV = new TreeView() { Margin = new Thickness(3) };
			public Button CMAddAssembly = new dtovButton() { Width = 122, Margin = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left };
			public Button CMAdd = new dtovButton() { Content = "Add", Width = 70 };
			public Button CMClass = new dtovButton() { Content = "Inherit ...", Width = 150, Margin = new Thickness(30, 0, 0, 0) };
			public Button CMOpen = new dtovButton() { Content = "Open ...", Width = 100, Margin = new Thickness(30, 0, 0, 0) };
			public Button CMCancel = new dtovButton() { Content = "Cancel", Width = 70, Margin = new Thickness(30, 0, 0, 0) };
			public StackPanel SPButtons = new StackPanel() { Margin = new Thickness(3), Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

			public SelectControlTypeGrid()
			{
				HorizontalAlignment = HorizontalAlignment.Stretch;
				VerticalAlignment = VerticalAlignment.Stretch;

				Children.Add(TV);

				TypeItem asm;

				// The built-in group passes a null assembly, so the duplicate check in
				// CMAddAssembly_Click skips it.
				asm = _AddAssemblyToTree("Common Controls:", null);
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/AdornerDecorator.png", "AdornerDecorator", typeof(AdornerDecorator));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Border.png", "Border", typeof(Border));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Button.png", "Button", typeof(Button));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Calendar.png", "Calendar", typeof(Calendar));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Canvas.png", "Canvas", typeof(Canvas));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/CheckBox.png", "CheckBox", typeof(CheckBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ComboBox.png", "ComboBox", typeof(ComboBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ContentControl.png", "ContentControl", typeof(ContentControl));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/DataGrid.png", "DataGrid", typeof(DataGrid));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/DatePicker.png", "DatePicker", typeof(DatePicker));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/DockPanel.png", "DockPanel", typeof(DockPanel));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/DocumentViewer.png", "DocumentViewer", typeof(DocumentViewer));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Ellipse.png", "Ellipse", typeof(Ellipse));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Expander.png", "Expander", typeof(Expander));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Frame.png", "Frame", typeof(Frame));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Grid.png", "Grid", typeof(Grid));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/GridSplitter.png", "GridSplitter", typeof(GridSplitter));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/GroupBox.png", "GroupBox", typeof(GroupBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Image.png", "Image", typeof(Image));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Label.png", "Label", typeof(Label));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ListBox.png", "ListBox", typeof(ListBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ListView.png", "ListView", typeof(ListView));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/MediaElement.png", "MediaElement", typeof(MediaElement));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Menu.png", "Menu", typeof(Menu));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/PasswordBox.png", "PasswordBox", typeof(PasswordBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ProgressBar.png", "ProgressBar", typeof(ProgressBar));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/RadioButton.png", "RadioButton", typeof(RadioButton));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Rectangle.png", "Rectangle", typeof(Rectangle));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/RichTextBox.png", "RichTextBox", typeof(RichTextBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ScrollViewer.png", "ScrollBar", typeof(System.Windows.Controls.Primitives.ScrollBar));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ScrollViewer.png", "ScrollViewer", typeof(ScrollViewer));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Separator.png", "Separator", typeof(Separator));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/Slider.png", "Slider", typeof(Slider));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/StackPanel.png", "StackPanel", typeof(StackPanel));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/StatusBar.png", "StatusBar", typeof(System.Windows.Controls.Primitives.StatusBar));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/TabControl.png", "TabControl", typeof(TabControl));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/TabItem.png", "TabItem", typeof(TabItem));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/TextBlock.png", "TextBlock", typeof(TextBlock));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/TextBox.png", "TextBox", typeof(TextBox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ToolBar.png", "ToolBar", typeof(ToolBar));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ToolBarPanel.png", "ToolBarPanel", typeof(System.Windows.Controls.Primitives.ToolBarPanel));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ToolBarTray.png", "ToolBarTray", typeof(ToolBarTray));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/TreeView.png", "TreeView", typeof(TreeView));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/ViewBox.png", "ViewBox", typeof(Viewbox));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/WebBrowser.png", "WebBrowser", typeof(WebBrowser));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/WindowsFormsHost.png", "WindowsFormsHost", typeof(System.Windows.Forms.Integration.WindowsFormsHost));
				_AddTypeToTree(asm, "pack://application:,,,/" + asmnm + ";component/Resources/WrapPanel.png", "Wrap Panel", typeof(WrapPanel));

				// Both hooks run after the built-in group, so anything they add appears below it;
				// the delegate is optional and is skipped when null.
				AddOthersToControlList(TV);
				if (AddOthersToControlListFunc != null)
					AddOthersToControlListFunc(TV);

				// Row 0 fills the remaining height, and row 1 is fixed at 30 pixels for the
				// buttons.
				RowDefinitions.Add(new RowDefinition());
				RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });

				StackPanel sp;
				Image img;

				sp = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				img = new Image() { Stretch = Stretch.None, Source = new BitmapImage(new Uri("pack://application:,,,/" + asmnm + ";component/Resources/Assembly16.png", UriKind.Absolute)), VerticalAlignment = VerticalAlignment.Center };
				RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
				sp.Children.Add(img);
				sp.Children.Add(new TextBlock() { Text = "Add Assembly ...", Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
				CMAddAssembly.Content = sp;
				Children.Add(CMAddAssembly);
				// Row 10 does not exist, and a Grid clamps the index to its last row, so this
				// button and SPButtons share the 30-pixel row, one aligned left and the other
				// right.
				SetRow(CMAddAssembly, 10);

				SPButtons.Children.Add(CMAdd);
				SPButtons.Children.Add(CMClass);
				SPButtons.Children.Add(CMOpen);
				SPButtons.Children.Add(CMCancel);

				Children.Add(SPButtons);
				SetRow(SPButtons, 10);

				// Every handler here casts Parent to Window, so this grid must be set directly as
				// a window's Content.
				CMCancel.Click += (s, a) =>
				{
					((Window)Parent).Close();
				};

				// Only a leaf with a Type counts as a choice, and folder nodes have a null type so
				// they are ignored; setting DialogResult requires the window to have been opened
				// with ShowDialog.
				CMAdd.Click += (s, a) =>
				{
					if (TV.SelectedItem == null)
						return;
					if (!(TV.SelectedItem is TypeItem))
						return;
					if (((TypeItem)TV.SelectedItem).type == null)
						return;
					((Window)Parent).DialogResult = true;
					((Window)Parent).Close();
				};

				// The flags are reset here and set only by their buttons, which close the window
				// without touching DialogResult, so a caller checks them when ShowDialog does not
				// return true.
				DoSelectClass = false;
				CMClass.Click += (s, a) =>
				{
					DoSelectClass = true;
					((Window)Parent).Close();
				};

				DoOpenClass = false;
				CMOpen.Click += (s, a) =>
				{
					DoOpenClass = true;
					((Window)Parent).Close();
				};

				// Double-click follows the same rules as Add, so double-clicking a folder selects
				// nothing here.
				TV.MouseDoubleClick += (s, a) =>
				{
					if (TV.SelectedItem == null)
						return;
					if (!(TV.SelectedItem is TypeItem))
						return;
					if (((TypeItem)TV.SelectedItem).type == null)
						return;
					((Window)Parent).DialogResult = true;
					((Window)Parent).Close();
				};

				CMAddAssembly.Click += CMAddAssembly_Click;
			}

			/// <summary>
			/// Adds one assembly as a new folder of its WPF element types. A null from
			/// dv.SelectAssembly ends the method, and an assembly whose FullName matches an
			/// existing folder's is rejected with a message.
			/// </summary>
			public virtual void CMAddAssembly_Click(object sender, RoutedEventArgs e)
			{
				DTOAssembly asm = dv.SelectAssembly("");

				if (asm == null)
					return;

				TypeItem asmti = null;

				foreach (TypeItem tx in TV.Items)
				{
                    if (tx.asm != null)
                    {
						if (tx.asm.assembly.FullName == asm.assembly.FullName)
						{
							MessageBox.Show("Assembly already in list!");
							return;
						}
					}
				}

				List<Type> clss = new List<Type>();

				// Each referenced assembly goes through RalraDorControl._loadAssembly before the
				// types of asm are inspected, because GetTypes and IsSubclassOf need base types
				// from those references to resolve.
				foreach (var ass in asm.assembly.GetReferencedAssemblies())
				{
					EnvDTE.DTE dte = (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));
					RalraDorControl._loadAssembly(ass.Name, ass.FullName, "", true, dte, dv);
				}

				// Keeps FrameworkElement subclasses that don't derive from Window. The folder node
				// is created on the first match only, so an assembly with no match adds nothing to
				// the tree and gets the message below.
				foreach (var tp in asm.assembly.GetTypes().AsEnumerable().OrderBy(o => o.Name))
				{
					if (tp.IsSubclassOf(typeof(FrameworkElement)) && !tp.IsSubclassOf(typeof(Window)))
					{
						if (asmti == null)
							asmti = _AddAssemblyToTree(asm.assembly.FullName, asm);

						clss.Add(tp);
					}
				}

				if (asmti == null)
				{
					MessageBox.Show("Assembly does not contain WPF classes!");
					return;
				}

				// Leaves are sorted again by FullName so that types group by namespace: Zeta.A and
				// Alpha.B, which sort as A then B by Name above, appear here as Alpha.B then
				// Zeta.A.
				foreach (var tp in clss.OrderBy(o => o.FullName))
				{
					_AddTypeToTree(asmti, "pack://application:,,,/" + asmnm + ";component/Resources/Control.png", tp.FullName, tp);
				}

				// Selecting the new folder and scrolling to it shows the user where the types were
				// added.
				asmti.IsSelected = true;
				asmti.BringIntoView();
			}

			/// <summary>
			/// list is an ItemsControl, so the same helper can add leaves under either the tree or
			/// a folder node; every leaf starts expanded.
			/// </summary>
			private void _AddTypeToTree(ItemsControl list, string url, string text, Type type)
			{
				TypeItem tiasm = new TypeItem(url, text);
				tiasm.type = type;
				list.Items.Add(tiasm);
				tiasm.IsExpanded = true;
			}

			/// <summary>
			/// Folders always go at the root of TV, and asm stays null for the built-in group.
			/// </summary>
			private TypeItem _AddAssemblyToTree(string text, DTOAssembly asm)
			{
				TypeItem tiasm = new TypeItem("pack://application:,,,/" + asmnm + ";component/Resources/Folder16.png", text);
				TV.Items.Add(tiasm);
				tiasm.IsExpanded = true;
				tiasm.asm = asm;
				return tiasm;
			}
			/// <summary>
			/// One tree node with an icon and a caption; type is set only on leaves and asm only on
			/// added assembly folders.
			/// </summary>
			public class TypeItem : TreeViewItem
			{
				public StackPanel sp = new StackPanel() { Orientation = Orientation.Horizontal };
				public Image img = new Image() { Stretch = System.Windows.Media.Stretch.None };
				public TextBlock txt = new TextBlock() { Margin = new Thickness(3, 0, 0, 0) };

				public Type type;

				public DTOAssembly asm;
				public TypeItem(string url, string text)
				{
					img.Source = new BitmapImage(new Uri(url, UriKind.Absolute));
					txt.Text = text;
					sp.Children.Add(img);
					sp.Children.Add(txt);
					Header = sp;

					// NearestNeighbor scaling keeps the small icons sharp instead of blurred when
					// WPF has to scale them.
					RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
				}
			}
		}
	}
}
