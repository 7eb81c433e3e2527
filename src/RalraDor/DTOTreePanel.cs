/*
 * Builds the side panel of the RalraDor designer. It has a header for the class name, design size
 * and CreateLayout method name, then the control tree with a find box and a path line, then a
 * bottom strip for adding property overrides, editing C# init code and setting the library
 * namespace. Everything is created and wired in the constructor. The handlers share the panel's
 * SelectedItem, Tree and Properties, and they reach the owning RalraDor window through
 * GetParentOfType to set HasChanges. Editing init code round-trips the whole design through ToJSON
 * and FromJSON, then reselects the edited item by its CID.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace RalraDor
{
    public partial class DTOTreePanel : Grid, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Find row plus a wrapping path text. It is put in the same grid row as Tree, anchored to
        /// the bottom with a fixed height of 100, so it covers the lower part of that row.
        /// </summary>
        public Grid GDFindAndPath = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 100,VerticalAlignment = VerticalAlignment.Bottom };
        public dtovTextBox TXFind = new dtovTextBox() { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 0), NotEdit = true };
        public Image IMGFind = new Image();
        /// <summary>
        /// Both radio buttons share one GroupName, so only one match mode is checked at a time.
        /// Starts is the default, and every find check below tests only rbSubstr.IsChecked == true,
        /// so any other state counts as starts-with.
        /// </summary>
        public RadioButton rbStartsWith = new RadioButton() { Content = "Starts", IsChecked = true, VerticalAlignment= VerticalAlignment.Center, GroupName = "FindStartsWithOrSubStr" };
        public RadioButton rbSubstr = new RadioButton() { Content = "Substr", VerticalAlignment = VerticalAlignment.Center, GroupName = "FindStartsWithOrSubStr" };
        /// <summary>
        /// Kept enabled only while the current tree item's name matches the find text; the
        /// selection, key and click handlers below keep that in step.
        /// </summary>
        public dtovButton cmNext = new dtovButton() { Content = "Next", VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(5, 0, 0, 0) };

        /// <summary>
        /// Name of the property last picked in the Add property dialog, tried first to preselect
        /// the same entry next time. While it is empty, the dialog goes straight to the index
        /// fallback.
        /// </summary>
        string recentPropName = "";
        double designwidth = 500, designheight = 500;

        /// <summary>
        /// Opens a list of the selected control's non-default simple properties and adds an
        /// override editor for the one chosen.
        /// </summary>
        public dtovButton CMAddProp = new dtovButton() { Content = "Add property ...", HorizontalAlignment = HorizontalAlignment.Stretch };
        public dtovButton CMCode = new dtovButton() { Content = "C# init ...", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 0), ToolTip = "C# code to initialize control." };
        /// <summary>
        /// Disabled display of the selected item's InitCode; the text is changed only through the
        /// CMCode dialog.
        /// </summary>
        public dtovTextBox txCode = new dtovTextBox() { IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        public dtovButton CMLibNS = new dtovButton() { Content = "Library Namespace ...", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 1, 1, 0) };
        /// <summary>
        /// Shows the libnamespace value read from the class library file when CMLibNS runs;
        /// disabled so it cannot be typed into.
        /// </summary>
        public dtovTextBox txLibNameSpace = new dtovTextBox() { IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };

        public DTOTreePanel()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            Margin = new Thickness(3, 0, 0, 0);

            // Four rows: a fixed 69 header, two star rows that share the remaining height, and a
            // fixed 48 strip. The header goes in the first row, Tree and the find grid in the
            // second, and the button strip in the last.
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(69) });
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(48) });

            // TopGrid gets no row setting, so it sits in row 0, the 69-high header.
            TopGrid = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Children.Add(TopGrid);
            TopGrid.RowDefinitions.Add(new RowDefinition());
            TopGrid.RowDefinitions.Add(new RowDefinition());
            TopGrid.RowDefinitions.Add(new RowDefinition());
            TopGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(90) });
            TopGrid.ColumnDefinitions.Add(new ColumnDefinition());
            TopGrid.Children.Add(new Label() { Content = "Class Name", VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(1) });

            cmClassName = new dtovButton()
            {
                Content = new Image() { Stretch = Stretch.None, Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Edit.png")) },
                ToolTip = "Edit Class Name", HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(0), BorderBrush = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Height=16
            };
            // The cast depends on Content having been set to an Image just above.
            RenderOptions.SetBitmapScalingMode((Image)cmClassName.Content, BitmapScalingMode.HighQuality);
            TopGrid.Children.Add(cmClassName);
            txClassName = new dtovTextBox() { HorizontalAlignment = HorizontalAlignment.Stretch };
            TopGrid.Children.Add(txClassName);
            Grid.SetColumn(txClassName, 1);
            // Two-way binding to ClassName that writes back only when the box loses focus, not on
            // every keystroke.
            txClassName.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(ClassName)) { Source = this, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });
            // The box locks itself again after editing unless it was left blank, so an empty class
            // name keeps it open for input; cmClassName unlocks it again.
            txClassName.LostKeyboardFocus += (s, a) => { if (!string.IsNullOrWhiteSpace(txClassName.Text)) txClassName.IsEnabled = false; };
            cmClassName.Click += (s, a) => { txClassName.IsEnabled = true; txClassName.Focus(); };

            StackPanel SPDesignSize = new StackPanel() { Orientation=Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            TopGrid.Children.Add(SPDesignSize);
            Grid.SetRow(SPDesignSize, 1);
            // WPF clamps out-of-range row and column indices to the last one, so 10 here means the
            // second column. The same idiom with 10 is used throughout this constructor to mean
            // the last row or last column.
            Grid.SetColumn(SPDesignSize, 10);
            Label lbDesignHeight = new Label() { Padding = new Thickness(3, 1, 1, 1), Content = "Design Height", VerticalAlignment = VerticalAlignment.Center };
            // The label goes in column 0 of row 1, while both size boxes sit in SPDesignSize in
            // column 1 of the same row.
            TopGrid.Children.Add(lbDesignHeight);
            Grid.SetRow(lbDesignHeight, 1);
            txDesignHeight = new dtovTextBox() { Width = 40 };
            SPDesignSize.Children.Add(txDesignHeight);
            // Writes DesignHeight back only on lost focus; the width box below is bound the same
            // way.
            txDesignHeight.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(DesignHeight)) { Source = this, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });

            SPDesignSize.Children.Add(new Label() { Padding = new Thickness(3, 1, 1, 1), Content = " Width", VerticalAlignment = VerticalAlignment.Center });
            txDesignWidth = new dtovTextBox() { Width = 40 };
            SPDesignSize.Children.Add(txDesignWidth);
            txDesignWidth.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(DesignWidth)) { Source = this, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });

            SPTopButtons = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
            CMAddControl = new dtovButton() { Content = "Add", Width = 40  };
            SPTopButtons.Children.Add(CMAddControl);
            CMRemoveControl = new dtovButton() { Content = "Delete", Width = 40 ,  Margin = new Thickness(1, 0, 0, 0) };
            SPTopButtons.Children.Add(CMRemoveControl);
            TopGrid.Children.Add(SPTopButtons);
            // Row 10 clamps to TopGrid's third row. The two 40-wide buttons fit inside the 90-wide
            // first column, which leaves the second column of that row to GDpropOverride.
            Grid.SetRow(SPTopButtons, 10);
            Grid.SetColumnSpan(SPTopButtons, 10);

            Grid GDpropOverride = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            GDpropOverride.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(110) });
            GDpropOverride.ColumnDefinitions.Add(new ColumnDefinition());
            GDpropOverride.Children.Add(new dtovTextBlock() {Text= "CreatLayout method", ToolTip= "CreateLayout method name" });
            txCreateLayoutMethodName = new dtovTextBox() { HorizontalAlignment = HorizontalAlignment.Stretch };
            GDpropOverride.Children.Add(txCreateLayoutMethodName);
            Grid.SetColumn(txCreateLayoutMethodName, 1);
            TopGrid.Children.Add(GDpropOverride);
            Grid.SetRow(GDpropOverride, 10);
            Grid.SetColumn(GDpropOverride, 10);
            // Bound to CreateLayoutMethodName, written back on lost focus like the other header
            // boxes.
            txCreateLayoutMethodName.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(CreateLayoutMethodName)) { Source = this, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });

            
            // Called before the first use of Tree below.
            CreateVisualTree();

            // Tree shares row 1 with GDFindAndPath and the splitter; AllowDrop makes it accept
            // drops.
            Children.Add(Tree); Tree.AllowDrop = true;
            Grid.SetRow(Tree, 1);
            // Row 0 (22 high) holds the search icon (16), the find box (star width), the two radio
            // buttons (50 and 55) and Next (40). Row 1 holds the path text spanning all columns.
            GDFindAndPath.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(22) });
            GDFindAndPath.RowDefinitions.Add(new RowDefinition());
            GDFindAndPath.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(16) });
            GDFindAndPath.ColumnDefinitions.Add(new ColumnDefinition());
            GDFindAndPath.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50) });
            GDFindAndPath.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(55) });
            GDFindAndPath.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(40) });
            Children.Add(GDFindAndPath);
            Grid.SetRow(GDFindAndPath, 1);
            GDFindAndPath.Children.Add(IMGFind);
            GDFindAndPath.Children.Add(TXFind);
            Grid.SetColumn(TXFind, 1);
            TXPath = new TextBlock() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top, Foreground = new SolidColorBrush(Colors.Brown), Margin = new Thickness(3) };
            GDFindAndPath.Children.Add(TXPath);
            Grid.SetRow(TXPath, 1);
            Grid.SetColumnSpan(TXPath, 10);

            GDFindAndPath.Children.Add(rbStartsWith); Grid.SetColumn(rbStartsWith, 2);
            GDFindAndPath.Children.Add(rbSubstr); Grid.SetColumn(rbSubstr, 3);
            GDFindAndPath.Children.Add(cmNext); Grid.SetColumn(cmNext, 4);
            // The pack URI is built from RalraDor.asmnm so the image is loaded from that
            // assembly's resources.
            IMGFind.Source = new BitmapImage(new Uri("pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Search.png"));
            RenderOptions.SetBitmapScalingMode(IMGFind, System.Windows.Media.BitmapScalingMode.HighQuality);

            CMAddControl.Click += (s, a) =>
            {
                AddControl();
            };

            CMRemoveControl.Click += (s, a) =>
            {
                // Index 0 in Tree.Items is the root control, which may not be deleted. With
                // nothing selected IndexOf returns -1, so the null case passes this check and is
                // stopped by the next condition.
                if (Tree.Items.IndexOf(SelectedItem) == 0)
                {
                    MessageBox.Show("Unable to delete root control");
                    return;
                }

                if (SelectedItem != null && MessageBox.Show("Delete control?", "Confirm!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The WPF element is detached from its parent according to the parent's kind.
                    // A panel drops it from Children, an items control from Items, a decorator
                    // clears Child and a content control clears Content. Any other parent kind is
                    // left untouched.
                    if (SelectedItem.Control != null && SelectedItem.Control.Parent != null)
                    {
                        if (SelectedItem.Control.Parent is Panel panel)
                            panel.Children.Remove(SelectedItem.Control);
                        else if (SelectedItem.Control.Parent is ItemsControl ictrl)
                            ictrl.Items.Remove(SelectedItem.Control);
                        else if (SelectedItem.Control.Parent is Decorator dctrl)
                            dctrl.Child = null;
                        else if (SelectedItem.Control.Parent is ContentControl cnctrl)
                            cnctrl.Content = null;
                    }
                    // The tree node is removed separately from the element, and only when its
                    // parent is an ItemsControl, because the node and the control live in
                    // different hierarchies.
                    var par = SelectedItem.Parent;
                    if (par is ItemsControl control) control.Items.Remove(SelectedItem);
                    // Flags the design as unsaved in the owning window, if there is one.
                    var win = RalraDor.GetParentOfType<RalraDor>(this);
                    if (win != null) win.HasChanges = true;
                }
            };

            CreatePropertiesPanel();

            Grid GDAddPropAndCode = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            GDAddPropAndCode.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(90) });
            GDAddPropAndCode.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(63) });
            GDAddPropAndCode.ColumnDefinitions.Add(new ColumnDefinition());
            GDAddPropAndCode.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(22) });
            GDAddPropAndCode.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(22) });

            GDAddPropAndCode.Children.Add(CMAddProp);
            GDAddPropAndCode.Children.Add(CMCode); Grid.SetColumn(CMCode, 1);
            GDAddPropAndCode.Children.Add(txCode); Grid.SetColumn(txCode, 2);


            GDAddPropAndCode.Children.Add(CMLibNS); Grid.SetRow(CMLibNS, 1); Grid.SetColumnSpan(CMLibNS, 2);
            GDAddPropAndCode.Children.Add(txLibNameSpace); Grid.SetRow(txLibNameSpace,1); Grid.SetColumn(txLibNameSpace, 10);


            Children.Add(GDAddPropAndCode);
            Grid.SetRow(GDAddPropAndCode, 10);

            // On every selection change the property editors are reloaded for the new item and the
            // path line updated. Next is enabled only if the new item's name still matches the
            // find text, using the same upper-cased test as cmNext. For example, find text "bt"
            // with Starts selected enables Next on "btnOk" but not on "okBtn".
            Tree.SelectedItemChanged += (s, a) =>
            {
                LoadControlProperties();
                if (Tree.SelectedItem == null) TXPath.Text = "";
                else TXPath.Text = ((RalraDorControl)Tree.SelectedItem).GetPath();
                if (SelectedItem != null && !string.IsNullOrWhiteSpace(TXFind.Text))
                {
                    string txt = TXFind.Text.Trim().ToUpper();
                    if (rbSubstr.IsChecked == true) cmNext.IsEnabled = SelectedItem.ControlName.ToUpper().Contains(txt);
                    else cmNext.IsEnabled = SelectedItem.ControlName.ToUpper().StartsWith(txt);
                }
                else cmNext.IsEnabled = false;
            };

            // A double click in the tree asks the owning window to show code for the selected
            // item; nothing happens when nothing is selected or there is no such window.
            Tree.PreviewMouseDoubleClick += (s, a) => /* View Code */
            {
                if (Tree.SelectedItem == null) return;
                RalraDor win = RalraDor.GetParentOfType<RalraDor>(this);
                if (win != null) win.ViewCode((RalraDorControl)Tree.SelectedItem);
            };            

            // Bottom-aligned in the tree row, so dragging it resizes that row against the row
            // below it.
            GridSplitter spl = new GridSplitter() { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Colors.White) };
            Children.Add(spl);
            Grid.SetRow(spl, 1);

            // The binding path goes through this panel's SelectedItem rather than a fixed item,
            // and it writes back only on lost focus.
            txCode.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("SelectedItem." + nameof(RalraDorControl.InitCode)) { Source = this, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });

            CMAddProp.Click += (s, a) =>
            {
                // Needs a selected item with a control. The candidate list is built in two passes:
                // dependency properties first, then plain reflected properties.
                if (SelectedItem == null || SelectedItem.Control == null) return;
                List<AddProp> lM = new List<AddProp>();
                // TypeDescriptor with PropertyFilterOptions.All returns the control's properties.
                // Only those that resolve to a DependencyPropertyDescriptor are taken in this
                // pass.
                System.ComponentModel.PropertyDescriptorCollection pdc = System.ComponentModel.TypeDescriptor.GetProperties(SelectedItem.Control, new Attribute[] { new System.ComponentModel.PropertyFilterAttribute(System.ComponentModel.PropertyFilterOptions.All) });
                foreach (System.ComponentModel.PropertyDescriptor pd in pdc)
                {
                    System.ComponentModel.DependencyPropertyDescriptor dpd = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(pd);
                    // A property is offered only when PropertyNotDefault reports a non-default
                    // value and its type is a number, bool, string, Brush or enum, which are the
                    // kinds mapped to an editor at the end of this handler.
                    if (dpd != null && PropertyNotDefault(SelectedItem.Control, dpd.Name))
                    {
                        if (dpd.PropertyType == typeof(int) || dpd.PropertyType == typeof(int?) || dpd.PropertyType == typeof(byte) || dpd.PropertyType == typeof(byte?)
                              || dpd.PropertyType == typeof(short) || dpd.PropertyType == typeof(short?)
                              || dpd.PropertyType == typeof(long) || dpd.PropertyType == typeof(long?)
                              || dpd.PropertyType == typeof(double) || dpd.PropertyType == typeof(double?)
                              || dpd.PropertyType == typeof(decimal) || dpd.PropertyType == typeof(decimal?)
                              || dpd.PropertyType == typeof(bool) || dpd.PropertyType == typeof(bool?)
                              || dpd.PropertyType == typeof(string)  || dpd.PropertyType ==typeof(Brush) || dpd.PropertyType.IsSubclassOf(typeof(Brush)) || dpd.PropertyType.IsEnum)
                            lM.Add(new AddProp() { dp = dpd });
                    }
                }
                // The second pass uses reflection and adds only names that are not already in the
                // list, so a property found both ways appears once.
                System.Reflection.PropertyInfo[] C_Properties = SelectedItem.Control.GetType().GetProperties();
                foreach (System.Reflection.PropertyInfo pi in C_Properties)
                    if (!lM.Any(w => w.Name == pi.Name) && PropertyNotDefault(SelectedItem.Control, pi.Name))
                    {
                        if (pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?) || pi.PropertyType == typeof(byte) || pi.PropertyType == typeof(byte?)
                              || pi.PropertyType == typeof(short) || pi.PropertyType == typeof(short?)
                              || pi.PropertyType == typeof(long) || pi.PropertyType == typeof(long?)
                              || pi.PropertyType == typeof(double) || pi.PropertyType == typeof(double?)
                              || pi.PropertyType == typeof(decimal) || pi.PropertyType == typeof(decimal?)
                              || pi.PropertyType == typeof(bool) || pi.PropertyType == typeof(bool?)
                              || pi.PropertyType == typeof(string) || pi.PropertyType == typeof(Brush) || pi.PropertyType.IsSubclassOf(typeof(Brush)) || pi.PropertyType.IsEnum)
                            lM.Add(new AddProp() { pi = pi });
                    }
                if (lM.Count > 0)
                {
                    // The list is sorted by name before preselection, so the remembered index
                    // refers to a position in this sorted order.
                    lM = lM.OrderBy(o => o.Name).ToList();
                    AddProp ap = null;
                    // Preselection prefers the property picked last time by name, then the same
                    // list position as last time, then the first entry. For example, if "Width"
                    // was picked at index 5 and is absent now, entry 5 of the new list is
                    // selected; if the list has only 3 entries, the first is selected.
                    if (!string.IsNullOrWhiteSpace(recentPropName)) ap = lM.FirstOrDefault(w => w.Name == recentPropName);
                    if (ap == null)
                    {
                        if (recentPropIndex >= 0 && recentPropIndex < lM.Count) ap = lM[recentPropIndex];
                        else ap = lM.FirstOrDefault();
                    }
                    // The dialog shows the list across both columns, with Ok and Cancel in the
                    // 27-high bottom row.
                    Grid g = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(3) };
                    g.RowDefinitions.Add(new RowDefinition()); g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(27) });
                    g.ColumnDefinitions.Add(new ColumnDefinition());
                    g.ColumnDefinitions.Add(new ColumnDefinition());

                    ListBox lsb = new ListBox()
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        ItemsSource = lM,
                        DisplayMemberPath = "Name",
                    };
                    g.Children.Add(lsb);
                    lsb.SelectedItem = ap;
                    if (ap != null) lsb.ScrollIntoView(ap);
                    Grid.SetColumnSpan(lsb, 10);
                    // IsDefault and IsCancel bind Enter to Ok and Esc to Cancel.
                    dtovButton cmOk = new dtovButton() { Content = "Ok", Width = 70, HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
                    g.Children.Add(cmOk);
                    Grid.SetRow(cmOk, 10);
                    dtovButton cmCancel = new dtovButton() { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center, Width = 70, IsCancel = true };
                    g.Children.Add(cmCancel);
                    Grid.SetRow(cmCancel, 10); Grid.SetColumn(cmCancel, 10);

                    Window wnd = new Window() { WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "Select Property" };
                    wnd.Content = g;
                    // Set only when the dialog closes through Ok. Cancel or closing the window
                    // leaves it false, and the handler then stops after ShowDialog.
                    bool Ok = false;
                    cmOk.Click += (ss, aa) =>
                    {
                        if (lsb.SelectedItem == null)
                        {
                            MessageBox.Show("Select Property in list!");
                            return;
                        }
                        Ok = true;
                        if (lsb.SelectedItem != null) recentPropName = ((AddProp)lsb.SelectedItem).Name;
                        else recentPropName = "";
                        // The position is kept as well as the name, for the index fallback in
                        // preselection.
                        recentPropIndex = lsb.SelectedIndex;
                        wnd.Close();
                    };
                    // A double click raises Ok's click event, so it goes through the same
                    // empty-selection check.
                    lsb.MouseDoubleClick += (ss, aa) => { cmOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
                    // Owned by the active window; ShowDialog blocks until the dialog closes.
                    wnd.Owner = RalraDor.GetActiveWindow();
                    wnd.ShowDialog();
                    if (!Ok) return;
                    AddProp si = (AddProp)lsb.SelectedItem;

                    // Refuses a property that already has an editor for the selected item. Editors
                    // whose binding source is another item are skipped with continue. An editor
                    // with no binding, or one bound to the selected item, counts as a duplicate.
                    foreach (object ob in Properties.Children)
                    {
                        if (ob is SPPropAddStringProp)
                        {
                            if (((SPPropAddStringProp)ob).PropName == si.Name)
                            {
                                var exp = ((SPPropAddStringProp)ob).txValue.GetBindingExpression(TextBox.TextProperty);
                                if (exp != null)
                                {
                                    if (exp.ParentBinding != null && exp.ParentBinding.Source != SelectedItem) continue;
                                }
                                MessageBox.Show("Property is already in list!");
                                return;
                            }
                        }
                        else if (ob is SPPropAddBoolProp)
                        {
                            if (((SPPropAddBoolProp)ob).PropName == si.Name)
                            {
                                var exp = ((SPPropAddBoolProp)ob).ckValue.GetBindingExpression(CheckBox.IsCheckedProperty);
                                if (exp != null)
                                {
                                    if (exp.ParentBinding != null && exp.ParentBinding.Source != SelectedItem) continue;
                                }
                                MessageBox.Show("Property is already in list!");
                                return;
                            }
                        }
                        else if (ob is SPPropAddBrushProp)
                        {
                            if (((SPPropAddBrushProp)ob).PropName == si.Name)
                            {
                                var exp = ((SPPropAddBrushProp)ob).SPBrushRect.GetBindingExpression(Shape.FillProperty);
                                if (exp != null)
                                {
                                    if (exp.ParentBinding != null && exp.ParentBinding.Source != SelectedItem) continue;
                                }
                                MessageBox.Show("Property is already in list!");
                                return;
                            }
                        }
                        else if (ob is SPPropAddEnum)
                        {
                            if (((SPPropAddEnum)ob).PropName == si.Name)
                            {
                                var exp = ((SPPropAddEnum)ob).cbValue.GetBindingExpression(Selector.SelectedValueProperty);
                                if (exp != null)
                                {
                                    if (exp.ParentBinding != null && exp.ParentBinding.Source != SelectedItem) continue;
                                }
                                MessageBox.Show("Property is already in list!");
                                return;
                            }
                        }
                        else if (ob is SPProperty)
                        {
                            // Plain SPProperty rows are matched by name and count only while
                            // visible.
                            if (((SPProperty)ob).PropName == si.Name && ((SPProperty)ob).Visibility == Visibility.Visible) { MessageBox.Show("Property is already in list!"); return; }
                        }
                    }
                    // Picks the editor by property type, the same way for dependency and reflected
                    // properties. bool and bool? get SPPropAddBoolProp, Brush types
                    // SPPropAddBrushProp, enums SPPropAddEnum, and everything else, numbers and
                    // strings, SPPropAddStringProp.
                    SPPropAddProp sp = null;
                    if (si.dp != null)
                    {
                        if (si.dp.PropertyType == typeof(bool) || si.dp.PropertyType == typeof(bool?))
                            sp = new SPPropAddBoolProp(si.Name, SelectedItem);
                        else if (si.dp.PropertyType == typeof(Brush) || si.dp.PropertyType.IsSubclassOf(typeof(Brush)))
                            sp = new SPPropAddBrushProp(si.Name, SelectedItem);
                        else if (si.dp.PropertyType.IsEnum)
                            sp = new SPPropAddEnum(si.Name, SelectedItem);
                        else sp = new SPPropAddStringProp(si.Name, SelectedItem);
                    }
                    else if (si.pi != null)
                    {
                        if (si.pi.PropertyType == typeof(bool) || si.pi.PropertyType == typeof(bool?))
                            sp = new SPPropAddBoolProp(si.Name, SelectedItem);
                        else if (si.pi.PropertyType == typeof(Brush) || si.pi.PropertyType.IsSubclassOf(typeof(Brush)))
                            sp = new SPPropAddBrushProp(si.Name, SelectedItem);
                        else if (si.pi.PropertyType.IsEnum)
                            sp = new SPPropAddEnum(si.Name, SelectedItem);
                        else sp = new SPPropAddStringProp(si.Name, SelectedItem);
                    }
                    // The new editor is appended at the end of Properties, scrolled into view and
                    // marked as an override.
                    Properties.Children.Add(sp); sp.BringIntoView(); sp.Override = true;
                    var win = RalraDor.GetParentOfType<RalraDor>(this);
                    if (win != null) win.HasChanges = true;
                }
            };

            CMCode.Click += (s, a) =>
            {
                // Nothing happens without an active window or a selected item that has a control.
                Window wnd = RalraDor.GetActiveWindow();
                if (wnd == null) return;
                if (SelectedItem == null || SelectedItem.Control == null) return;
                Window advw = new Window() { Width = 777, Height = 777, WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "C-Sharp code to initialize " + SelectedItem.ControlName };
                if (DTOBrushes.DialogsBG != null) advw.Background = DTOBrushes.DialogsBG;
                // The editor gets a fresh instance of the selected control's type from
                // Activator.CreateInstance, not the designed control. That call needs a public
                // parameterless constructor.
                var dvc = new RalraDorCSCode(RalraDor.GetParentOfType<RalraDor>(this))
                {
                    Control = (FrameworkElement)System.Activator.CreateInstance(SelectedItem.Control.GetType()),
                    ControlName = SelectedItem.ControlName
                };
                dvc.lbCode.Content = "C# code. Refer to control as " + SelectedItem.ControlName;
                dvc.txCode.Text = SelectedItem.InitCode ?? "";
                // InitCodeUsing and InitCodeAssemblies are stored as comma-separated text. Each
                // piece becomes one row in the editor's namespaces or assemblies list, with any
                // spaces around commas kept as they are.
                if (!string.IsNullOrWhiteSpace(SelectedItem.InitCodeUsing))
                    foreach (string ns in SelectedItem.InitCodeUsing.Split(new char[] { ',' })) dvc.namespaces.Add(new RalraDorCSCode.nsp() { ns = ns });
                if (!string.IsNullOrWhiteSpace(SelectedItem.InitCodeAssemblies))
                    foreach (string an in SelectedItem.InitCodeAssemblies.Split(new char[] { ',' })) dvc.assemblies.Add(new RalraDorCSCode.asm() { anm = an });
                advw.Content = dvc;
                advw.ShowDialog();
                // Only an accepted dialog (DialogResult true) writes anything back; otherwise the
                // item is left unchanged.
                if (advw.DialogResult != true) return;
                // Both lists are rebuilt from the edited rows. Blank rows are skipped and a comma
                // is added only before entries after the first, e.g. rows "System", "",
                // "System.Linq" give "System,System.Linq".
                SelectedItem.InitCodeUsing = "";
                SelectedItem.InitCodeAssemblies = "";
                if(dvc.namespaces.Count > 0)
                {
                    foreach(var nsp in dvc.namespaces)
                    {
                        if(!string.IsNullOrWhiteSpace(nsp.ns))
                            SelectedItem.InitCodeUsing += (string.IsNullOrWhiteSpace(SelectedItem.InitCodeUsing) ? "" : ",")+ nsp.ns;
                    }
                }
                if (dvc.assemblies.Count > 0)
                {
                    foreach (var asm in dvc.assemblies)
                    {
                        if (!string.IsNullOrWhiteSpace(asm.anm))
                            SelectedItem.InitCodeAssemblies += (string.IsNullOrWhiteSpace(SelectedItem.InitCodeAssemblies) ? "" : ",") + asm.anm;
                    }
                }
                SelectedItem.InitCode = dvc.txCode.Text ?? "";
                var topwin = RalraDor.GetParentOfType<RalraDor>(this);
                if(topwin != null)
                {
                    // The whole design is serialized, the preview area and tree are cleared, and
                    // both are rebuilt from the JSON, so every node object is new afterwards. The
                    // CID saved beforehand locates the new node for the same control so it can be
                    // reselected. If ToJSON returns null, nothing is rebuilt and HasChanges is not
                    // set, though the item already holds the new code.
                    var jj = topwin.ToJSON();
                    if (jj != null)
                    {
                        Guid cid = SelectedItem.CID;
                        topwin.Preview.Area.Children.Clear();
                        topwin.TreePanel.Tree.Items.Clear();
                        topwin.FromJSON(jj, null);
                        var di = topwin.TreePanel.FindItemById(cid);
                        if (di != null) di.IsSelected = true;
                        topwin.HasChanges = true;
                    }
                }
            };
            // Runs only when the owning window's ClassLib path names an existing file. That file
            // is parsed as JSON, its libnamespace value is shown and offered to EnterLibNameSpace,
            // and the answer is written back into the same file.
            CMLibNS.Click += (s, a) =>
            {
                var win = RalraDor.GetParentOfType<RalraDor>(this);
                if (win != null && System.IO.File.Exists(win.ClassLib))
                {
                    JObject jlbn = JObject.Parse(System.IO.File.ReadAllText(win.ClassLib));
                    if (jlbn != null)
                    {
                        txLibNameSpace.Text = RalraDor.GetJString(jlbn, "libnamespace");
                        string sli = win.EnterLibNameSpace(txLibNameSpace.Text);
                        // A blank answer cancels and leaves the file as it was.
                        if (string.IsNullOrWhiteSpace(sli)) return;
                        jlbn["libnamespace"] = sli;
                        // If writing fails, the error is shown and txLibNameSpace keeps the value
                        // read from the file, so the box never shows a namespace that was not
                        // saved.
                        try { System.IO.File.WriteAllText(win.ClassLib, jlbn.ToString()); }
                        catch (Exception ex) { MessageBox.Show("Unable to save changes!\r\n" + RalraDor.GetExceptionMessage(ex)); return; }
                        txLibNameSpace.Text = sli;
                        win.HasChanges = true;
                    }
                }
            };



            // Incremental search on key release. Navigation keys and Space are ignored so that
            // moving the caret does not start a new search, and empty text only disables Next.
            TXFind.PreviewKeyUp += (s, a) =>
            {
                if (RalraDor.IsNavigationKey(a.Key) || a.Key == System.Windows.Input.Key.Space) return;
                string txt = (TXFind.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(txt))
                {
                    cmNext.IsEnabled = false;
                    return;
                }
                // No starting item is passed here, whereas cmNext passes the current item. A match
                // is selected in the tree, shown and scrolled into view, and its control is handed
                // to RalraDor._selectitems and _focusto before the properties are reloaded.
                var itm = FindItemByText(txt, rbSubstr.IsChecked == true, null);
                if(itm!=null)
                {
                    itm.IsSelected = true;
                    itm.ShowControl();
                    itm.BringIntoView();
                    if (itm.Control != null)
                    {
                        RalraDor._selectitems(itm.Control);
                        RalraDor._focusto(itm.Control);
                    }
                    LoadControlProperties();
                    // After a match, Next is enabled; with no match it is disabled.
                    cmNext.IsEnabled = true;
                }
                else cmNext.IsEnabled = false;

            };

            cmNext.Click += (s, a) =>
            {
                // Next first checks that the current item still matches the find text, using the
                // same test as the selection handler, and does nothing if it does not.
                if (SelectedItem != null && !string.IsNullOrWhiteSpace(TXFind.Text))
                {
                    string txt = TXFind.Text.Trim().ToUpper();
                    if (rbSubstr.IsChecked == true)
                    {
                        if (!SelectedItem.ControlName.ToUpper().Contains(txt)) return;
                    }
                    else
                    {
                        if (!SelectedItem.ControlName.ToUpper().StartsWith(txt)) return;
                    }
                    // Searches again starting from the current item with the upper-cased text, and
                    // handles a match the same way as typing does. When there is no further match,
                    // Next is disabled.
                    var itm = FindItemByText(txt, rbSubstr.IsChecked == true, SelectedItem);
                    if (itm != null)
                    {
                        itm.IsSelected = true;
                        itm.ShowControl();
                        itm.BringIntoView();
                        if (itm.Control != null)
                        {
                            RalraDor._selectitems(itm.Control);
                            RalraDor._focusto(itm.Control);
                        }
                        LoadControlProperties();
                        cmNext.IsEnabled = true;
                    }
                    else cmNext.IsEnabled = false;
                }
            };

        }
    }
}
