/*
 * Builds the property editor shown under this panel. It is one vertical StackPanel of labelled
 * rows, wrapped in a ScrollViewer that goes into row 2 of this Grid. Each editor is bound with
 * Source = this, either to a property of the panel itself or to a path that starts at SelectedItem
 * and often runs through SelectedItem.Control. Typed values flow back through those bindings. The
 * "..." and "Add" buttons instead call brush, color, font, file and grid-definition helpers, write
 * the result, raise NotifyPropertyChanged so the bound swatches re-read, and set HasChanges on the
 * nearest RalraDor ancestor found with GetParentOfType. Rows kept in fields (SPName, SPBorder,
 * SPGridColumns and the like) stay reachable by the rest of the partial class; rows held only in
 * locals live on only through their bindings and handlers.
 */
using TalnoRia;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace RalraDor
{
	public partial class DTOTreePanel : Grid, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Rows appear top to bottom in the order they are added to Properties, so moving a region
		/// moves its row. Every call replaces Properties with a new StackPanel and adds another
		/// ScrollViewer to this Grid's Children. Because the method is virtual, a derived panel can
		/// replace the whole layout.
		/// </summary>
		public virtual void CreatePropertiesPanel()
		{
			// Every row below is appended to this new instance, and the ScrollViewer at the end
			// shows this instance. A panel held in Properties before the call is no longer the one
			// assigned to the viewer.
			Properties = new StackPanel();

			#region Name
			// The first group of rows, from Name through the namespace alias, uses SPDTOProperty
			// containers; the rest use SPProperty. Each container is given the property name as a
			// string key.
			SPName = new SPDTOProperty("Name");
			NameLabel = new Label
			{
				Content = "Name",
				Width = 40,
				VerticalAlignment = VerticalAlignment.Center,
				Padding = new Thickness(0),
			};
			SPName.Children.Add(NameLabel);
			dtovTextBox txName;
			SPName.Children.Add(txName = new dtovTextBox { Width = 177 });
			Properties.Children.Add(SPName);
			// This binds to the panel's CtrName property rather than to a SelectedItem path, so
			// the panel's own getter and setter stand between the box and the item. With
			// LostFocus, typing changes nothing until the box loses focus.
			txName.SetBinding(TextBox.TextProperty,
				new Binding("CtrName")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Name

			#region ID
			var SPID = new SPDTOProperty("ID");
			var lbID = new Label
			{
				Content = "ID",
				Width = 40,
				VerticalAlignment = VerticalAlignment.Center,
				Padding = new Thickness(0),
			};
			SPID.Children.Add(lbID);
			dtovTextBox txID;
			// The box is disabled, so the ID is display only. When SelectedItem is null the path
			// cannot resolve and the box shows the default empty text.
			SPID.Children.Add(txID = new dtovTextBox { IsEnabled=false, Width = 230 });
			Properties.Children.Add(SPID);
			txID.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.CID")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion ID

			#region Class
			// The Class block is vertical: a grey "Parent:" header strip, then four rows indented
			// 10 from the left. Those rows show SelectedItem.Class, ClassLibrary, ClassID and
			// MemberOfName.
			SPClass = new SPDTOProperty("Class") { Orientation = Orientation.Vertical,  Background = ControlSetBG, Margin = new Thickness(0, 7, 0, 7) };
			var SPClassName = new StackPanel { Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 233, 233, 233)), HorizontalAlignment = HorizontalAlignment.Stretch };
			SPClassName.Children.Add(new Label { Content = "Parent:", Padding = new Thickness(1) });
			SPClass.Children.Add(SPClassName);


			var SPClassClass = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
			SPClassClass.Children.Add(new System.Windows.Controls.TextBlock { Text = "Class:", Width = 70 });
			var txClass = new System.Windows.Controls.TextBlock();
			// TextBlock.Text binds one way by default, so the four Class rows only display values
			// and never write back to SelectedItem.
			txClass.SetBinding(TextBlock.TextProperty,
				new Binding("SelectedItem.Class")
				{
					Source = this,
				});
			SPClassClass.Children.Add(txClass);
			SPClass.Children.Add(SPClassClass);

			var SPClassLibrary = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
			SPClassLibrary.Children.Add(new System.Windows.Controls.TextBlock { Text = "Library:", Width = 70 });
			var txAssembly = new System.Windows.Controls.TextBlock();
			txAssembly.SetBinding(TextBlock.TextProperty,
				new Binding("SelectedItem.ClassLibrary")
				{
					Source = this,
				});
			SPClassLibrary.Children.Add(txAssembly);
			SPClass.Children.Add(SPClassLibrary);

			var SPClassID = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
			SPClassID.Children.Add(new System.Windows.Controls.TextBlock { Text = "ID:", Width = 70, Margin = new Thickness(0, 0, 0, 2) });
			var txClassID = new System.Windows.Controls.TextBlock();
			txClassID.SetBinding(TextBlock.TextProperty,
				new Binding("SelectedItem.ClassID")
				{
					Source = this,
				});
			SPClassID.Children.Add(txClassID);
			SPClass.Children.Add(SPClassID);

			var SPClassMemberOf = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
			SPClassMemberOf.Children.Add(new System.Windows.Controls.TextBlock { Text = "Member Of:", Width = 70, Margin = new Thickness(0, 0, 0, 2) });
			var txMemberOf = new System.Windows.Controls.TextBlock();
			txMemberOf.SetBinding(TextBlock.TextProperty,
				new Binding("SelectedItem.MemberOfName")
				{
					Source = this,
				});
			SPClassMemberOf.Children.Add(txMemberOf);
			SPClass.Children.Add(SPClassMemberOf);

			Properties.Children.Add(SPClass);
			#endregion Class

			#region WPFClass
			// These three WPF class rows bind to properties of the panel, not of SelectedItem.
			// Their dtovTextBlock targets are one way, so the rows are read only.
			var SPWPFClass = new SPDTOProperty("WPFClassFullName");

			var lbWPFClass = new Label
			{
				Content = "WPF Class:",
				Width = 80,
				VerticalAlignment = VerticalAlignment.Center,
				Padding = new Thickness(0),
			};
			SPWPFClass.Children.Add(lbWPFClass);
			dtovTextBlock tbWPFClass;
			SPWPFClass.Children.Add(tbWPFClass = new dtovTextBlock());
			Properties.Children.Add(SPWPFClass);
			tbWPFClass.SetBinding(TextBlock.TextProperty,
				new Binding("WPFClassFullName")
				{
					Source = this,
				});
			#endregion WPFClass

			#region WPFClassAssembly
			var SPWPFClassAssembly = new SPDTOProperty("WPFClassAssembly");

			var lbWPFClassAssembly = new Label
			{
				Content = "Assembly:",
				Width = 80,
				VerticalAlignment = VerticalAlignment.Center,
				Padding = new Thickness(0),
			};
			SPWPFClassAssembly.Children.Add(lbWPFClassAssembly);
			dtovTextBlock tbWPFClassAssembly;
			SPWPFClassAssembly.Children.Add(tbWPFClassAssembly = new dtovTextBlock());
			Properties.Children.Add(SPWPFClassAssembly);
			tbWPFClassAssembly.SetBinding(TextBlock.TextProperty,
				new Binding("WPFClassAssembly")
				{
					Source = this,
				});
			#endregion WPFClassAssembly

			#region WPFClassAssemblyFile
			// The bottom margin of 7 separates the three WPF class rows from the checkbox row that
			// follows.
			var SPWPFClassAssemblyFile = new SPDTOProperty("WPFClassAssemblyFile") { Margin = new Thickness(0, 0, 0, 7) };

			var lbWPFClassAssemblyFile = new Label
			{
				Content = "Assembly file:",
				Width = 80,
				VerticalAlignment = VerticalAlignment.Center,
				Padding = new Thickness(0),
			};
			SPWPFClassAssemblyFile.Children.Add(lbWPFClassAssemblyFile);
			dtovTextBlock tbWPFClassAssemblyFile;
			SPWPFClassAssemblyFile.Children.Add(tbWPFClassAssemblyFile = new dtovTextBlock());
			Properties.Children.Add(SPWPFClassAssemblyFile);
			tbWPFClassAssemblyFile.SetBinding(TextBlock.TextProperty,
				new Binding("WPFClassAssemblyFile")
				{
					Source = this,
				});
			#endregion WPFClassAssemblyFile

			#region AddPathToName
			SPAddPathToName = new SPDTOProperty("AddPathToName") { Margin = new Thickness(5, 0, 0, 0) };
			dtovCheckBox ckAddPathToName;
			SPAddPathToName.Children.Add(ckAddPathToName = new dtovCheckBox { Content = "Add Path to Name" });
			Properties.Children.Add(SPAddPathToName);
			// IsChecked binds two way and by default updates on each change, so a click writes
			// SelectedItem.AddPathToName at once, without waiting for a focus change.
			ckAddPathToName.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.AddPathToName")
				{
					Source = this,
				});
			#endregion AddPathToName
			#region Namespace alias
			// The label is added first and the box second, so the label sits left of the box. The
			// box writes SelectedItem.NameSpaceAlias when it loses focus.
			SPNameSpaceAlias = new SPDTOProperty("NameSpaceAlias") { Margin = new Thickness(5, 0, 0, 0) };
			var nstx = new dtovTextBox { Width = 177 };
			SPNameSpaceAlias.Children.Add(new Label { Content = "Namespace alias" });
			SPNameSpaceAlias.Children.Add(nstx);
			Properties.Children.Add(SPNameSpaceAlias);
			nstx.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.NameSpaceAlias")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Namespace alias

			#region View code
			var bt = new dtovButton { Content = "View code ...", Margin = new Thickness(2), Width = 133, HorizontalAlignment = HorizontalAlignment.Left };
			bt.Click += (s, a) =>
			{
				// The RalraDor ancestor is looked up on each click, not cached. If the panel is
				// not inside one, the click does nothing; otherwise the current SelectedItem,
				// which may be null, is handed to ViewCode.
				var dto = RalraDor.GetParentOfType<RalraDor>(this);
				dto?.ViewCode(SelectedItem);
			};
			Properties.Children.Add(bt);
			#endregion View code

			#region Separator
			// The separator is a 10-unit-high strip filled with a vertical gradient. It has no
			// binding or handler and only divides the upper block from the property rows.
			var grSep = new System.Windows.Controls.Grid
			{
				Height = 10,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Margin = new Thickness(3),
			};

			// Define the gradient brush
			var gradientBrush = new System.Windows.Media.LinearGradientBrush();
			gradientBrush.StartPoint = new System.Windows.Point(0.5, 0); // Start from the top
			gradientBrush.EndPoint = new System.Windows.Point(0.5, 1); // End at the bottom

			// Add gradient stops to create the shadow and lighting effect
			gradientBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 133, 133, 133), 0.0)); // Dark gray for the shadow
			gradientBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 77, 133, 133), 0.3));
			gradientBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 1.0));     // White as the end color

			grSep.Background = gradientBrush;
			Properties.Children.Add(grSep);
			#endregion Separator

			#region Background
			// The Background row shows a 50 by 20 swatch whose Fill is bound one way to the
			// panel's BackGround. The swatch changes only when BackGround is reassigned and change
			// notification is raised.
			SPBackGround = new SPProperty("Background");
			SPBackGround.Children.Add(new Label { Width = 177, Content = "Background" });

			var SPBackGroundRect = new System.Windows.Shapes.Rectangle
			{
				Width = 50,
				Height = 20,
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 0,
			};
			SPBackGroundRect.SetBinding(System.Windows.Shapes.Rectangle.FillProperty,
				new Binding("BackGround")
				{
					Source = this
				});
			SPBackGround.Children.Add(SPBackGroundRect);
			var bg = new dtovButton { Content = "...", Width = 20 };
			SPBackGround.Children.Add(bg);
			bg.Click += (s, a) =>
			{
				// The DTOBrush gets three values: the current brush; the AbsoluteUri text of its
				// image, but only if it is an ImageBrush over a BitmapImage with an absolute
				// UriSource, otherwise ""; and the stored "Background_ImagePathInAssembly"
				// metadata if SelectedItem has that key, otherwise "". A relative or missing
				// UriSource therefore passes "" as the second value. The swatch is passed too.
				var brsh = DTOBrushes.EditBrush(new DTOBrush(BackGround, BackGround is ImageBrush && ((ImageBrush)BackGround).ImageSource is BitmapImage && ((BitmapImage)((ImageBrush)BackGround).ImageSource).UriSource?.IsAbsoluteUri == true ? ((BitmapImage)((ImageBrush)BackGround).ImageSource).UriSource.AbsoluteUri : "", SelectedItem != null && SelectedItem.PropertiesMetaData.ContainsKey("Background_ImagePathInAssembly") ? SelectedItem.PropertiesMetaData["Background_ImagePathInAssembly"].ToString() : ""), SPBackGroundRect);
				// A null result from EditBrush leaves the brush, the metadata and HasChanges
				// untouched.
				if (brsh != null)
				{
					BackGround = brsh.brush;
					// EditBrushImagePathInAssembly is read from DTOBrushes after EditBrush
					// returns, so it reflects that edit session. This line must follow the
					// EditBrush call.
					SelectedItem.PropertiesMetaData["Background_ImagePathInAssembly"] = DTOBrushes.EditBrushImagePathInAssembly;
					// Raising the change for BackGround makes the swatch's Fill binding re-read
					// the new brush.
					NotifyPropertyChanged("BackGround");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};
			Properties.Children.Add(SPBackGround);
			#endregion Background

			#region Border
			SPBorder = new SPProperty("BorderBrush");
			SPBorder.Children.Add(new Label { Width = 177, Content = "Border Brush" });

			// Unlike the Background swatch, this swatch binds Stroke with a thickness of 3, so the
			// border brush shows as an outline around a transparent centre.
			var SPBorderRect = new System.Windows.Shapes.Rectangle
			{
				Width = 50,
				Height = 20,
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 3
			};
			SPBorderRect.SetBinding(System.Windows.Shapes.Rectangle.StrokeProperty,
					new Binding("BorderBrush")
					{
						Source = this
					});
			SPBorder.Children.Add(SPBorderRect);
			var border = new dtovButton { Content = "...", Width = 20 };
			SPBorder.Children.Add(border);
			border.Click += (s, a) =>
			{
				// This follows the Background handler step by step, with BorderBrush as the brush
				// and "BorderBrush_ImagePathInAssembly" as the metadata key. The key is the
				// property name plus the same suffix, so Background, BorderBrush, Foreground and
				// Stroke each keep their own stored path.
				var brsh = DTOBrushes.EditBrush(new DTOBrush(BorderBrush, BorderBrush is ImageBrush && ((ImageBrush)BorderBrush).ImageSource is BitmapImage && ((BitmapImage)((ImageBrush)BorderBrush).ImageSource).UriSource?.IsAbsoluteUri == true ? ((BitmapImage)((ImageBrush)BorderBrush).ImageSource).UriSource.AbsoluteUri : "", SelectedItem != null && SelectedItem.PropertiesMetaData.ContainsKey("BorderBrush_ImagePathInAssembly") ? SelectedItem.PropertiesMetaData["BorderBrush_ImagePathInAssembly"].ToString() : ""), SPBorderRect);
				if (brsh != null)
				{
					BorderBrush = brsh.brush;
					SelectedItem.PropertiesMetaData["BorderBrush_ImagePathInAssembly"] = DTOBrushes.EditBrushImagePathInAssembly;
					NotifyPropertyChanged("BorderBrush");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};
			Properties.Children.Add(SPBorder);
			#endregion Border

			#region BorderThickness
			// Unlike the single-value rows, this one labels itself through its ckSet member
			// instead of a Label child. The four side boxes sit in a nested vertical StackPanel.
			SPBorderThickness = new SPProperty("BorderThickness") { Background = ControlSetBG };
			// The label is a wrapping TextBlock, not a plain string, so "Border width:" can break
			// onto two lines inside the 75-unit width of ckSet.
			SPBorderThickness.ckSet.Content = new TextBlock { Text = "Border width:", TextWrapping = TextWrapping.Wrap };
			SPBorderThickness.ckSet.Width = 75;
			var spBW = new StackPanel();
			SPBorderThickness.Children.Add(spBW);

			var spBWL = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spBWL.Children.Add(new Label { Content = "Left", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txBorderLeft;
			spBWL.Children.Add(txBorderLeft = new dtovTextBox { Width = 30 });
			spBW.Children.Add(spBWL);
			// Each side binds to its own panel property (BorderLeft, BorderTop, BorderRight,
			// BorderBottom), so an edit to one side writes only that value when its box loses
			// focus.
			txBorderLeft.SetBinding(TextBox.TextProperty,
				new Binding("BorderLeft")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spBWT = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spBWT.Children.Add(new Label { Content = "Top", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txBorderTop;
			spBWT.Children.Add(txBorderTop = new dtovTextBox { Width = 30 });
			spBW.Children.Add(spBWT);
			txBorderTop.SetBinding(TextBox.TextProperty,
				new Binding("BorderTop")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spBWR = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spBWR.Children.Add(new Label { Content = "Right", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txBorderRight;
			spBWR.Children.Add(txBorderRight = new dtovTextBox { Width = 30 });
			spBW.Children.Add(spBWR);
			txBorderRight.SetBinding(TextBox.TextProperty,
				new Binding("BorderRight")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spBWB = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spBWB.Children.Add(new Label { Content = "Bottom", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txBorderBottom;
			spBWB.Children.Add(txBorderBottom = new dtovTextBox { Width = 30 });
			spBW.Children.Add(spBWB);
			txBorderBottom.SetBinding(TextBox.TextProperty,
				new Binding("BorderBottom")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			// The same four-box layout is repeated below for Margin and Padding, each with its own
			// side properties on the panel.
			Properties.Children.Add(SPBorderThickness);
			#endregion BorderThickness

			#region Content
			SPContent = new SPProperty("Content");
			var lbContent = new Label
			{
				Content = "Content",
				Width = 177,
				VerticalAlignment = VerticalAlignment.Center,
			};
			SPContent.Children.Add(lbContent);
			dtovTextBox txContent;
			SPContent.Children.Add(txContent = new dtovTextBox { Width = 177 });
			Properties.Children.Add(SPContent);
			// Content, and further down Header, Text and ToolTip, bind to panel properties named
			// with a Ctr prefix rather than to SelectedItem.Control. The panel's code decides how
			// each value reaches the control.
			txContent.SetBinding(TextBox.TextProperty,
				new Binding("CtrContent")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Content

			#region Enabled
			var SPEnabled = new SPProperty("Enabled");
			dtovCheckBox ckEnabled;
			SPEnabled.Children.Add(ckEnabled = new dtovCheckBox { Content = "Enabled" });
			Properties.Children.Add(SPEnabled);
			// This binds straight to the control's IsEnabled, so a click enables or disables the
			// edited control itself.
			ckEnabled.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.Control.IsEnabled")
				{
					Source = this
				});
			#endregion Enabled

			#region FontBold
			SPFontBold = new SPProperty("FontBold") { Margin = new Thickness(0, 3, 0, 3) };
			dtovCheckBox ckFontBold;
			SPFontBold.Children.Add(ckFontBold = new dtovCheckBox { Content = "Font Bold" });
			Properties.Children.Add(SPFontBold);
			// FontWeight is not a bool, so FontWeightToBoldConverter turns it into the checkbox
			// state and back.
			ckFontBold.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.Control.FontWeight")
				{
					Source = this,
					Converter = new FontWeightToBoldConverter()
				});
			#endregion FontBold

			#region FontName
			SPFontName = new SPProperty("FontName") { Margin = new Thickness(0, 3, 0, 3) };
			SPFontName.Children.Add(new Label { Width = 177, Content = "Font Name" });
			var tbFontName = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			// The font name is shown in a TextBlock and cannot be typed. The "..." button beside
			// it is the only way to change it.
			tbFontName.SetBinding(TextBlock.TextProperty,
				new Binding("SelectedItem.Control.FontFamily.Source")
				{
					Source = this
				});
			SPFontName.Children.Add(tbFontName);
			var bf = new dtovButton { Content = "...", Width = 20, Margin = new Thickness(5, 0, 0, 0) };
			SPFontName.Children.Add(bf);
			Properties.Children.Add(SPFontName);
			bf.Click += (s, a) =>
			{
				var dlg = new System.Windows.Forms.FontDialog();
				// Any result other than OK, such as a cancelled dialog, returns before the control
				// is touched.
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
				// Reflection is used because the edited control is only known at run time. If its
				// type has no public FontFamily property, GetProperty returns null and the click
				// has no effect.
				System.Reflection.PropertyInfo FontFamilyInfo = SelectedItem.Control.GetType().GetProperty("FontFamily");
				if (FontFamilyInfo != null)
				{
					// Only the family name from the dialog's WinForms Font is carried over, as a
					// new WPF FontFamily; the dialog's size and style are not applied here.
					FontFamilyInfo.SetValue(SelectedItem.Control, new FontFamily(dlg.Font.FontFamily.Name));
					// Raising the change for SelectedItem re-evaluates every binding whose path
					// starts with SelectedItem, including the font name TextBlock above.
					NotifyPropertyChanged("SelectedItem");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};


			#endregion FontName

			#region FontItalic
			SPFontItalic = new SPProperty("FontItalic") { Margin = new Thickness(0, 3, 0, 3) };
			dtovCheckBox ckFontItalic;
			SPFontItalic.Children.Add(ckFontItalic = new dtovCheckBox { Content = "Font Italic" });
			Properties.Children.Add(SPFontItalic);
			// FontStyle is not a bool, so FontStyleToItalicConverter turns it into the checkbox
			// state and back. The underline checkbox below does the same for TextDecorations.
			ckFontItalic.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.Control.FontStyle")
				{
					Source = this,
					Converter = new FontStyleToItalicConverter()
				});
			#endregion FontItalic

			#region FontSize
			SPFontSize = new SPProperty("FontSize") { Margin = new Thickness(0, 3, 0, 3) };
			SPFontSize.Children.Add(new Label { Width = 177, Content = "Font Size" });
			dtovTextBox txFontSize;
			SPFontSize.Children.Add(txFontSize = new dtovTextBox { Width = 33 });
			Properties.Children.Add(SPFontSize);
			// The text is converted to the control's double FontSize when the box loses focus. If
			// the text cannot be converted, the control's value is not updated.
			txFontSize.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.Control.FontSize")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion FontSize

			#region FontUnderline
			SPFontUnderline = new SPProperty("FontUnderline") { Margin = new Thickness(0, 3, 0, 3) };
			dtovCheckBox ckFontUnderline;
			SPFontUnderline.Children.Add(ckFontUnderline = new dtovCheckBox { Content = "Font Underline" });
			Properties.Children.Add(SPFontUnderline);
			ckFontUnderline.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.Control.TextDecorations")
				{
					Source = this,
					Converter = new TextDecorationToUnderlineConverter()
				});
			#endregion FontUnderline

			#region Foreground
			SPForeground = new SPProperty("Foreground");
			SPForeground.Children.Add(new Label { Width = 177, Content = "Foreground" });

			var SPForeGroundRect = new System.Windows.Shapes.Rectangle
			{
				Width = 50,
				Height = 20,
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 3
			};
			SPForeGroundRect.SetBinding(System.Windows.Shapes.Rectangle.StrokeProperty,
				new Binding("ForeGround")
				{
					Source = this
				});
			SPForeground.Children.Add(SPForeGroundRect);
			var bfgr = new dtovButton { Content = "...", Width = 20 };
			SPForeground.Children.Add(bfgr);
			bfgr.Click += (s, a) =>
			{
				var brsh = DTOBrushes.EditBrush(new DTOBrush(ForeGround, ForeGround is ImageBrush && ((ImageBrush)ForeGround).ImageSource is BitmapImage && ((BitmapImage)((ImageBrush)ForeGround).ImageSource).UriSource?.IsAbsoluteUri == true ? ((BitmapImage)((ImageBrush)ForeGround).ImageSource).UriSource.AbsoluteUri : "", SelectedItem != null && SelectedItem.PropertiesMetaData.ContainsKey("Foreground_ImagePathInAssembly") ? SelectedItem.PropertiesMetaData["Foreground_ImagePathInAssembly"].ToString() : ""), SPForeGroundRect);
				if (brsh != null)
				{
					ForeGround = brsh.brush;
					SelectedItem.PropertiesMetaData["Foreground_ImagePathInAssembly"] = DTOBrushes.EditBrushImagePathInAssembly;
					NotifyPropertyChanged("ForeGround");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};
			Properties.Children.Add(SPForeground);
			#endregion Foreground

			#region Header
			SPHeader = new SPProperty("Header");
			var lbHeader = new Label
			{
				Content = "Header",
				Width = 177,
				VerticalAlignment = VerticalAlignment.Center,
			};
			SPHeader.Children.Add(lbHeader);
			dtovTextBox txHeader;
			SPHeader.Children.Add(txHeader = new dtovTextBox { Width = 177 });
			Properties.Children.Add(SPHeader);
			txHeader.SetBinding(TextBox.TextProperty,
				new Binding("CtrHeader")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Header

			#region Height
			SPHeight = new SPProperty("Height");
			SPHeight.Children.Add(new Label { Width = 177, Content = "Height" });
			dtovTextBox txHeight;
			SPHeight.Children.Add(txHeight = new dtovTextBox { Width = 33 });
			// The Height binding gets an AreaUpdate rule at ValidationStep.UpdatedValue, which WPF
			// runs after the new value has been written to the control. The rule therefore sees
			// the updated Height. Width at the end of the panel is bound the same way.
			var heightBinding = new Binding(@"SelectedItem.Control.Height")
			{
				Source = this,
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
			};
			heightBinding.ValidationRules.Add(new AreaUpdate { ValidationStep = ValidationStep.UpdatedValue });
			txHeight.SetBinding(TextBox.TextProperty,
				heightBinding);
			// NaN is WPF's value for an unset, auto-sized Height, which a user cannot type in as a
			// number here.
			var btSH = new dtovButton { Content = "Set NaN" };
			btSH.Click += (s, a) =>
			{
				SelectedItem.Control.Height = double.NaN;
				// UpdateTarget makes the box re-read Height at once so it shows NaN. The
				// null-conditional skips this if the box has no binding.
				txHeight.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
				var dt = RalraDor.GetParentOfType<RalraDor>(this);
				if (dt != null) dt.HasChanges = true;
			};
			SPHeight.Children.Add(btSH);
			Properties.Children.Add(SPHeight);
			#endregion Height

			#region HorizontalAlignment
			var SPHAlignment = new SPProperty("HorizontalAlignment") { Orientation = Orientation.Horizontal };
			SPHAlignment.Children.Add(new Label { Content = "Horizontal alignment", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmHA;
			SPHAlignment.Children.Add(cmHA = new dtovComboBox { Width = 77 });
			// The items are in alphabetical order: Center, Left, Right, Stretch. The
			// HorizontalAlignment enum declares Left, Center, Right, Stretch, so
			// HAlignmentToIntConverter must map by this list's index, not by the enum's numeric
			// value.
			cmHA.Items.Add("Center");
			cmHA.Items.Add("Left");
			cmHA.Items.Add("Right");
			cmHA.Items.Add("Stretch");
			Properties.Children.Add(SPHAlignment);
			// SelectedIndex binds two way by default, so the explicit TwoWay here acts the same as
			// the default on the content-alignment combo below.
			cmHA.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
				new Binding("HAlignment")
				{
					Source = this,
					Converter = new HAlignmentToIntConverter(),
					Mode = BindingMode.TwoWay,
				});
			#endregion HorizontalAlignment

			#region HorizontalContentAlignment
			SPHCAlignment = new SPProperty("HorizontalContentAlignment") { Orientation = Orientation.Horizontal };
			SPHCAlignment.Children.Add(new Label { Content = "Horiz.cont alignment", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmHCA;
			SPHCAlignment.Children.Add(cmHCA = new dtovComboBox { Width = 77 });
			// The list order is the same as the horizontal alignment combo above, so the same
			// HAlignmentToIntConverter maps indexes for HCAlignment.
			cmHCA.Items.Add("Center");
			cmHCA.Items.Add("Left");
			cmHCA.Items.Add("Right");
			cmHCA.Items.Add("Stretch");
			Properties.Children.Add(SPHCAlignment);
			cmHCA.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
				new Binding("HCAlignment")
				{
					Source = this,
					Converter = new HAlignmentToIntConverter()
				});
			#endregion HorizontalContentAlignment

			#region Grid.Column
			var SPGridColumn = new SPProperty("Grid.Column") { Orientation = Orientation.Horizontal };
			SPGridColumn.Children.Add(new Label { Content = "Grid Column", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txGridColumn;
			SPGridColumn.Children.Add(txGridColumn = new dtovTextBox { Width = 30 });
			Properties.Children.Add(SPGridColumn);
			// Grid.Column, Grid.ColumnSpan, Grid.Row and Grid.RowSpan bind to panel properties
			// (GridColumn and so on) rather than to attached properties on the control.
			txGridColumn.SetBinding(TextBox.TextProperty,
				new Binding("GridColumn")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Grid.Column

			#region Grid.ColumnSpan
			var SPGridColumnSpan = new SPProperty("Grid.ColumnSpan") { Orientation = Orientation.Horizontal };
			SPGridColumnSpan.Children.Add(new Label { Content = "Grid Column Span", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txGridColumnSpan;
			SPGridColumnSpan.Children.Add(txGridColumnSpan = new dtovTextBox { Width = 30 });
			Properties.Children.Add(SPGridColumnSpan);
			txGridColumnSpan.SetBinding(TextBox.TextProperty,
				new Binding("GridColumnSpan")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Grid.ColumnSpan

			#region GridColumns
			// The column editor keeps its container, its list panel and its header row in fields.
			// The header row, with its label and Add button, is the first child of SPGridColumns.
			SPGridColumnsSet = new SPProperty("ColumnDefinitions") { Background = ControlSetBG };
			SPGridColumns = new StackPanel();
			SPGridColumnsSet.Children.Add(SPGridColumns);
			SPGridColumnsButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			SPGridColumnsButtons.Children.Add(new Label { Content = "Grid Columns", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			var btnAddMenuCol = new dtovButton() { Content = "Add", Width = 50 };
			SPGridColumnsButtons.Children.Add(btnAddMenuCol);
			SPGridColumns.Children.Add(SPGridColumnsButtons);
			btnAddMenuCol.Click += (s, a) =>
			{
				// Each Add creates a one-star column with an empty third argument, then calls
				// UpdateGridColumns. The additional-columns button below makes the same two calls,
				// differing only in passing true as the last argument.
				AddGridColumn(GridUnitType.Star, 1, "", false);
				UpdateGridColumns();
				var dt = RalraDor.GetParentOfType<RalraDor>(this);
				if (dt != null) dt.HasChanges = true;
			};
			Properties.Children.Add(SPGridColumnsSet);
			#endregion GridColumns

			#region GridColumnsAdd
			// This second column editor has the same layout as the one above but uses the Add
			// fields and the "ColumnDefinitionsAdd" key.
			SPGridColumnsAddSet = new SPProperty("ColumnDefinitionsAdd") { Background = ControlSetBG };
			SPGridColumnsAdd = new StackPanel();
			SPGridColumnsAddSet.Children.Add(SPGridColumnsAdd);
			SPGridColumnsAddButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			SPGridColumnsAddButtons.Children.Add(new Label { Content = "Grid Additional Columns", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			var btnAddMenuColAdd = new dtovButton() { Content = "Add", Width = 50 };
			SPGridColumnsAddButtons.Children.Add(btnAddMenuColAdd);
			SPGridColumnsAdd.Children.Add(SPGridColumnsAddButtons);
			btnAddMenuColAdd.Click += (s, a) =>
			{
				AddGridColumn(GridUnitType.Star, 1, "", true);
				UpdateGridColumns();
				var dt = RalraDor.GetParentOfType<RalraDor>(this);
				if (dt != null) dt.HasChanges = true;
			};
			Properties.Children.Add(SPGridColumnsAddSet);
			#endregion GridColumnsAdd

			#region Grid.Row
			var SPGridRow = new SPProperty("Grid.Row") { Orientation = Orientation.Horizontal };
			SPGridRow.Children.Add(new Label { Content = "Grid Row", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txGridRow;
			SPGridRow.Children.Add(txGridRow = new dtovTextBox { Width = 30 });
			Properties.Children.Add(SPGridRow);
			txGridRow.SetBinding(TextBox.TextProperty,
				new Binding("GridRow")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Grid.Row

			#region Grid.RowSpan
			var SPGridRowSpan = new SPProperty("Grid.RowSpan") { Orientation = Orientation.Horizontal };
			SPGridRowSpan.Children.Add(new Label { Content = "Grid Row Span", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txGridRowSpan;
			SPGridRowSpan.Children.Add(txGridRowSpan = new dtovTextBox { Width = 30 });
			Properties.Children.Add(SPGridRowSpan);
			txGridRowSpan.SetBinding(TextBox.TextProperty,
				new Binding("GridRowSpan")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Grid.RowSpan

			#region GridRows
			// The two row editors repeat the column editors' layout, using AddGridRow and
			// UpdateGridRows with false for the main list and true for the additional list.
			SPGridRowsSet = new SPProperty("RowDefinitions") { Background = ControlSetBG };
			SPGridRows = new StackPanel();
			SPGridRowsSet.Children.Add(SPGridRows);
			SPGridRowsButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			SPGridRowsButtons.Children.Add(new Label { Content = "Grid Rows", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			var btnAddMenuRow = new dtovButton() { Content = "Add", Width = 50 };
			SPGridRowsButtons.Children.Add(btnAddMenuRow);
			SPGridRows.Children.Add(SPGridRowsButtons);
			btnAddMenuRow.Click += (s, a) =>
			{
				AddGridRow(GridUnitType.Star, 1, "", false);
				UpdateGridRows();
				var dt = RalraDor.GetParentOfType<RalraDor>(this);
				if (dt != null) dt.HasChanges = true;
			};
			Properties.Children.Add(SPGridRowsSet);
			#endregion GridRows

			#region GridRowsAdd
			SPGridRowsAddSet = new SPProperty("RowDefinitionsAdd") { Background = ControlSetBG };
			SPGridRowsAdd = new StackPanel();
			SPGridRowsAddSet.Children.Add(SPGridRowsAdd);
			SPGridRowsAddButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			SPGridRowsAddButtons.Children.Add(new Label { Content = "Grid Additional Rows", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			var btnAddMenuRowAdd = new dtovButton() { Content = "Add", Width = 50 };
			SPGridRowsAddButtons.Children.Add(btnAddMenuRowAdd);
			SPGridRowsAdd.Children.Add(SPGridRowsAddButtons);
			btnAddMenuRowAdd.Click += (s, a) =>
			{
				AddGridRow(GridUnitType.Star, 1, "", true);
				UpdateGridRows();
				var dt = RalraDor.GetParentOfType<RalraDor>(this);
				if (dt != null) dt.HasChanges = true;
			};
			Properties.Children.Add(SPGridRowsAddSet);
			#endregion GridRowsAdd

			#region ImageSource
			// The image block has two boxes: a read-only full path filled by the "..." button, and
			// an editable "Path in Assembly" text.
			SPImageSource = new SPProperty("ImageSource") { Orientation=Orientation.Horizontal, Background = ControlSetBG };
			var SPImageSourceSet = new StackPanel();
			SPImageSource.Children.Add(SPImageSourceSet);
			SPImageSourceSet.Children.Add(new Label { Content = "Image Source" });

			var bpImage = new StackPanel { Orientation = Orientation.Horizontal };
			SPImageSourceSet.Children.Add(bpImage);
			var btnx = new dtovButton { Content = "...", Width = 20,VerticalAlignment= VerticalAlignment.Center, Margin=new Thickness(0,0,2,0) };
			dtovTextBox txImageSource;
			// The source box is read only, so the file dialog below is the only way to change
			// ImageSource from this row.
			bpImage.Children.Add(txImageSource = new dtovTextBox { Width = 300, Height=55, TextWrapping=TextWrapping.Wrap, IsReadOnly=true });
			bpImage.Children.Add(btnx);
			SPImageSourceSet.Children.Add(new Label { Content = "Path in Assembly" });
			dtovTextBox ImagePathInAssembly;
			SPImageSourceSet.Children.Add(ImagePathInAssembly = new dtovTextBox { Width = 300, Height=55, TextWrapping=TextWrapping.Wrap, HorizontalAlignment=HorizontalAlignment.Left, Margin=new Thickness(0,0,0,2) });
			txImageSource.SetBinding(TextBox.TextProperty,
			new Binding("ImageSource")
			{
				Source = this
			});
			// The assembly path is written to ImageSourcePathInAssembly only when its box loses
			// focus, which matters for the programmatic update in the click handler.
			ImagePathInAssembly.SetBinding(TextBox.TextProperty,
			new Binding("ImageSourcePathInAssembly")
			{
				Source = this,
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
			});
			Properties.Children.Add(SPImageSource);
			btnx.Click += (s, a) =>
			{
				var dlg = new Microsoft.Win32.OpenFileDialog();
				// The filter string has two pairs: image extensions, then all files. FilterIndex
				// is 1-based, so 1 selects the image filter first.
				dlg.Filter = "Image Files (.png, .jpg, .jpeg, .gif, .tif)|*.png; *.jpg; *.jpeg; *.gif; *.tif|All Files (*.*)|*.*";
				dlg.Title = "Select Image file";
				dlg.FilterIndex = 1;
				dlg.Multiselect = false;

				// ShowDialog returns a nullable bool. GetValueOrDefault treats a null result like
				// false, so only a confirmed choice goes on.
				if (dlg.ShowDialog().GetValueOrDefault())
				{
					ImageSource = dlg.FileName;
					var be = txImageSource.GetBindingExpression(TextBox.TextProperty);
					// UpdateTarget makes the read-only box re-read ImageSource at once, so the
					// chosen path shows without waiting for other change notification.
					be?.UpdateTarget();
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
					// Update Images Path In Assembly TextBox
					if (string.IsNullOrWhiteSpace(ImagePathInAssembly.Text))
					{
						ImagePathInAssembly.Text = "pack://application:,,,/ProjectName;component/Images/" + Path.GetFileName(ImageSource);
						if (dt != null)
						{
							Project pj = dt.GetLibProject();
							if (pj != null)
							{
								ImagePathInAssembly.Text = "pack://application:,,,/" + pj.Name + ";component/Images/" + Path.GetFileName(ImageSource);
							}
						}
						// Setting Text from code does not trigger the LostFocus update, so
						// UpdateSource pushes the generated path into ImageSourcePathInAssembly
						// explicitly.
						ImagePathInAssembly.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
					}
				}
			};
			#endregion ImageSource

			#region ImageStretch
			SPImageStretch = new SPProperty("Stretch");
			SPImageStretch.Children.Add(new Label { Content = "Image Stretch", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmIS;
			SPImageStretch.Children.Add(cmIS = new dtovComboBox { Width = 77, VerticalAlignment=VerticalAlignment.Center, VerticalContentAlignment=VerticalAlignment.Center });
			// The four items follow the Stretch enum's declaration order (None, Fill, Uniform,
			// UniformToFill). StretchToIntConverter converts between the control's Stretch value
			// and this index.
			cmIS.Items.Add("None");
			cmIS.Items.Add("Fill");
			cmIS.Items.Add("Uniform");
			cmIS.Items.Add("Uniform to fill");
			Properties.Children.Add(SPImageStretch);
			cmIS.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
				new Binding("SelectedItem.Control.Stretch")
				{
					Source = this,
					Converter = new StretchToIntConverter()
				});
			#endregion ImageStretch

			#region Invisible
			var SPInvisible = new SPProperty("Invisible");
			dtovCheckBox ckInvisible;
			SPInvisible.Children.Add(ckInvisible = new dtovCheckBox { Content = "Invisible" });
			Properties.Children.Add(SPInvisible);
			// The checkbox is checked for an invisible control. InvisibleToBoolConverter converts
			// between Visibility and that bool.
			ckInvisible.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("SelectedItem.Control.Visibility")
				{
					Source = this,
					Converter = new InvisibleToBoolConverter()
				});
			#endregion Invisible

			#region Margin
			var SPMargin = new SPProperty("Margin") { Background = ControlSetBG };
			// Margin labels ckSet with a plain string, while Border width uses a wrapping
			// TextBlock.
			SPMargin.ckSet.Content = "Margin:";
			SPMargin.ckSet.Width = 75;
			var spM = new StackPanel();
			SPMargin.Children.Add(spM);

			var spML = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spML.Children.Add(new Label { Content = "Left", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txMarginLeft;
			spML.Children.Add(txMarginLeft = new dtovTextBox { Width = 30 });
			spM.Children.Add(spML);
			// TwoWay and LostFocus are already the defaults for TextBox.Text, so this binding
			// behaves the same as the other three margin boxes.
			txMarginLeft.SetBinding(TextBox.TextProperty,
				new Binding("MarginLeft")
				{
					Source = this,
					Mode = BindingMode.TwoWay,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spMT = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spMT.Children.Add(new Label { Content = "Top", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txMarginTop;
			spMT.Children.Add(txMarginTop = new dtovTextBox { Width = 30 });
			spM.Children.Add(spMT);
			txMarginTop.SetBinding(TextBox.TextProperty,
				new Binding("MarginTop")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spMR = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spMR.Children.Add(new Label { Content = "Right", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txMarginRight;
			spMR.Children.Add(txMarginRight = new dtovTextBox { Width = 30 });
			spM.Children.Add(spMR);
			txMarginRight.SetBinding(TextBox.TextProperty,
				new Binding("MarginRight")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spMB = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spMB.Children.Add(new Label { Content = "Bottom", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txMarginBottom;
			spMB.Children.Add(txMarginBottom = new dtovTextBox { Width = 30 });
			spM.Children.Add(spMB);
			txMarginBottom.SetBinding(TextBox.TextProperty,
				new Binding("MarginBottom")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPMargin);
			#endregion Margin

			#region MaxHeight
			SPMaxHeight = new SPProperty("MaxHeight");
			SPMaxHeight.Children.Add(new Label { Width = 177, Content = "MaxHeight" });
			dtovTextBox txMaxHeight;
			SPMaxHeight.Children.Add(txMaxHeight = new dtovTextBox { Width = 33 });
			// MaxHeight, MaxWidth, MinHeight and MinWidth bind straight to the control's own
			// properties, without the AreaUpdate rule that Height and Width carry.
			txMaxHeight.SetBinding(TextBox.TextProperty,
				new Binding(@"SelectedItem.Control.MaxHeight")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPMaxHeight);
			#endregion MaxHeight

			#region MaxWidth
			SPMaxWidth = new SPProperty("MaxWidth");
			SPMaxWidth.Children.Add(new Label { Width = 177, Content = "MaxWidth" });
			dtovTextBox txMaxWidth;
			SPMaxWidth.Children.Add(txMaxWidth = new dtovTextBox { Width = 33 });
			txMaxWidth.SetBinding(TextBox.TextProperty,
				new Binding(@"SelectedItem.Control.MaxWidth")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPMaxWidth);
			#endregion MaxWidth

			#region MinHeight
			SPMinHeight = new SPProperty("MinHeight");
			SPMinHeight.Children.Add(new Label { Width = 177, Content = "MinHeight" });
			dtovTextBox txMinHeight;
			SPMinHeight.Children.Add(txMinHeight = new dtovTextBox { Width = 33 });
			txMinHeight.SetBinding(TextBox.TextProperty,
				new Binding(@"SelectedItem.Control.MinHeight")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPMinHeight);
			#endregion MinHeight

			#region MinWidth
			SPMinWidth = new SPProperty("MinWidth");
			SPMinWidth.Children.Add(new Label { Width = 177, Content = "MinWidth" });
			dtovTextBox txMinWidth;
			SPMinWidth.Children.Add(txMinWidth = new dtovTextBox { Width = 33 });
			txMinWidth.SetBinding(TextBox.TextProperty,
				new Binding(@"SelectedItem.Control.MinWidth")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPMinWidth);
			#endregion MinWidth

			#region Orientation
			SPOrientation = new SPProperty("Orientation");
			SPOrientation.Children.Add(new Label { Content = "Orientation", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmOrientation;
			SPOrientation.Children.Add(cmOrientation = new dtovComboBox { Width = 77 });
			cmOrientation.Items.Add("Horizontal");
			cmOrientation.Items.Add("Vertical");
			Properties.Children.Add(SPOrientation);
			// The items follow the Orientation enum's order (Horizontal, then Vertical). The
			// binding targets the panel's Orientation property through OrientationToIntConverter.
			cmOrientation.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
				new Binding("Orientation")
				{
					Source = this,
					Converter = new OrientationToIntConverter()
				});
			#endregion Orientation

			#region Padding
			SPPadding = new SPProperty("Padding") { Background = ControlSetBG };
			SPPadding.ckSet.Content = "Padding:";
			SPPadding.ckSet.Width = 75;
			var spPD = new StackPanel();
			SPPadding.Children.Add(spPD);

			var spPL = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spPL.Children.Add(new Label { Content = "Left", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txPaddingLeft;
			spPL.Children.Add(txPaddingLeft = new dtovTextBox { Width = 30 });
			spPD.Children.Add(spPL);
			// The padding boxes repeat the margin layout with PaddingLeft, PaddingTop,
			// PaddingRight and PaddingBottom on the panel.
			txPaddingLeft.SetBinding(TextBox.TextProperty,
				new Binding("PaddingLeft")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spPT = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spPT.Children.Add(new Label { Content = "Top", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txPaddingTop;
			spPT.Children.Add(txPaddingTop = new dtovTextBox { Width = 30 });
			spPD.Children.Add(spPT);
			txPaddingTop.SetBinding(TextBox.TextProperty,
				new Binding("PaddingTop")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spPR = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spPR.Children.Add(new Label { Content = "Right", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txPaddingRight;
			spPR.Children.Add(txPaddingRight = new dtovTextBox { Width = 30 });
			spPD.Children.Add(spPR);
			txPaddingRight.SetBinding(TextBox.TextProperty,
				new Binding("PaddingRight")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});

			var spPB = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1) };
			spPB.Children.Add(new Label { Content = "Bottom", Width = 122, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox txPaddingBottom;
			spPB.Children.Add(txPaddingBottom = new dtovTextBox { Width = 30 });
			spPD.Children.Add(spPB);
			txPaddingBottom.SetBinding(TextBox.TextProperty,
				new Binding("PaddingBottom")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPPadding);
			#endregion Padding

			#region Shadow
			SPShadow = new SPProperty("Shadow") { Background = ControlSetBG };
			var SPShadowSP = new StackPanel();
			dtovCheckBox CkShadow;
			SPShadowSP.Children.Add(CkShadow = new dtovCheckBox { Content = "Shadow", Margin = new Thickness(2) });
			// The checkbox binds to the panel's Shadow property. The four setting rows below
			// follow it through OnDisplayControls, not through a binding.
			CkShadow.SetBinding(ToggleButton.IsCheckedProperty,
				new Binding("Shadow")
				{
					Source = this,
				});

			var SPShadowPropsRow1 = new StackPanel { Orientation = Orientation.Horizontal };
			SPShadowPropsRow1.Children.Add(new Label { Content = "Depth", Width = 122 });
			dtovTextBox txEffectDepth;
			SPShadowPropsRow1.Children.Add(txEffectDepth = new dtovTextBox { Width = 33 });
			SPShadowSP.Children.Add(SPShadowPropsRow1);
			// The Effect paths resolve against the effect's run-time type, so Depth, Direction,
			// Blur radius and Color only show values when the control's Effect has those
			// properties. When Effect is null the path fails quietly and the boxes show empty
			// text.
			txEffectDepth.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.Control.Effect.ShadowDepth")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			var SPShadowPropsRow2 = new StackPanel { Orientation = Orientation.Horizontal };
			SPShadowPropsRow2.Children.Add(new Label { Content = "Direction", Width = 122 });
			dtovTextBox txEffectDirection;
			SPShadowPropsRow2.Children.Add(txEffectDirection = new dtovTextBox { Width = 33 });
			SPShadowSP.Children.Add(SPShadowPropsRow2);
			txEffectDirection.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.Control.Effect.Direction")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			var SPShadowPropsRow3 = new StackPanel { Orientation = Orientation.Horizontal };
			SPShadowPropsRow3.Children.Add(new Label { Content = "Blur radius", Width = 122 });
			dtovTextBox txEffectRadius;
			SPShadowPropsRow3.Children.Add(txEffectRadius = new dtovTextBox { Width = 33 });
			SPShadowSP.Children.Add(SPShadowPropsRow3);
			txEffectRadius.SetBinding(TextBox.TextProperty,
				new Binding("SelectedItem.Control.Effect.BlurRadius")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			var SPShadowPropsRow4 = new StackPanel { Orientation = Orientation.Horizontal };
			SPShadowPropsRow4.Children.Add(new Label { Width = 122, Content = "Color" });
			var SPShadowPropsRow4Rect = new System.Windows.Shapes.Rectangle
			{
				Width = 50,
				Height = 20,
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 0
			};
			// The swatch fills with the shadow color through ColorToSolidColorBrushConverter,
			// since Fill needs a brush but Effect.Color is a Color.
			SPShadowPropsRow4Rect.SetBinding(System.Windows.Shapes.Rectangle.FillProperty,
				new Binding("SelectedItem.Control.Effect.Color")
				{
					Source = this,
					Converter = new ColorToSolidColorBrushConverter()
				});
			SPShadowPropsRow4.Children.Add(SPShadowPropsRow4Rect);
			var bt1 = new dtovButton { Content = "...", Width = 20 };
			SPShadowPropsRow4.Children.Add(bt1);
			bt1.Click += (s, a) =>
			{
				// The picker opens only when the control has a DropShadowEffect. Otherwise the
				// click returns without doing anything.
				if (SelectedItem.Control.Effect == null)
					return;
				if (!(SelectedItem.Control.Effect is System.Windows.Media.Effects.DropShadowEffect))
					return;
				// SelectColor starts from the effect's current color. Its non-null result is
				// treated as a SolidColorBrush and its Color is copied into the effect.
				var brsh = DTOBrushes.SelectColor(((System.Windows.Media.Effects.DropShadowEffect)SelectedItem.Control.Effect).Color);
				if (brsh != null)
				{
					((System.Windows.Media.Effects.DropShadowEffect)SelectedItem.Control.Effect).Color = ((System.Windows.Media.SolidColorBrush)brsh).Color;
					// Raising the change for SelectedItem re-evaluates the
					// SelectedItem.Control.Effect.Color binding, so the swatch shows the new
					// color.
					NotifyPropertyChanged("SelectedItem");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};
			SPShadowSP.Children.Add(SPShadowPropsRow4);
			SPShadow.Children.Add(SPShadowSP);
			Properties.Children.Add(SPShadow);

			// OnDisplayControls is a callback stored on SPShadow. When it runs, the four setting
			// rows are enabled only while Shadow is true; the checkbox row stays enabled.
			SPShadow.OnDisplayControls = () =>
			{
				SPShadowPropsRow1.IsEnabled = Shadow;
				SPShadowPropsRow2.IsEnabled = Shadow;
				SPShadowPropsRow3.IsEnabled = Shadow;
				SPShadowPropsRow4.IsEnabled = Shadow;
			};
			#endregion Shadow

			#region Stroke
			SPStroke = new SPProperty("Stroke");
			SPStroke.Children.Add(new Label { Width = 177, Content = "Stroke" });

			var SPStrokeRect = new System.Windows.Shapes.Rectangle
			{
				Width = 50,
				Height = 20,
				Stroke = new SolidColorBrush(Colors.Transparent),
				StrokeThickness = 3
			};
			// Like Border, the Stroke swatch binds its outline, and its handler uses the
			// "Stroke_ImagePathInAssembly" metadata key.
			SPStrokeRect.SetBinding(System.Windows.Shapes.Rectangle.StrokeProperty,
				new Binding("Stroke")
				{
					Source = this
				});
			SPStroke.Children.Add(SPStrokeRect);
			var bs = new dtovButton { Content = "...", Width = 20 };
			SPStroke.Children.Add(bs);
			bs.Click += (s, a) =>
			{
				var brsh = DTOBrushes.EditBrush(new DTOBrush(Stroke, Stroke is ImageBrush && ((ImageBrush)Stroke).ImageSource is BitmapImage && ((BitmapImage)((ImageBrush)Stroke).ImageSource).UriSource?.IsAbsoluteUri == true ? ((BitmapImage)((ImageBrush)Stroke).ImageSource).UriSource.AbsoluteUri : "", SelectedItem != null && SelectedItem.PropertiesMetaData.ContainsKey("Stroke_ImagePathInAssembly") ? SelectedItem.PropertiesMetaData["Stroke_ImagePathInAssembly"].ToString() : ""), SPStrokeRect);
				if (brsh != null)
				{
					Stroke = brsh.brush;
					SelectedItem.PropertiesMetaData["Stroke_ImagePathInAssembly"] = DTOBrushes.EditBrushImagePathInAssembly;
					NotifyPropertyChanged("Stroke");
					var dt = RalraDor.GetParentOfType<RalraDor>(this);
					if (dt != null) dt.HasChanges = true;
				}
			};
			Properties.Children.Add(SPStroke);
			#endregion Stroke

			#region StrokeThickness
			SPStrokeThickness = new SPProperty("StrokeThickness");
			SPStrokeThickness.Children.Add(new Label { Content = "Stroke Thickness", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovTextBox penThickness;
			SPStrokeThickness.Children.Add(penThickness = new dtovTextBox { Width=30 });
			Properties.Children.Add(SPStrokeThickness);
			// StrokeThickness binds to a panel property of the same name, and updates on lost
			// focus.
			penThickness.SetBinding(TextBox.TextProperty,
				new Binding("StrokeThickness")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion StrokeThickness

			#region Text
			SPText = new SPProperty("Text");
			var lbText = new Label
			{
				Content = "Text",
				Width = 177,
				VerticalAlignment = VerticalAlignment.Center,
			};
			SPText.Children.Add(lbText);
			dtovTextBox txText;
			SPText.Children.Add(txText = new dtovTextBox { Width=177 });
			Properties.Children.Add(SPText);
			// Text, and ToolTip below, follow the Content row's pattern through the CtrText and
			// CtrToolTip panel properties.
			txText.SetBinding(TextBox.TextProperty,
				new Binding("CtrText")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion Text

			#region ToolTip
			SPToolTip = new SPProperty("ToolTip");
			var lbToolTip = new Label
			{
				Content = "ToolTip",
				Width = 177,
				VerticalAlignment = VerticalAlignment.Center,
			};
			SPToolTip.Children.Add(lbToolTip);
			dtovTextBox txTT;
			SPToolTip.Children.Add(txTT = new dtovTextBox { Width=300 });
			Properties.Children.Add(SPToolTip);
			txTT.SetBinding(TextBox.TextProperty,
				new Binding("CtrToolTip")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			#endregion ToolTip

			#region VerticalAlignment
			var SPVAlignment = new SPProperty("VerticalAlignment") { Orientation = Orientation.Horizontal };
			SPVAlignment.Children.Add(new Label { Content = "Vertical alignment", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmVA;
			SPVAlignment.Children.Add(cmVA = new dtovComboBox { Width = 77 });
			// The items are alphabetical: Bottom, Center, Stretch, Top. The VerticalAlignment enum
			// declares Top, Center, Bottom, Stretch, so VAlignmentToIntConverter must map by this
			// list's index.
			cmVA.Items.Add("Bottom");
			cmVA.Items.Add("Center");
			cmVA.Items.Add("Stretch");
			cmVA.Items.Add("Top");
			Properties.Children.Add(SPVAlignment);
			cmVA.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
				new Binding("VAlignment")
				{
					Source = this,
					Converter = new VAlignmentToIntConverter()
				});
			#endregion VerticalAlignment

			#region VerticalContentAlignment
			SPVCAlignment = new SPProperty("VerticalContentAlignment") { Orientation = Orientation.Horizontal };
			SPVCAlignment.Children.Add(new Label { Content = "Vert.cont alignment", Width = 177, VerticalAlignment = VerticalAlignment.Center });
			dtovComboBox cmVCA;
			SPVCAlignment.Children.Add(cmVCA = new dtovComboBox { Width = 77 });
			// The content alignment list is built from Enum.GetValues, so it holds the boxed enum
			// values in declaration order.
			foreach (VerticalAlignment va in Enum.GetValues(typeof(VerticalAlignment)))
			{
				cmVCA.Items.Add(va);
			}
			Properties.Children.Add(SPVCAlignment);
			// Because the items are the enum values themselves, SelectedValue binds straight to
			// the control's VerticalContentAlignment, with no converter.
			cmVCA.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
				new Binding("SelectedItem.Control.VerticalContentAlignment")
				{
					Source = this
				});
			#endregion VerticalContentAlignment

			#region VisualTreeLocation
			// The location block is a three-row grid with a fixed 100-unit label column and a star
			// column. Row 0 holds the heading, row 1 the parent name and row 2 the
			// previous-sibling name.
			SPVisualTreeLocation = new SPProperty("VisualTreeLocation") { Orientation = Orientation.Horizontal, Background = ControlSetBG };
			var grvisualTreeLocation = new System.Windows.Controls.Grid { Margin = new Thickness(2) };
			grvisualTreeLocation.RowDefinitions.Add(new RowDefinition());
			grvisualTreeLocation.RowDefinitions.Add(new RowDefinition());
			grvisualTreeLocation.RowDefinitions.Add(new RowDefinition());
			grvisualTreeLocation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
			grvisualTreeLocation.ColumnDefinitions.Add(new ColumnDefinition());
			SPVisualTreeLocation.Children.Add(grvisualTreeLocation);
			var vlLbl = new dtovLabel { Content = "Visual Tree Location:" };
			grvisualTreeLocation.Children.Add(vlLbl);
			// A span of 10 is larger than the two defined columns. WPF limits a span to the
			// columns that exist, so the heading covers both.
			Grid.SetColumnSpan(vlLbl, 10);
			var parLbl = new dtovLabel { Content = "Parent Control", Margin = new Thickness(10, 0, 0, 0) };
			grvisualTreeLocation.Children.Add(parLbl);
			Grid.SetRow(parLbl, 1);
			dtovTextBox tbparent;
			grvisualTreeLocation.Children.Add(tbparent = new dtovTextBox { Width = 300, IsEnabled = false });
			Grid.SetRow(tbparent, 1);
			Grid.SetColumn(tbparent, 1);
			var prevLbl = new dtovLabel { Content = "Previous Control", Margin = new Thickness(10, 0, 0, 0) };
			grvisualTreeLocation.Children.Add(prevLbl);
			Grid.SetRow(prevLbl, 2);
			dtovTextBox tbprevious;
			grvisualTreeLocation.Children.Add(tbprevious = new dtovTextBox { Width = 300, IsEnabled = false });
			Grid.SetRow(tbprevious, 2);
			Grid.SetColumn(tbprevious, 1);
			// Both location boxes are disabled, so their bindings to the panel's
			// VisualTreeLocationParentName and VisualTreeLocationPreviousName only display values.
			tbparent.SetBinding(TextBox.TextProperty,
				new Binding("VisualTreeLocationParentName")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			tbprevious.SetBinding(TextBox.TextProperty,
				new Binding("VisualTreeLocationPreviousName")
				{
					Source = this,
					UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
				});
			Properties.Children.Add(SPVisualTreeLocation);
			#endregion VisualTreeLocation

			#region Width
			SPWidth = new SPProperty("Width");
			SPWidth.Children.Add(new Label { Width = 177, Content = "Width" });
			dtovTextBox txWidth;
			SPWidth.Children.Add(txWidth = new dtovTextBox { Width = 33 });
			var widthBinding = new Binding(@"SelectedItem.Control.Width")
			{
				Source = this,
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
			};
			widthBinding.ValidationRules.Add(new AreaUpdate { ValidationStep = ValidationStep.UpdatedValue });
			txWidth.SetBinding(TextBox.TextProperty,
				widthBinding);
			Properties.Children.Add(SPWidth);
			#endregion Width

			#region ScrollViewer
			// The ScrollViewer wraps the whole Properties stack, and its scroll bars appear only
			// when the rows overflow the available space.
			var scview = new ScrollViewer
			{
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch
			};
			Children.Add(scview);
			// Grid.SetRow places the viewer in row index 2, the third row of this Grid. If fewer
			// rows are defined, WPF puts it in the last one.
			Grid.SetRow(scview, 2);
			scview.Content = Properties;


			#endregion ScrollViewer
		}
	}
}
