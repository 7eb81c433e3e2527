/*
 * Builds and refreshes a property editor for the control selected in a tree, and searches and
 * retags that tree. SPProperty rows pair an override checkbox with editors; the Override setter
 * records the property on the selected RalraDorControl in PropertiesChanged and
 * PropertiesInherited, or resets it and rebuilds the panel through LoadControlProperties. The
 * SPPropAdd* rows bind editors to "Control.<name>" on one RalraDorControl. LoadControlProperties
 * shows only the rows bound to the selected item, raises change notifications for the panel's own
 * bound properties, shows fixed sections by reflecting on the control type, and syncs each row's
 * override state. The Find* helpers walk Tree.Items depth first, descending into TreeViewItem
 * children.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;


#pragma warning disable CS0168
namespace RalraDor
{
    public partial class DTOTreePanel : Grid, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared, fully opaque light gray brush: alpha 0xFF with equal red, green and blue of
        /// 0xDE.
        /// </summary>
        public static Brush ControlSetBG = new SolidColorBrush(Color.FromArgb(0xFF, 0xDE, 0xDE, 0xDE));
        /// <summary>
        /// Holds at most one of three member descriptors for a property that can be added to the
        /// editor; Name reports whichever one is set.
        /// </summary>
        public class AddProp
        {
            public DependencyPropertyDescriptor dp { get; set; }
            public System.Reflection.PropertyInfo pi { get; set; }
            public System.Reflection.FieldInfo fi { get; set; }
            /// <summary>
            /// Checks dp, then pi, then fi and returns the first non-null one's name, or an empty
            /// string when all three are null.
            /// </summary>
            public string Name
            {
                get
                {
                    if (dp != null)
                        return dp.Name;
                    else if (pi != null)
                        return pi.Name;
                    else if (fi != null)
                        return fi.Name;
                    else
                        return "";
                }
                // Assignments are ignored, so Name always reflects the descriptors.
                set
                {
                }
            }
        }
        /// <summary>
        /// Common base for rows built for one extra property of one control; it inherits the
        /// override checkbox and override handling from SPProperty.
        /// </summary>
        public class SPPropAddProp : SPProperty
        {
            public SPPropAddProp(string PropName) : base(PropName)
            { }
        }

        /// <summary>
        /// Row with a label and text box bound to a string property of the wrapped control.
        /// </summary>
        public class SPPropAddStringProp : SPPropAddProp
        {
            public dtovTextBox txValue { get; set; }
            public SPPropAddStringProp(string PropName, RalraDorControl src) : base(PropName)
            {
                Children.Add(new Label() { Width = 177, Content = PropName });
                txValue = new dtovTextBox() { Width = 177 };
                // The path "Control." + PropName reads the property off src.Control; with
                // LostFocus the typed text is written back only when the box loses focus, not on
                // each keystroke.
                txValue.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Control." + PropName) { Source = src, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });
                Children.Add(txValue);
            }
        }
        /// <summary>
        /// Row with a label and check box bound to a bool property of the wrapped control.
        /// </summary>
        public class SPPropAddBoolProp : SPPropAddProp
        {
            public dtovCheckBox ckValue { get; set; }
            public SPPropAddBoolProp(string PropName, RalraDorControl src) : base(PropName)
            {
                Children.Add(new Label() { Width = 177, Content = PropName });
                ckValue = new dtovCheckBox();
                ckValue.SetBinding(dtovCheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Control." + PropName) { Source = src });
                Children.Add(ckValue);
            }
        }
        /// <summary>
        /// Row that previews a brush property in a rectangle and opens a brush editor from the
        /// "..." button.
        /// </summary>
        public class SPPropAddBrushProp : SPPropAddProp
        {
            public System.Windows.Shapes.Rectangle SPBrushRect = new System.Windows.Shapes.Rectangle() { Width = 50, Height = 20, Stroke = new SolidColorBrush(Colors.Transparent), StrokeThickness = 3 };
            public dtovButton SPBrushCmSet = new dtovButton() { Content = "...", Width = 20 };
            public SPPropAddBrushProp(string PropName, RalraDorControl src) : base(PropName)
            {
                Children.Add(new Label() { Width = 177, Content = PropName });
                Children.Add(SPBrushRect);
                Children.Add(SPBrushCmSet);
                // The rectangle's Fill follows the control's brush, so the preview shows the
                // current value; the click handler refreshes it by hand after an edit.
                SPBrushRect.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Control." + PropName) { Source = src });

                // Reads the current brush by reflection, lets the user edit it, then writes the
                // result back and records where its image came from.
                SPBrushCmSet.Click += (s, a) =>
                {
                    if (src != null && src.Control != null)
                    {

                        System.Reflection.PropertyInfo pi = src.Control.GetType().GetProperty(PropName);
                        if (pi != null)
                        {
                            // The cast requires the named property to hold a Brush.
                            Brush brush = (Brush)pi.GetValue(src.Control);

                            // The second argument is the absolute URI of the image when the brush
                            // is an ImageBrush over a BitmapImage with an absolute UriSource; a
                            // SolidColorBrush or a relative URI gives "". The third is the stored
                            // image path from PropertiesMetaData, or "" when the key is absent.
                            DTOBrush newbrush = DTOBrushes.EditBrush(new DTOBrush(brush,
                                ((brush is ImageBrush) && ((ImageBrush)brush).ImageSource is System.Windows.Media.Imaging.BitmapImage && ((System.Windows.Media.Imaging.BitmapImage)((ImageBrush)brush).ImageSource).UriSource?.IsAbsoluteUri == true ? ((System.Windows.Media.Imaging.BitmapImage)((ImageBrush)brush).ImageSource).UriSource.AbsoluteUri : ""),
                                (src.PropertiesMetaData.ContainsKey(PropName + "_ImagePathInAssembly") ? src.PropertiesMetaData[PropName + "_ImagePathInAssembly"].ToString() : "")),
                                SPBrushRect, "");

                            // A null result leaves the control, metadata and change flag
                            // untouched.
                            if (newbrush != null)
                            {
                                pi.SetValue(src.Control, newbrush.brush);
                                // For PropName "Background" the key is
                                // "Background_ImagePathInAssembly", the same key read when the
                                // editor opens, so the next edit starts from this path.
                                src.PropertiesMetaData[PropName + "_ImagePathInAssembly"] = DTOBrushes.EditBrushImagePathInAssembly;
                                // Raised on this row, which inherits SPProperty's PropertyChanged.
                                NotifyPropertyChanged(PropName);
                                System.Windows.Data.BindingExpression be = SPBrushRect.GetBindingExpression(System.Windows.Shapes.Shape.FillProperty);
                                if (be != null)
                                    be.UpdateTarget();

                                // Flags the enclosing RalraDor as having changes only after the
                                // new brush is applied.
                                RalraDor.GetParentOfType<RalraDor>(this).HasChanges = true;
                            }

                        }
                    }
                };
            }
        }
        /// <summary>
        /// Row with a non-editable combo box listing every value of an enum property of the wrapped
        /// control.
        /// </summary>
        public class SPPropAddEnum : SPPropAddProp
        {
            public dtovComboBox cbValue { get; set; }
            public SPPropAddEnum(string PropName, RalraDorControl src) : base(PropName)
            {
                Children.Add(new Label() { Width = 177, Content = PropName });
                cbValue = new dtovComboBox() { Width = 200, IsEditable = false };
                cbValue.SetBinding(dtovComboBox.SelectedValueProperty, new System.Windows.Data.Binding("Control." + PropName) { Source = src });
                Children.Add(cbValue);
                // Needs src.Control to have a public property named PropName whose type is an
                // enum; each of its values becomes one item.
                foreach (object o in Enum.GetValues(src.Control.GetType().GetProperty(PropName).PropertyType))
                    cbValue.Items.Add(o);
            }
        }

        /// <summary>
        /// Horizontal row for a named property; unlike SPProperty it has no override checkbox.
        /// </summary>
        public class SPDTOProperty : StackPanel
        {
            public string PropName { get; set; }
            public SPDTOProperty(string propName)
            {
                Orientation = Orientation.Horizontal;
                PropName = propName;
                Margin = new System.Windows.Thickness(1);
                VerticalAlignment = System.Windows.VerticalAlignment.Center;
            }
        }
        public partial class SPProperty : StackPanel, INotifyPropertyChanged
        {
            /// <summary>
            /// Backing value of Override; LoadControlProperties assigns it directly to sync state
            /// without running the setter's side effects.
            /// </summary>
            public bool _override = false;
            public string PropName { get; set; }
            /// <summary>
            /// Optional callback that DisplayControls runs after setting the editors' enabled
            /// state.
            /// </summary>
            public Action OnDisplayControls;
            public dtovCheckBox ckSet = new dtovCheckBox() { Content = "", VerticalAlignment = System.Windows.VerticalAlignment.Center, IsTabStop = false };
            public Func<bool> Reset;
            public SPProperty(string propName)
            {
                Orientation = Orientation.Horizontal;
                Children.Add(ckSet);
                PropName = propName;
                Margin = new System.Windows.Thickness(1);
                // Two-way link between the checkbox and Override, so ticking it runs the setter
                // below.
                ckSet.SetBinding(dtovCheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Override") { Source = this });
            }

            #region PROPERTIES

            public bool Override
            {
                get
                {
                    return _override;
                }
                set
                {
                    // The setter works on the tree panel's selected item, found among this row's
                    // ancestors.
                    DTOTreePanel treePanel = (DTOTreePanel)RalraDor.GetParentOfType(this, typeof(DTOTreePanel));
                    // Without a tree panel, a selection or a selected control there is nothing to
                    // record; the box is unticked and _override keeps its old value.
                    if (treePanel == null || treePanel.SelectedItem == null || treePanel.SelectedItem.Control == null)
                    {
                        ckSet.IsChecked = false;
                        return;
                    }

                    _override = value;
                    // Ticking records the property name once in PropertiesChanged and, if not
                    // already there, puts the current value at the front of PropertiesInherited.
                    if (value)
                    {
                        //set PropertiesChanged
                        if (!treePanel.SelectedItem.PropertiesChanged.Contains(PropName))
                            treePanel.SelectedItem.PropertiesChanged.Add(PropName);

                        //set PropertiesInherited
                        if (!treePanel.SelectedItem.PropertiesInherited.Any(w => w.name == PropName))
                            treePanel.SelectedItem.PropertiesInherited.Insert(0, new RalraDorControl.InheritedProperty() { name = PropName, value = treePanel.SelectedItem.GetPropVal(PropName) });
                    }
                    else
                    {

                        // set current value to inherited value
                        ResetProperty();

                        //remove PropertiesChanged
                        treePanel.SelectedItem.PropertiesChanged.Remove(PropName);

                        // Rebuilds the whole panel from the selected item, which also re-syncs
                        // every row's _override from PropertiesChanged.
                        treePanel.LoadControlProperties();


                    }
                    NotifyPropertyChanged("Override");
                    DisplayControls();


                }
            }
            #endregion
            /// <summary>
            /// Enables or disables every child except the checkbox according to Override, then runs
            /// OnDisplayControls if set.
            /// </summary>
            public void DisplayControls()
            {
                foreach (System.Windows.FrameworkElement fe in Children)
                {
                    if (fe != ckSet)
                        fe.IsEnabled = Override;
                }
                if (OnDisplayControls != null)
                    OnDisplayControls();
            }

            #region INotifyPropertyChanged
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            #endregion
        }

        /// <summary>
        /// Refreshes the editor for SelectedItem: hides the panel when nothing is selected,
        /// otherwise updates bindings, shows only sections that fit the control type, rebuilds grid
        /// row and column lists and syncs override state.
        /// </summary>
        public void LoadControlProperties()
        {
            if (SelectedItem == null || SelectedItem.Control == null)
            {
                Properties.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // True only when the selected item is the first entry of Tree.Items; IndexOf returns
            // -1 for nested items, so they count as not the container.
            bool ContainerIsTree = Tree.Items.IndexOf(SelectedItem) == 0;

            // The name can be edited only for items marked Added, never for the container.
            SPName.IsEnabled = !ContainerIsTree && SelectedItem.Added;

            // Removal is allowed for added items or items with a non-blank MemberOf, but never for
            // the container.
            CMRemoveControl.IsEnabled = (!ContainerIsTree && (SelectedItem.Added || !string.IsNullOrWhiteSpace(SelectedItem.MemberOf)));


            // Each name raised here makes bindings to that panel property re-read it for the newly
            // selected item.
            NotifyPropertyChanged("ClassName");
            NotifyPropertyChanged("CreateLayoutMethodName");


            NotifyPropertyChanged("CtrName");
            NotifyPropertyChanged("GridRow");
            NotifyPropertyChanged("GridRowSpan");
            NotifyPropertyChanged("GridColumn");
            NotifyPropertyChanged("GridColumnSpan");
            NotifyPropertyChanged("MarginLeft");
            NotifyPropertyChanged("MarginTop");
            NotifyPropertyChanged("MarginRight");
            NotifyPropertyChanged("MarginBottom");
            NotifyPropertyChanged("PaddingLeft");
            NotifyPropertyChanged("PaddingTop");
            NotifyPropertyChanged("PaddingRight");
            NotifyPropertyChanged("PaddingBottom");

            NotifyPropertyChanged("HAlignment");
            NotifyPropertyChanged("HCAlignment");
            NotifyPropertyChanged("VAlignment");
            NotifyPropertyChanged("BackGround");
            NotifyPropertyChanged("ForeGround");
            NotifyPropertyChanged("BorderBrush");
            NotifyPropertyChanged("Stroke");

            NotifyPropertyChanged("BorderLeft");
            NotifyPropertyChanged("BorderTop");
            NotifyPropertyChanged("BorderRight");
            NotifyPropertyChanged("BorderBottom");
            NotifyPropertyChanged("StrokeLeft");
            NotifyPropertyChanged("StrokeTop");
            NotifyPropertyChanged("StrokeRight");
            NotifyPropertyChanged("StrokeBottom");
            NotifyPropertyChanged("StrokeThickness");

            NotifyPropertyChanged("CtrText");
            NotifyPropertyChanged("CtrContent");
            NotifyPropertyChanged("CtrHeader");
            NotifyPropertyChanged("ImageSource");
            NotifyPropertyChanged("Orientation");
            NotifyPropertyChanged("NotInWPF");
            NotifyPropertyChanged("CtrWPFClass");
            NotifyPropertyChanged("SelectedItem");
            NotifyPropertyChanged("Shadow");
            NotifyPropertyChanged("CtrToolTip");


            NotifyPropertyChanged("DesignHeight");
            NotifyPropertyChanged("DesignWidth");
            NotifyPropertyChanged("ImageSourcePathInAssembly");
            NotifyPropertyChanged("VisualTreeLocationParentName");
            NotifyPropertyChanged("VisualTreeLocationPreviousName");
            NotifyPropertyChanged("WPFClassFullName");
            NotifyPropertyChanged("WPFClassAssembly");
            NotifyPropertyChanged("WPFClassAssemblyFile");
            NotifyPropertyChanged("MemberOfName");

            // Grid sections are rebuilt from the grid's own RowDefinitions and ColumnDefinitions
            // each time a grid is selected.
            if (SelectedItem.Control is Grid)
            {
                SPGridRowsSet.Visibility = System.Windows.Visibility.Visible;
                // Keeps the first child of each list and removes the rest, so reloading does not
                // pile up duplicate rows.
                while (SPGridRows.Children.Count > 1)
                    SPGridRows.Children.RemoveAt(1);
                SPGridRowsAddSet.Visibility = System.Windows.Visibility.Visible;
                while (SPGridRowsAdd.Children.Count > 1)
                    SPGridRowsAdd.Children.RemoveAt(1);
                Grid grd = (Grid)SelectedItem.Control;
                if (grd.RowDefinitions != null)
                {
                    int i = 0;
                    foreach (System.Windows.Controls.RowDefinition rd in grd.RowDefinitions)
                    {
                        // Passes unit type, size, index as text and whether the Tag is "added"; a
                        // row of height 2* at position 0 gives Star, 2, "0".
                        AddGridRow(rd.Height.GridUnitType, rd.Height.Value, i.ToString(), rd.Tag != null && rd.Tag.ToString() == "added");
                        i++;
                    }
                }
                SPGridColumnsSet.Visibility = System.Windows.Visibility.Visible;
                while (SPGridColumns.Children.Count > 1)
                    SPGridColumns.Children.RemoveAt(1);
                SPGridColumnsAddSet.Visibility = System.Windows.Visibility.Visible;
                while (SPGridColumnsAdd.Children.Count > 1)
                    SPGridColumnsAdd.Children.RemoveAt(1);
                if (grd.ColumnDefinitions != null)
                {
                    int i = 0;
                    foreach (System.Windows.Controls.ColumnDefinition cd in grd.ColumnDefinitions)
                    {
                        AddGridColumn(cd.Width.GridUnitType, cd.Width.Value, i.ToString(), cd.Tag != null && cd.Tag.ToString() == "added");
                        i++;
                    }
                }

            }
            else
            {
                SPGridRowsSet.Visibility = System.Windows.Visibility.Collapsed;
                SPGridColumnsSet.Visibility = System.Windows.Visibility.Collapsed;
                SPGridRowsAddSet.Visibility = System.Windows.Visibility.Collapsed;
                SPGridColumnsAddSet.Visibility = System.Windows.Visibility.Collapsed;
            }
            // Image settings appear only for Image controls and orientation only for StackPanel.
            SPImageSource.Visibility = SelectedItem.Control is Image ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            SPImageStretch.Visibility = SelectedItem.Control is Image ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            SPOrientation.Visibility = SelectedItem.Control is StackPanel ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            Type selectedType = SelectedItem.Control.GetType();

            // Each section is shown only if the control's type has a public property of that name;
            // a Border has BorderBrush but no Foreground, so only the border brush section
            // appears.
            SPBackGround.Visibility = selectedType.GetProperty("Background") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPForeground.Visibility = selectedType.GetProperty("Foreground") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPBorder.Visibility = selectedType.GetProperty("BorderBrush") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPStroke.Visibility = selectedType.GetProperty("Stroke") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPBorderThickness.Visibility = selectedType.GetProperty("BorderThickness") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPStrokeThickness.Visibility = selectedType.GetProperty("StrokeThickness") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            SPText.Visibility = selectedType.GetProperty("Text") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPContent.Visibility = selectedType.GetProperty("Content") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPHeader.Visibility = selectedType.GetProperty("Header") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            SPFontName.Visibility = selectedType.GetProperty("FontFamily") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPFontSize.Visibility = selectedType.GetProperty("FontSize") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPFontBold.Visibility = selectedType.GetProperty("FontWeight") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPFontItalic.Visibility = selectedType.GetProperty("FontStyle") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPFontUnderline.Visibility = selectedType.GetProperty("TextDecorations") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            SPHeight.Visibility = selectedType.GetProperty("Height") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPWidth.Visibility = selectedType.GetProperty("Width") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPMaxHeight.Visibility = selectedType.GetProperty("MaxHeight") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPMaxWidth.Visibility = selectedType.GetProperty("MaxWidth") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPMinHeight.Visibility = selectedType.GetProperty("MinHeight") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPMinWidth.Visibility = selectedType.GetProperty("MinWidth") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            SPHCAlignment.Visibility = selectedType.GetProperty("HorizontalContentAlignment") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPVCAlignment.Visibility = selectedType.GetProperty("VerticalContentAlignment") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            // Tree location is hidden for the container and editable only for items that were not
            // added and have VisualTreeLocation marked as changed.
            SPVisualTreeLocation.Visibility = ContainerIsTree ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            SPVisualTreeLocation.IsEnabled = (!SelectedItem.Added && SelectedItem.PropertiesChanged.Contains("VisualTreeLocation"));

            SPPadding.Visibility = selectedType.GetProperty("Padding") == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;


            // special properties
            foreach (object obj in Properties.Children)
            {
                // Each added-property row was bound to one RalraDorControl when built; it is shown
                // only when that source is the selected item, so rows built for other controls are
                // collapsed.
                if (obj is SPPropAddBoolProp)
                {
                    System.Windows.Data.BindingExpression be = ((SPPropAddBoolProp)obj).ckValue.GetBindingExpression(dtovCheckBox.IsCheckedProperty);
                    ((SPPropAddProp)obj).Visibility = (be != null && be.ParentBinding != null && be.ParentBinding.Source == SelectedItem) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                else if (obj is SPPropAddStringProp)
                {
                    System.Windows.Data.BindingExpression be = ((SPPropAddStringProp)obj).txValue.GetBindingExpression(TextBox.TextProperty);
                    ((SPPropAddProp)obj).Visibility = (be != null && be.ParentBinding != null && be.ParentBinding.Source == SelectedItem) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                else if (obj is SPPropAddBrushProp)
                {
                    System.Windows.Data.BindingExpression be = ((SPPropAddBrushProp)obj).SPBrushRect.GetBindingExpression(System.Windows.Shapes.Shape.FillProperty);
                    ((SPPropAddProp)obj).Visibility = (be != null && be.ParentBinding != null && be.ParentBinding.Source == SelectedItem) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    // Brush rows re-read their value so the preview shows the selected control's
                    // current brush.
                    if (((SPPropAddProp)obj).Visibility == System.Windows.Visibility.Visible)
                        be.UpdateTarget();
                }
                else if (obj is SPPropAddEnum)
                {
                    System.Windows.Data.BindingExpression be = ((SPPropAddEnum)obj).cbValue.GetBindingExpression(ComboBox.SelectedValueProperty);
                    ((SPPropAddProp)obj).Visibility = (be != null && be.ParentBinding != null && be.ParentBinding.Source == SelectedItem) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    // Enum rows re-read the selection for the same reason.
                    if (((SPPropAddProp)obj).Visibility == System.Windows.Visibility.Visible)
                        be.UpdateTarget();
                }
                // Not an else branch, so the added-property rows, which derive from SPProperty,
                // are also synced here.
                if (obj is SPProperty)
                {
                    // Sets the field rather than Override, so no reset or list edit happens and
                    // the setter's call back into this method cannot recur.
                    if (SelectedItem.PropertiesChanged.Contains(((SPProperty)obj).PropName))
                        ((SPProperty)obj)._override = true;
                    else
                        ((SPProperty)obj)._override = false;
                    ((SPProperty)obj).NotifyPropertyChanged("Override");
                    ((SPProperty)obj).DisplayControls();
                }
            }

            // The panel becomes visible only after all sections and rows are set.
            Properties.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Looks for the tree item wrapping ctr; if none, retries with each Parent in turn, so a
        /// click on a nested element resolves to the nearest ancestor that has a tree item, or null
        /// once a Parent is null.
        /// </summary>
        public RalraDorControl FindItemByControl(System.Windows.FrameworkElement ctr)
        {
            RalraDorControl ret = _FindItemByControl(Tree.Items, ctr);
            while (ret == null)
            {
                System.Windows.DependencyObject diParent = ctr.Parent;
                if (diParent == null)
                    return null;
                ctr = (System.Windows.FrameworkElement)diParent;
                ret = _FindItemByControl(Tree.Items, ctr);
            }
            return ret;
        }
        /// <summary>
        /// Depth-first, pre-order search; an entry is tested itself before its TreeViewItem
        /// children, and the first match wins.
        /// </summary>
        private RalraDorControl _FindItemByControl(ItemCollection items, System.Windows.FrameworkElement ctr)
        {
            foreach (object o in items)
            {
                if (o is RalraDorControl && ((RalraDorControl)o).Control == ctr)
                    return (RalraDorControl)o;
                if (o is TreeViewItem && ((TreeViewItem)o).Items != null)
                {
                    RalraDorControl ret = _FindItemByControl(((TreeViewItem)o).Items, ctr);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        public RalraDorControl FindItemById(Guid id)
        {
            return _FindItemById(Tree.Items, id);
        }
        /// <summary>
        /// Same depth-first walk as _FindItemByControl, matching on CID; returns null when no item
        /// has that id.
        /// </summary>
        public static RalraDorControl _FindItemById(ItemCollection items, Guid id)
        {
            foreach (object o in items)
            {
                if (o is RalraDorControl && ((RalraDorControl)o).CID == id)
                    return (RalraDorControl)o;
                if (o is TreeViewItem && ((TreeViewItem)o).Items != null)
                {
                    RalraDorControl ret = _FindItemById(((TreeViewItem)o).Items, id);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        public RalraDorControl FindItemByIdPath(string idpath)
        {
            return _FindItemByIdPath(Tree.Items, idpath);
        }
        /// <summary>
        /// Same depth-first walk, matching FullIDPath exactly; returns null when no item matches.
        /// </summary>
        public static RalraDorControl _FindItemByIdPath(ItemCollection items, string idpath)
        {
            foreach (object o in items)
            {
                if (o is RalraDorControl && ((RalraDorControl)o).FullIDPath == idpath)
                    return (RalraDorControl)o;
                if (o is TreeViewItem && ((TreeViewItem)o).Items != null)
                {
                    RalraDorControl ret = _FindItemByIdPath(((TreeViewItem)o).Items, idpath);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the next item whose ControlName starts with str, or contains it when substr is
        /// true, ignoring case; with after set the search begins just past that item.
        /// </summary>
        public RalraDorControl FindItemByText(string str, bool substr, RalraDorControl after = null)
        {
            RalraDorControl aft = after;
            return _FindItemByText(Tree.Items, str, substr, ref aft);
        }
        /// <summary>
        /// aft is passed by reference so that clearing it in a nested call also ends skipping in
        /// the callers. For a tree A(B, C), D with aft B: A is skipped, B clears aft but is not
        /// tested, B's children are searched, then C, then D. Without wraparound, a missing aft or
        /// no later match gives null.
        /// </summary>
        public static RalraDorControl _FindItemByText(ItemCollection items, string str, bool substr, ref RalraDorControl aft)
        {
            // Upper-casing both sides makes the comparison case-insensitive; repeating it in each
            // nested call leaves str unchanged.
            str = str.ToUpper();
            foreach (object o in items)
            {
                if (aft != null)
                {
                    if (o == aft)
                        aft = null;
                }
                else if (!substr)
                {
                    if (o is RalraDorControl && ((RalraDorControl)o).ControlName.ToUpper().StartsWith(str))
                        return (RalraDorControl)o;
                }
                else if (o is RalraDorControl && ((RalraDorControl)o).ControlName.ToUpper().Contains(str))
                    return (RalraDorControl)o;

                // Children are searched whether or not the entry itself was skipped, so a match
                // below aft is still found.
                if (o is TreeViewItem && ((TreeViewItem)o).Items != null)
                {
                    RalraDorControl ret = _FindItemByText(((TreeViewItem)o).Items, str, substr, ref aft);
                    if (ret != null)
                        return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Prefixes idpath and a dot to the FullIDPath of every control in the tree below items,
        /// skipping those that already start with that prefix. With idpath "7", "3.5" becomes
        /// "7.3.5", and a second call leaves it unchanged. A blank idpath changes nothing.
        /// </summary>
        public static void _AddIdPath(ItemCollection items, string idpath)
        {
            if (string.IsNullOrWhiteSpace(idpath))
                return;
            foreach (object o in items)
            {
                if (o is RalraDorControl)
                {
                    RalraDorControl ctr = (RalraDorControl)o;
                    if (!ctr.FullIDPath.StartsWith(idpath + "."))
                        ctr.FullIDPath = idpath + "." + ctr.FullIDPath;
                }
                if (o is TreeViewItem && ((TreeViewItem)o).Items != null)
                {
                    _AddIdPath(((TreeViewItem)o).Items, idpath);
                }
            }
        }


        #region INotifyPropertyChanged
        /// <summary>
        /// Bindings to the panel's own properties listen here; LoadControlProperties raises it for
        /// each of them.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
