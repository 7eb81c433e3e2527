/*
 * Resets one property of the tree panel's selected control and supplies the binding helpers its
 * property editors use. SPProperty.ResetProperty first lets an optional Reset callback handle the
 * reset. Otherwise it looks up the property by name in the selected item's PropertiesInherited
 * list and writes that inherited value back, or a default when none is listed. The value
 * converters translate alignment, orientation, stretch, font, visibility and color values to and
 * from the ints, bools and brushes that editor controls bind to. Each converter falls back to a
 * fixed default on null or wrong-typed input. AreaUpdate is a validation rule that always passes
 * and uses validation as a hook to refresh the design size and the preview layout.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using static RalraDor.DTOTreePanel;

namespace RalraDor
{
    public partial class DTOTreePanel : Grid, INotifyPropertyChanged
    {
        public partial class SPProperty : StackPanel, INotifyPropertyChanged
        {
            /// <summary>
            /// Writes the selected control's PropName property from its inherited entry. When there
            /// is no usable inherited value, each case falls back to its own default, such as 0 for
            /// Grid.Column, 1 for spans, Normal font settings, Visible or enabled.
            /// </summary>
            public void ResetProperty()
            {
                // Only a true result from the Reset delegate stops here; a false or null result,
                // or no delegate at all, falls through to the built-in reset below.
                if (Reset != null && Reset.Invoke() == true)
                    return;
                // Assumes this editor sits inside a DTOTreePanel, found by walking up from this
                // panel; with no selected item or control there is nothing to reset.
                DTOTreePanel treePanel = (DTOTreePanel)RalraDor.GetParentOfType(this, typeof(DTOTreePanel));
                if (treePanel.SelectedItem == null || treePanel.SelectedItem.Control == null)
                    return;

                Type ct = treePanel.SelectedItem.Control.GetType();
                // The inherited entry is matched by property name; rp is null when the property
                // has no inherited entry, and v is then null too.
                RalraDorControl.InheritedProperty rp = treePanel.SelectedItem.PropertiesInherited.FirstOrDefault(w => w.name == PropName);
                object v = rp == null ? null : rp.value;

                switch (PropName)
                {
                    // The grid placement cases use the inherited value only when it is a boxed
                    // int, and otherwise fall back to 0 for Column and Row and 1 for the spans;
                    // for example an inherited Grid.Row of 2 calls Grid.SetRow(control, 2).
                    case "Grid.Column": if (rp == null || v == null || (!(v is int) && !(v is int?))) Grid.SetColumn(treePanel.SelectedItem.Control, 0); else Grid.SetColumn(treePanel.SelectedItem.Control, (int)v); break;
                    case "Grid.ColumnSpan": if (rp == null || v == null || (!(v is int) && !(v is int?))) Grid.SetColumnSpan(treePanel.SelectedItem.Control, 1); else Grid.SetColumnSpan(treePanel.SelectedItem.Control, (int)v); break;
                    case "Grid.Row": if (rp == null || v == null || (!(v is int) && !(v is int?))) Grid.SetRow(treePanel.SelectedItem.Control, 0); else Grid.SetRow(treePanel.SelectedItem.Control, (int)v); break;
                    case "Grid.RowSpan": if (rp == null || v == null || (!(v is int) && !(v is int?))) Grid.SetRowSpan(treePanel.SelectedItem.Control, 1); else Grid.SetRowSpan(treePanel.SelectedItem.Control, (int)v); break;
                    // Rebuilds the column definitions from the inherited JArray while keeping
                    // columns tagged "added". Those are saved first, the collection is cleared,
                    // the inherited columns are recreated, the editor rows are refreshed, and the
                    // saved columns are appended back so they stay after the inherited ones.
                    case "ColumnDefinitions":
                        if (treePanel.SelectedItem.Control is Grid gridc)
                        {
                            // The tagged columns must be captured before Clear, or they would be
                            // lost with the rest.
                            List<System.Windows.Controls.ColumnDefinition> added = new List<System.Windows.Controls.ColumnDefinition>(gridc.ColumnDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"));
                            gridc.ColumnDefinitions.Clear();
                            if (rp != null && v != null && v is JArray)
                                foreach (var gc in (JArray)v)
                                {
                                    // Each array item is cast to a JObject with an int "type" and
                                    // a double "value"; a missing value becomes 100.
                                    int? gct = RalraDor.GetJInt((JObject)gc, "type"); double? gcw = RalraDor.GetJDouble((JObject)gc, "value");
                                    // Type 1 gives a pixel width, 2 a star width, and any other or
                                    // missing type an Auto width; for example an item with type 2
                                    // and value 3 yields a 3* column.
                                    switch (gct)
                                    {
                                        case 1: gridc.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Pixel) }); break;
                                        case 2: gridc.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Star) }); break;
                                        default: gridc.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Auto) }); break;
                                    }
                                }
                            // The columns editor keeps its first child and drops the rest, then
                            // gets one new row per inherited column, passing the running index 0,
                            // 1, 2 as a string.
                            while (treePanel.SPGridColumns.Children.Count > 1)
                                treePanel.SPGridColumns.Children.RemoveAt(1);
                            if (gridc.ColumnDefinitions != null)
                            {
                                int i = 0;
                                foreach (var cc in gridc.ColumnDefinitions)
                                {
                                    treePanel.AddGridColumn(cc.Width.GridUnitType, cc.Width.Value, (i++).ToString(), false, -1, -1);
                                }
                            }
                            // Added columns are appended only after the editor refresh, so they
                            // get no editor row in this pass.
                            foreach (var cc in added)
                                gridc.ColumnDefinitions.Add(cc);
                        }
                        break;
                    // Removes only the columns tagged "added" and leaves inherited ones in place;
                    // ToList snapshots the matches so the collection is not changed while it is
                    // being enumerated.
                    case "ColumnDefinitionsAdd":
                        if (treePanel.SelectedItem.Control is Grid gridca)
                        {
                            foreach (var cc in gridca.ColumnDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added").ToList())
                                gridca.ColumnDefinitions.Remove(cc);
                        }
                        break;
                    // Same rebuild as ColumnDefinitions, applied to the row definitions and the
                    // rows editor, with Height in place of Width and the same type 1, 2 and other
                    // mapping.
                    case "RowDefinitions":
                        if (treePanel.SelectedItem.Control is Grid gridr)
                        {
                            List<RowDefinition> added = new List<RowDefinition>(gridr.RowDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"));
                            gridr.RowDefinitions.Clear();
                            if (rp != null && v != null && v is JArray)
                                foreach (var gr in (JArray)v)
                                {
                                    int? gct = RalraDor.GetJInt((JObject)gr, "type"); double? gcw = RalraDor.GetJDouble((JObject)gr, "value");
                                    switch (gct)
                                    {
                                        case 1: gridr.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() { Height = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Pixel) }); break;
                                        case 2: gridr.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() { Height = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Star) }); break;
                                        default: gridr.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() { Height = new GridLength(gcw == null ? 100 : gcw.Value, GridUnitType.Auto) }); break;
                                    }
                                }
                            while (treePanel.SPGridRows.Children.Count > 1)
                                treePanel.SPGridRows.Children.RemoveAt(1);
                            if (gridr.RowDefinitions != null)
                            {
                                int i = 0;
                                foreach (var rr in gridr.RowDefinitions)
                                {
                                    treePanel.AddGridRow(rr.Height.GridUnitType, rr.Height.Value, (i++).ToString(), false, -1, -1);
                                }
                            }
                            foreach (var rr in added)
                                gridr.RowDefinitions.Add(rr);
                        }
                        break;
                    // Mirror of ColumnDefinitionsAdd for rows tagged "added".
                    case "RowDefinitionsAdd":
                        if (treePanel.SelectedItem.Control is Grid gridra)
                        {
                            foreach (var rr in gridra.RowDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added").ToList())
                                gridra.RowDefinitions.Remove(rr);
                        }
                        break;
                    // Works through reflection, so any control type with a FontFamily property is
                    // handled. A string inherited value becomes a new FontFamily; otherwise the
                    // default is copied from a freshly created control of the same type.
                    case "FontName":
                        PropertyInfo fif = ct.GetProperty("FontFamily");
                        if (fif != null)
                        {
                            if (rp != null && v != null && v is string)
                                fif.SetValue(treePanel.SelectedItem.Control, new FontFamily((string)v));
                            else
                            {
                                // CreateControl builds a throwaway instance of the selected
                                // control's type only to read its default value; when it returns
                                // null the property is left unchanged.
                                FrameworkElement sfe = RalraDorControl.CreateControl(ct);
                                if (sfe != null)
                                    fif.SetValue(treePanel.SelectedItem.Control, fif.GetValue(sfe));
                            }
                        }
                        break;
                    // Bold, italic and underline map an inherited bool onto FontWeight, FontStyle
                    // and TextDecorations through reflection. Without a bool they reset to Normal
                    // or to no decorations, and controls lacking the property are skipped.
                    case "FontBold":
                        PropertyInfo fib = ct.GetProperty("FontWeight");
                        if (fib != null)
                        {
                            if (rp != null && v != null && v is bool)
                                fib.SetValue(treePanel.SelectedItem.Control, ((bool)(v ?? false)) ? FontWeights.Bold : FontWeights.Normal);
                            else
                                fib.SetValue(treePanel.SelectedItem.Control, FontWeights.Normal);
                        }
                        break;
                    case "FontItalic":
                        PropertyInfo fii = ct.GetProperty("FontStyle");
                        if (fii != null)
                        {
                            if (rp != null && v != null && v is bool)
                                fii.SetValue(treePanel.SelectedItem.Control, ((bool)(v ?? false)) ? FontStyles.Italic : FontStyles.Normal);
                            else
                                fii.SetValue(treePanel.SelectedItem.Control, FontStyles.Normal);
                        }
                        break;
                    case "FontUnderline":
                        PropertyInfo fiu = ct.GetProperty("TextDecorations");
                        if (fiu != null)
                        {
                            if (rp != null && v != null && v is bool)
                                fiu.SetValue(treePanel.SelectedItem.Control, ((bool)(v ?? false)) ? TextDecorations.Underline : null);
                            else
                                fiu.SetValue(treePanel.SelectedItem.Control, null);
                        }
                        break;
                    // Invisible is stored inverted: true collapses the control, while false or no
                    // inherited value makes it Visible, matching InvisibleToBoolConverter.
                    case "Invisible":
                        if (rp != null && v != null && v is bool)
                            treePanel.SelectedItem.Control.Visibility = ((bool)v) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                        else
                            treePanel.SelectedItem.Control.Visibility = Visibility.Visible;
                        break;
                    // Enabled defaults to true when no bool is inherited.
                    case "Enabled":
                        if (rp != null && v != null && v is bool)
                            treePanel.SelectedItem.Control.IsEnabled = (bool)v;
                        else
                            treePanel.SelectedItem.Control.IsEnabled = true;
                        break;
                    // Only drop shadows are reset. An inherited DropShadowEffect is applied;
                    // without one the effect is cleared only if the current effect is a drop
                    // shadow, so other effect types stay.
                    case "Shadow":
                        if (rp != null && v != null && v is System.Windows.Media.Effects.DropShadowEffect)
                            treePanel.SelectedItem.Control.Effect = (DropShadowEffect)v;
                        else if (treePanel.SelectedItem.Control.Effect is System.Windows.Media.Effects.DropShadowEffect)
                            treePanel.SelectedItem.Control.Effect = null;
                        break;
                    // Takes v even when rp is null, so a missing entry or a value that is not an
                    // ImageSource clears the image.
                    case "ImageSource":
                        if (treePanel.SelectedItem.Control is Image imgs)
                            imgs.Source = v as ImageSource;
                        break;
                    // Written to the selected item rather than the control, and only when a value
                    // of that enum is inherited; otherwise nothing changes.
                    case "VisualTreeLocation":
                        if (rp != null && v != null && v is RalraDorControl.VISUALTREELOCATION)
                            treePanel.SelectedItem.VisualTreeLocation = (RalraDorControl.VISUALTREELOCATION)v;
                        break;
                    // Any other name is treated as a public property of the control's type, and
                    // names the type lacks are ignored.
                    default:
                        PropertyInfo pi = ct.GetProperty(PropName);
                        if (pi != null)
                        {
                            // With no inherited entry the default is copied from a freshly created
                            // control; with an entry its value is written as is, even when that
                            // value is null.
                            if (rp == null)
                            {
                                FrameworkElement sfe = RalraDorControl.CreateControl(ct);
                                if (sfe != null)
                                    pi.SetValue(treePanel.SelectedItem.Control, pi.GetValue(sfe));
                            }
                            else
                                pi.SetValue(treePanel.SelectedItem.Control, v);
                        }
                        break;
                }
            }


        }

        /// <summary>
        /// Maps HorizontalAlignment to an index: Center 0, Left 1, Right 2, Stretch 3. ConvertBack
        /// inverts it, and null, non-enum or unknown input gives 3 or Stretch.
        /// </summary>
        [ValueConversion(typeof(HorizontalAlignment), typeof(int))]
        public class HAlignmentToIntConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is HorizontalAlignment))
                    return 3;
                switch ((HorizontalAlignment)value)
                {
                    case HorizontalAlignment.Center: return 0;
                    case HorizontalAlignment.Left: return 1;
                    case HorizontalAlignment.Right: return 2;
                    default: return 3;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is int))
                    return HorizontalAlignment.Stretch;
                switch ((int)value)
                {
                    case 0: return HorizontalAlignment.Center;
                    case 1: return HorizontalAlignment.Left;
                    case 2: return HorizontalAlignment.Right;
                    default: return HorizontalAlignment.Stretch;
                }
            }
        }

        /// <summary>
        /// Maps VerticalAlignment to Bottom 0, Center 1, Stretch 2, Top 3, so the indexes are not
        /// in enum order. Null or non-enum input gives 2, and unknown ints give Stretch, so both
        /// directions default to Stretch.
        /// </summary>
        [ValueConversion(typeof(VerticalAlignment), typeof(int))]
        public class VAlignmentToIntConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is VerticalAlignment))
                    return 2;
                switch ((VerticalAlignment)value)
                {
                    case VerticalAlignment.Bottom: return 0;
                    case VerticalAlignment.Center: return 1;
                    case VerticalAlignment.Top: return 3;
                    default: return 2;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is int))
                    return VerticalAlignment.Stretch;
                switch ((int)value)
                {
                    case 0: return VerticalAlignment.Bottom;
                    case 1: return VerticalAlignment.Center;
                    case 3: return VerticalAlignment.Top;
                    default: return VerticalAlignment.Stretch;
                }
            }
        }

        /// <summary>
        /// Horizontal is 0 and everything else, including null, is 1; ConvertBack gives Horizontal
        /// only for 0 and Vertical for anything else.
        /// </summary>
        [ValueConversion(typeof(System.Windows.Controls.Orientation), typeof(int))]
        public class OrientationToIntConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is System.Windows.Controls.Orientation))
                    return 1;
                switch ((System.Windows.Controls.Orientation)value)
                {
                    case System.Windows.Controls.Orientation.Horizontal: return 0;
                    default: return 1;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is int))
                    return System.Windows.Controls.Orientation.Vertical;
                switch ((int)value)
                {
                    case 0: return System.Windows.Controls.Orientation.Horizontal;
                    default: return System.Windows.Controls.Orientation.Vertical;
                }
            }
        }

        /// <summary>
        /// Only FontWeights.Bold reads as true, so weights such as SemiBold read as false;
        /// ConvertBack can only produce Bold or Normal.
        /// </summary>
        [ValueConversion(typeof(FontWeight), typeof(bool))]
        public class FontWeightToBoldConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is FontWeight))
                    return false;
                return ((FontWeight)value) == FontWeights.Bold ? true : false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is bool))
                    return FontWeights.Normal;
                return (bool)value ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Only Italic reads as true, so Oblique reads as false; ConvertBack yields Italic or
        /// Normal.
        /// </summary>
        [ValueConversion(typeof(FontStyle), typeof(bool))]
        public class FontStyleToItalicConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is FontStyle))
                    return false;
                return ((FontStyle)value) == FontStyles.Italic ? true : false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is bool))
                    return FontStyles.Normal;
                return ((bool)value) ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        /// <summary>
        /// Reports true only when the value equals TextDecorations.Underline. ConvertBack returns
        /// Underline for true and null, meaning no decorations, for false or non-bool input.
        /// </summary>
        [ValueConversion(typeof(TextDecorationCollection), typeof(bool))]
        public class TextDecorationToUnderlineConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is TextDecorationCollection))
                    return false;
                return (TextDecorationCollection)value == TextDecorations.Underline ? true : false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is bool))
                    return null;
                if ((bool)value)
                    return TextDecorations.Underline;
                return null;
            }
        }

        /// <summary>
        /// Inverted visibility: both Hidden and Collapsed read as true, while true converts back to
        /// Collapsed, never Hidden.
        /// </summary>
        [ValueConversion(typeof(Visibility), typeof(bool))]
        public class InvisibleToBoolConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is Visibility))
                    return false;
                return ((Visibility)value) != System.Windows.Visibility.Visible ? true : false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is bool))
                    return System.Windows.Visibility.Visible;
                return ((bool)value) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Bundles a tree panel reference with an int so both can travel as a single converter
        /// parameter.
        /// </summary>
        public class ThicknessToDoubleConverterParameter
        {
            public DTOTreePanel tp { get; set; }
            public int parm { get; set; }
        }

        /// <summary>
        /// Maps Stretch to None 0, Fill 1, Uniform 2, UniformToFill 3; anything unrecognized maps
        /// to None or 0 in both directions.
        /// </summary>
        [ValueConversion(typeof(Stretch), typeof(int))]
        public class StretchToIntConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is Stretch))
                    return 0;
                switch ((Stretch)value)
                {
                    case Stretch.None: return 0;
                    case Stretch.Fill: return 1;
                    case Stretch.Uniform: return 2;
                    case Stretch.UniformToFill: return 3;
                    default: return 0;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Accepts a boxed int, and a boxed nullable int also arrives as a boxed int, so
                // both pass this check.
                if (value == null || (!(value is int) && !(value is int?)))
                    return Stretch.None;
                switch ((int)value)
                {
                    case 0: return Stretch.None;
                    case 1: return Stretch.Fill;
                    case 2: return Stretch.Uniform;
                    case 3: return Stretch.UniformToFill;
                    default: return Stretch.None;
                }
            }
        }


        /// <summary>
        /// Wraps a Color in a new SolidColorBrush on every call and reads the color back. Null or
        /// other types give Transparent, so ConvertBack cannot recover a color from a brush that is
        /// not solid.
        /// </summary>
        [ValueConversion(typeof(Color), typeof(Brush))]
        public class ColorToSolidColorBrushConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is Color))
                    return new SolidColorBrush(Colors.Transparent);
                return new SolidColorBrush((Color)value);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is SolidColorBrush))
                    return Colors.Transparent;
                return ((SolidColorBrush)value).Color;
            }
        }

        /// <summary>
        /// Never rejects input and is used only for the side effect of refreshing the designer when
        /// a binding is validated.
        /// </summary>
        public class AreaUpdate : ValidationRule
        {
            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                // The value is a BindingExpression only when the rule runs at the UpdatedValue or
                // CommittedValue step; at earlier steps it is the raw input and the rule does
                // nothing.
                if (value is BindingExpression)
                {
                    BindingExpression be = (System.Windows.Data.BindingExpression)value;
                    if (be.Target is FrameworkElement)
                    {
                        // Finds the enclosing RalraDor from the bound element, raises change
                        // notifications for DesignWidth and DesignHeight, and forces a layout pass
                        // on the preview area so the new size shows at once.
                        RalraDor v = RalraDor.GetParentOfType<RalraDor>((FrameworkElement)be.Target);
                        if (v != null)
                        {
                            v.TreePanel.NotifyPropertyChanged("DesignWidth");
                            v.TreePanel.NotifyPropertyChanged("DesignHeight");
                            v.Preview.Area.UpdateLayout();
                        }
                    }
                }
                // Always valid, so the binding update is never blocked.
                return System.Windows.Controls.ValidationResult.ValidResult;
            }
        }
    }
}
