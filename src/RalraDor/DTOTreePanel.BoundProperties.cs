/*
 * Exposes bindable properties that read and write settings on the WPF control of the currently
 * selected tree node, for use by a property editor. Most properties follow one pattern: check
 * SelectedItem and its Control, return a neutral default (0, "", null or Stretch) when either is
 * missing, and otherwise read or write the control. Settings that only some control types declare,
 * such as Padding, Background, Text or Stroke, are reached by reflection on the property name.
 * Controls without that property therefore read as the default and ignore writes. Thickness values
 * are edited one side at a time by rebuilding the whole Thickness from the current other sides.
 * ClassName and CreateLayoutMethodName work on the first top-level tree item instead of the
 * selection, and AddControl and DeleteControl pass the request to the nearest RalraDor ancestor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace RalraDor
{
    public partial class DTOTreePanel : Grid , System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Reads and writes the ControlName of the first top-level item of Tree, cast to
        /// RalraDorControl. A null or empty Tree reads as "" and ignores writes.
        /// </summary>
        public string ClassName
        {
            get
            {
                if ( this.Tree == null || this.Tree.Items.Count == 0 )
                    return "";

                return ( ( RalraDorControl )this.Tree.Items[ 0 ] ).ControlName;
            }
            set
            {
                if ( this.Tree == null || this.Tree.Items.Count == 0 )
                    return;
                ( ( RalraDorControl )this.Tree.Items[ 0 ] ).ControlName = value;
                // When the first item is also the selection, the editor's CtrName shows this same
                // name, so ControlName and CtrName notifications are raised on the item and
                // CtrName on this panel. When another control is selected, its displayed name has
                // not changed and no notification is sent.
                if ( this.Tree.Items[ 0 ] == this.SelectedItem )
                {
                    SelectedItem.NotifyPropertyChanged( "ControlName" );
                    SelectedItem.NotifyPropertyChanged( "CtrName" );
                    NotifyPropertyChanged( "CtrName" );
                }
                // The tool window caption is rebuilt from the class name and the file name of
                // ClassLib. For example, class "MainView" with a ClassLib ending in "Views.dll"
                // gives the caption "MainView(Views.dll)".
                RalraDor ralraDor =  RalraDor.GetParentOfType<RalraDor>( this );
                // The caption is left unchanged when no RalraDor ancestor is found or it has no
                // toolWindowPane, for example before the panel is placed inside one.
                if ( ralraDor != null && ralraDor.toolWindowPane != null ) 
                    ralraDor.toolWindowPane.Caption = ClassName + "(" + System.IO.Path.GetFileName( ralraDor.ClassLib ) + ")";
            }
        }

        /// <summary>
        /// Reads the CreateLayoutMethodName of the first top-level tree item, or "" when Tree is
        /// null or empty.
        /// </summary>
        public string CreateLayoutMethodName
        {
            get
            {
                if ( this.Tree == null || this.Tree.Items.Count == 0 )
                    return "";

                return ( ( RalraDorControl )this.Tree.Items[ 0 ] ).CreateLayoutMethodName;
            }
            set
            {
                if ( this.Tree == null || this.Tree.Items.Count == 0 )
                    return;
                // The name can only be changed while the first item has no class id, meaning null
                // or Guid.Empty. Once a non-empty ClassID is set, writes are silently ignored.
                if ( ( ( RalraDorControl )this.Tree.Items[ 0 ] ).ClassID == null || ( ( RalraDorControl )this.Tree.Items[ 0 ] ).ClassID == System.Guid.Empty )
                    ( ( RalraDorControl )this.Tree.Items[ 0 ] ).CreateLayoutMethodName = value;
            }
        }

        /// <summary>
        /// Asks the RalraDor ancestor to add a control, but only when the selection can hold
        /// children.
        /// </summary>
        public virtual void AddControl()
        {
            if (this.SelectedItem == null)
                return;

            // Only container controls can take a child: Panel, ItemsControl, Decorator or
            // ContentControl. For example, a selected StackPanel or Border passes this check,
            // while a selected TextBlock returns without doing anything.
            if (!(this.SelectedItem.Control is Panel ||
                this.SelectedItem.Control is System.Windows.Controls.ItemsControl ||
                this.SelectedItem.Control is Decorator ||
                this.SelectedItem.Control is System.Windows.Controls.ContentControl))
                return;

            RalraDor ralraDor = (RalraDor)RalraDor.GetParentOfType(this, typeof(RalraDor));
            ralraDor.AddControl();
        }

        /// <summary>
        /// Has no selection or type check of its own; the RalraDor ancestor's DeleteControl decides
        /// what is removed.
        /// </summary>
        public virtual void DeleteControl()
        {
            RalraDor ralraDor = (RalraDor)RalraDor.GetParentOfType(this, typeof(RalraDor));
            ralraDor.DeleteControl();
        }

        /// <summary>
        /// StackPanel that holds the property editor rows.
        /// </summary>
        public StackPanel Properties { get; set; }
        /// <summary>
        /// Name of the selected tree item, or "" when nothing is selected. Unlike ClassName,
        /// writing it raises no change notification and does not update the caption, even when the
        /// first item is selected.
        /// </summary>
        public string CtrName 
        {
            get 
            {
                if ( this.SelectedItem == null )
                    return "";
                return this.SelectedItem.ControlName;
            }
            
            set 
            {
                if ( this.SelectedItem == null )
                    return;
                this.SelectedItem.ControlName = value;
            }
        }

        /// <summary>
        /// Class name stored on the selected item as WPFClassToGenerate. Writing it does not
        /// replace or retype the live Control.
        /// </summary>
        public string CtrWPFClass
        {
            get
            {
                if ( this.SelectedItem == null )
                    return "";
                return this.SelectedItem.WPFClassToGenerate;

            }

            set
            {
                if ( this.SelectedItem == null )
                    return;
                this.SelectedItem.WPFClassToGenerate = value;
            }
        }

        /// <summary>
        /// Grid column of the selected control, read through the Grid attached property. This works
        /// whether or not the control's parent is a Grid, and 0 is returned when nothing is
        /// selected.
        /// </summary>
        public int GridColumn
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                return Grid.GetColumn( this.SelectedItem.Control );
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                Grid.SetColumn( this.SelectedItem.Control, value );
                
            }
        }

        /// <summary>
        /// Column span of the selected control. It returns 0 when nothing is selected, although a
        /// real span is never below 1.
        /// </summary>
        public int GridColumnSpan
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                return Grid.GetColumnSpan( this.SelectedItem.Control );
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                // Spans below 1 are raised to 1. For example, entering 0 or -3 sets a span of 1,
                // while 2 is stored as 2.
                Grid.SetColumnSpan( this.SelectedItem.Control, value < 1 ? 1 : value );
            }
        }

        /// <summary>
        /// Grid row of the selected control through the attached property. Unlike the span, the
        /// value is written without adjustment.
        /// </summary>
        public int GridRow
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                return Grid.GetRow( this.SelectedItem.Control );
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                Grid.SetRow( this.SelectedItem.Control, value );
            }
        }

        /// <summary>
        /// Row span of the selected control. It reads 0 with no selection and follows the same rule
        /// as GridColumnSpan.
        /// </summary>
        public int GridRowSpan
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                return Grid.GetRowSpan( this.SelectedItem.Control );
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                // As with columns, a value of 0 or below is stored as a row span of 1.
                Grid.SetRowSpan( this.SelectedItem.Control, value < 1 ? 1 : value );
            }
        }

        /// <summary>
        /// Left margin of the selected control, or 0 when nothing is selected.
        /// </summary>
        public double MarginLeft
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                    return this.SelectedItem.Control.Margin.Left;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                // Thickness is a value type that Margin returns as a copy, so one side is changed
                // by assigning a new Thickness built from the current top, right and bottom.
                this.SelectedItem.Control.Margin = new Thickness( value, this.SelectedItem.Control.Margin.Top, this.SelectedItem.Control.Margin.Right, this.SelectedItem.Control.Margin.Bottom ); 
            }
        }

        /// <summary>
        /// Top margin; the setter keeps the current left, right and bottom.
        /// </summary>
        public double MarginTop
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                    return this.SelectedItem.Control.Margin.Top;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                this.SelectedItem.Control.Margin = new Thickness( this.SelectedItem.Control.Margin.Left, value, this.SelectedItem.Control.Margin.Right, this.SelectedItem.Control.Margin.Bottom );
            }
        }

        /// <summary>
        /// Right margin; the setter keeps the current left, top and bottom.
        /// </summary>
        public double MarginRight
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                return this.SelectedItem.Control.Margin.Right;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                this.SelectedItem.Control.Margin = new Thickness( this.SelectedItem.Control.Margin.Left, this.SelectedItem.Control.Margin.Top, value, this.SelectedItem.Control.Margin.Bottom );
            }
        }

        /// <summary>
        /// Bottom margin; the setter keeps the current left, top and right.
        /// </summary>
        public double MarginBottom
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;
                    return this.SelectedItem.Control.Margin.Bottom;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                this.SelectedItem.Control.Margin = new Thickness( this.SelectedItem.Control.Margin.Left, this.SelectedItem.Control.Margin.Top, this.SelectedItem.Control.Margin.Right, value );
            }
        }


        /// <summary>
        /// Padding is declared separately on several WPF types (Control, Border, TextBlock), so it
        /// is looked up by name on the runtime type. Returns null when the type has no Padding
        /// property.
        /// </summary>
        private Thickness? GetPadding(FrameworkElement ctr)
        {
            System.Reflection.PropertyInfo prop = ctr.GetType().GetProperty("Padding");
            if (prop == null)
                return null;

            object val = prop.GetValue(ctr);
            if (val == null)

                return null;
            // The value is unboxed as Thickness, so a property named Padding must hold a
            // Thickness.
            return (Thickness)val;
        }

        /// <summary>
        /// Writes Padding by reflection and does nothing when the control's type has no such
        /// property.
        /// </summary>
        private void SetPadding(FrameworkElement ctr, Thickness p)
        {
            System.Reflection.PropertyInfo prop = ctr.GetType().GetProperty("Padding");
            if (prop == null)
                return;
            prop.SetValue(ctr, p);
        }

        /// <summary>
        /// Left padding of the selected control. It reads 0 with no selection or when the control
        /// has no Padding.
        /// </summary>
        public double PaddingLeft
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                if (!padding.HasValue)
                    return 0;

                return padding.Value.Left;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                // The other three sides are copied from the current padding and fall back to 0
                // when it is unavailable. For example, padding (2,4,6,8) with PaddingLeft set to
                // 10 becomes (10,4,6,8). A control without Padding is left unchanged, because
                // SetPadding returns early.
                Thickness? padding = GetPadding(this.SelectedItem.Control);
                SetPadding(this.SelectedItem.Control, 
                    new Thickness(value, 
                    padding == null ? 0 : padding.Value.Top, 
                    padding == null ? 0 : padding.Value.Right, 
                    padding == null ? 0 : padding.Value.Bottom));
            }
        }

        /// <summary>
        /// Top padding, read and rebuilt like PaddingLeft.
        /// </summary>
        public double PaddingTop
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                if (!padding.HasValue)
                    return 0;

                return padding.Value.Top;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                // Keeps left, right and bottom; for example, (2,4,6,8) with top set to 0 becomes
                // (2,0,6,8).
                Thickness? padding = GetPadding(this.SelectedItem.Control);
                SetPadding(this.SelectedItem.Control,
                    new Thickness(padding == null ? 0 : padding.Value.Left,
                    value,
                    padding == null ? 0 : padding.Value.Right,
                    padding == null ? 0 : padding.Value.Bottom));
            }
        }

        /// <summary>
        /// Right padding, read and rebuilt like PaddingLeft.
        /// </summary>
        public double PaddingRight
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                if (!padding.HasValue)
                    return 0;

                return padding.Value.Right;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                SetPadding(this.SelectedItem.Control,
                    new Thickness(padding == null ? 0 : padding.Value.Left,
                    padding == null ? 0 : padding.Value.Top,
                    value,
                    padding == null ? 0 : padding.Value.Bottom));
            }
        }

        /// <summary>
        /// Bottom padding, read and rebuilt like PaddingLeft.
        /// </summary>
        public double PaddingBottom
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                if (!padding.HasValue)
                    return 0;

                return padding.Value.Bottom;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                Thickness? padding = GetPadding(this.SelectedItem.Control);
                SetPadding(this.SelectedItem.Control,
                    new Thickness(padding == null ? 0 : padding.Value.Left,
                    padding == null ? 0 : padding.Value.Top,
                    padding == null ? 0 : padding.Value.Right,
                    value));
            }
        }

        /// <summary>
        /// Horizontal alignment of the selected control within its parent. It reads Stretch when
        /// nothing is selected.
        /// </summary>
        public HorizontalAlignment HAlignment
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return HorizontalAlignment.Stretch;
                return this.SelectedItem.Control.HorizontalAlignment;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                this.SelectedItem.Control.HorizontalAlignment = value;
            }
        }

        /// <summary>
        /// Alignment of the control's content, reached by reflection on HorizontalContentAlignment
        /// because only some types declare it. It reads Stretch when the type lacks it, and writes
        /// are then ignored.
        /// </summary>
        public HorizontalAlignment HCAlignment
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return HorizontalAlignment.Stretch;

                System.Reflection.PropertyInfo alignmentProp = this.SelectedItem.Control.GetType().GetProperty("HorizontalContentAlignment");

                if (alignmentProp == null)
                    return HorizontalAlignment.Stretch;

                // The value is unboxed as HorizontalAlignment, which a property with this name is
                // expected to hold.
                return (HorizontalAlignment) alignmentProp.GetValue(this.SelectedItem.Control);
            }

            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo alignmentProp = this.SelectedItem.Control.GetType().GetProperty("HorizontalContentAlignment");

                if (alignmentProp == null)
                    return;

                alignmentProp.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Vertical alignment of the selected control within its parent, with the same Stretch
        /// default as HAlignment.
        /// </summary>
        public VerticalAlignment VAlignment
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return VerticalAlignment.Stretch;
                return this.SelectedItem.Control.VerticalAlignment;
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;
                this.SelectedItem.Control.VerticalAlignment = value;
            }
        }

        /// <summary>
        /// Only a StackPanel has an orientation here. Any other control, or no selection, reads as
        /// Vertical and ignores writes.
        /// </summary>
        public Orientation Orientation 
        {
            get 
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || !( this.SelectedItem.Control is StackPanel ) )
                    return Orientation.Vertical; 
                return (( StackPanel ) this.SelectedItem.Control).Orientation; 
            }

            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || !( this.SelectedItem.Control is StackPanel ) )
                    return;
                (( StackPanel )this.SelectedItem.Control).Orientation = value; 
            }
        }

        /// <summary>
        /// Absolute URI string of a selected Image's bitmap source.
        /// </summary>
        public string ImageSource
        {
            get 
            {
                // Any gap in the chain gives "". Examples are a non-Image control, no Source, a
                // source that is not a BitmapImage, or a BitmapImage without UriSource.
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || !(this.SelectedItem.Control is System.Windows.Controls.Image )
                    || (( System.Windows.Controls.Image )this.SelectedItem.Control).Source == null
                    || !(((System.Windows.Controls.Image)this.SelectedItem.Control).Source is System.Windows.Media.Imaging.BitmapImage)
                    || (( System.Windows.Media.Imaging.BitmapImage )(( System.Windows.Controls.Image )this.SelectedItem.Control).Source).UriSource == null
                    )
                    return "";
                return (( System.Windows.Media.Imaging.BitmapImage )(( System.Windows.Controls.Image )this.SelectedItem.Control).Source).UriSource.AbsoluteUri;
            }
            // Replaces the Image's Source with a new BitmapImage loaded from the value. The Uri is
            // built with UriKind.Absolute, so a relative path or an empty string makes the Uri
            // constructor throw.
            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || !( this.SelectedItem.Control is System.Windows.Controls.Image ) )
                    return;
                (( System.Windows.Controls.Image )this.SelectedItem.Control).Source = new System.Windows.Media.Imaging.BitmapImage( new Uri( value , UriKind.Absolute) );
            }
        }

        /// <summary>
        /// Assembly path of the image. It is kept in the item's PropertiesMetaData under the key
        /// "ImageSource_ImagePathInAssembly", not on the Image control. It reads "" when the
        /// control is not an Image or the key is absent.
        /// </summary>
        public string ImageSourcePathInAssembly
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || !( this.SelectedItem.Control is System.Windows.Controls.Image ) || this.SelectedItem.PropertiesMetaData == null || !this.SelectedItem.PropertiesMetaData.ContainsKey( "ImageSource_ImagePathInAssembly" ))
                    return "";
                return this.SelectedItem.PropertiesMetaData["ImageSource_ImagePathInAssembly"].ToString();
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null || !(this.SelectedItem.Control is System.Windows.Controls.Image))
                    return;
                // PropertiesMetaData is created on first use, so the first write to an item
                // without metadata still succeeds. Later writes overwrite the same key.
                if ( this.SelectedItem.PropertiesMetaData == null )
                    this.SelectedItem.PropertiesMetaData = new Dictionary<string, object>();
                this.SelectedItem.PropertiesMetaData[ "ImageSource_ImagePathInAssembly" ] = value;
            }
        }

        /// <summary>
        /// Background brush, reached by reflection because Control, Panel, Border and TextBlock
        /// each declare their own Background. It reads null when nothing is selected or the type
        /// has no such property.
        /// </summary>
        public Media.Brush BackGround
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Background");
                if (prop == null)
                    return null;
                return (Media.Brush)prop.GetValue(this.SelectedItem.Control, null);
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;
                
                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Background");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Foreground brush by reflection. It reads null for types without Foreground, such as
        /// panels, and writes to them are ignored.
        /// </summary>
        public Media.Brush ForeGround
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Foreground");
                if (prop == null)
                    return null;
                return (Media.Brush)prop.GetValue(this.SelectedItem.Control, null);
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Foreground");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// BorderBrush by reflection. Types that declare it include Control and Border; all others
        /// read null and ignore writes.
        /// </summary>
        public Media.Brush BorderBrush
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderBrush");
                if (prop == null)
                    return null;
                return (Media.Brush)prop.GetValue(this.SelectedItem.Control, null);
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderBrush");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }


        /// <summary>
        /// Stroke brush by reflection, a property found on shapes. Other controls read null and
        /// ignore writes.
        /// </summary>
        public Media.Brush Stroke
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Stroke");
                if (prop == null)
                    return null;
                return (Media.Brush)prop.GetValue(this.SelectedItem.Control, null);
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Stroke");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Left side of BorderThickness, reached by reflection. It reads 0 with no selection or
        /// when the type has no BorderThickness.
        /// </summary>
        public double BorderLeft
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return 0;
    
                return ((Thickness)prop.GetValue(this.SelectedItem.Control)).Left;

            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return;

                // The current thickness is read first so that only the left side changes. For
                // example, (1,1,1,1) with BorderLeft set to 3 becomes (3,1,1,1).
                Thickness existing = (Thickness)prop.GetValue(this.SelectedItem.Control);
                prop.SetValue(this.SelectedItem.Control, new Thickness(value, existing.Top, existing.Right, existing.Bottom));
            }
        }

        /// <summary>
        /// Top side of BorderThickness; the setter keeps the other three sides.
        /// </summary>
        public double BorderTop
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return 0;

                return ((Thickness)prop.GetValue(this.SelectedItem.Control)).Top;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return;

                Thickness existing = (Thickness)prop.GetValue(this.SelectedItem.Control);
                prop.SetValue(this.SelectedItem.Control, new Thickness(existing.Left, value, existing.Right, existing.Bottom));
            }
        }

        /// <summary>
        /// Right side of BorderThickness; the setter keeps the other three sides.
        /// </summary>
        public double BorderRight
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return 0;

                return ((Thickness)prop.GetValue(this.SelectedItem.Control)).Right;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return;

                Thickness existing = (Thickness)prop.GetValue(this.SelectedItem.Control);
                prop.SetValue(this.SelectedItem.Control, new Thickness(existing.Left, existing.Top, value, existing.Bottom));
            }
        }

        /// <summary>
        /// Bottom side of BorderThickness; the setter keeps the other three sides.
        /// </summary>
        public double BorderBottom
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return 0;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return 0;

                return ((Thickness)prop.GetValue(this.SelectedItem.Control)).Bottom;
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("BorderThickness");

                if (prop == null)
                    return;

                Thickness existing = (Thickness)prop.GetValue(this.SelectedItem.Control);
                prop.SetValue(this.SelectedItem.Control, new Thickness(existing.Left, existing.Top, existing.Right, value));
            }
        }

        /// <summary>
        /// StrokeThickness by reflection, unboxed as double. It reads 0 with no selection or when
        /// the type lacks the property.
        /// </summary>
        public double StrokeThickness
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return 0;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty( "StrokeThickness" );

                if ( prop == null )
                    return 0;


                return ( double )prop.GetValue( this.SelectedItem.Control );
            }
            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("StrokeThickness");

                if (prop == null)
                    return;

                prop.SetValue( this.SelectedItem.Control, value );
            }
        }

        /// <summary>
        /// Text of the selected control by reflection, for types such as TextBlock and TextBox.
        /// </summary>
        public string CtrText
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null )
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Text");
                if (prop == null)
                    return null;
    
                // Null means the control has no Text property. A Text property that holds null
                // reads as "", so an editor can tell "not applicable" apart from "empty".
                return (prop.GetValue(this.SelectedItem.Control, null) ?? "").ToString();
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Text");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Content of the selected control as a string. It reads null when the control has no
        /// Content property or the tree item has child items, because the content then comes from
        /// those children.
        /// </summary>
        public string CtrContent
        {
            get
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || this.SelectedItem.Items.Count > 0 )
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Content");
                if (prop == null)
                    return null;
    
                return (prop.GetValue(this.SelectedItem.Control, null) ?? "").ToString();
            }
            set
            {
                // Writes are refused while the item has children, so a string cannot overwrite
                // child controls held as content.
                if (this.SelectedItem == null || this.SelectedItem.Control == null || this.SelectedItem.Items.Count > 0 )
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Content");
                if (prop == null)
                    return;

                // The string becomes the new Content and replaces whatever object was there
                // before.
                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Tooltip by reflection. Any tooltip object is shown through ToString, and a write always
        /// stores a plain string.
        /// </summary>
        public string CtrToolTip
        {
            get
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("ToolTip");
                if (prop == null)
                    return null;

                return (prop.GetValue(this.SelectedItem.Control, null) ?? "").ToString();
            }
            set
            {
                if (this.SelectedItem == null || this.SelectedItem.Control == null)
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("ToolTip");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// Header by reflection. An item that has child items normally reads null, as with Content.
        /// </summary>
        public string CtrHeader
        {
            get
            {
                // A TabItem is the exception: its header is separate from the children shown as
                // its content, so it can still be read and edited with children present.
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || ( !( this.SelectedItem.Control is System.Windows.Controls.TabItem ) && this.SelectedItem.Items.Count > 0 ) )
                    return null;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Header");
                if (prop == null)
                    return null;
    
                return (prop.GetValue(this.SelectedItem.Control, null) ?? "").ToString();
            }
            set
            {
                if ( this.SelectedItem == null || this.SelectedItem.Control == null || ( !(this.SelectedItem.Control is System.Windows.Controls.TabItem ) && this.SelectedItem.Items.Count > 0 ) )
                    return;

                System.Reflection.PropertyInfo prop = this.SelectedItem.Control.GetType().GetProperty("Header");
                if (prop == null)
                    return;

                prop.SetValue(this.SelectedItem.Control, value);
            }
        }

        /// <summary>
        /// True only when the selected control's Effect is a DropShadowEffect.
        /// </summary>
        public bool Shadow
        {
            get
            {
                return this.SelectedItem != null && this.SelectedItem.Control != null && this.SelectedItem.Control.Effect != null && this.SelectedItem.Control.Effect is System.Windows.Media.Effects.DropShadowEffect ;
            }

            set
            {
                // Turning the shadow off clears Effect only if it is a DropShadowEffect; any other
                // effect is left in place.
                if ( value == false )
                {
                    if (this.SelectedItem != null && this.SelectedItem.Control != null && this.SelectedItem.Control.Effect != null && this.SelectedItem.Control.Effect is System.Windows.Media.Effects.DropShadowEffect )
                        this.SelectedItem.Control.Effect = null;
                } 
                else
                {
                    if (this.SelectedItem != null && this.SelectedItem.Control != null )
                    {
                        // Turning it on keeps an existing DropShadowEffect and its settings. Any
                        // other effect, or none, is replaced by a new default DropShadowEffect.
                        if (this.SelectedItem.Control.Effect == null || !(this.SelectedItem.Control.Effect is System.Windows.Media.Effects.DropShadowEffect))
                            this.SelectedItem.Control.Effect = new System.Windows.Media.Effects.DropShadowEffect();
                    }
                }
                // SPShadow is refreshed after every write, including writes that changed nothing
                // or had no selection.
                SPShadow.DisplayControls();
            }

        }

        /// <summary>
        /// Name of the selected item's parent, taken from VisualTreeLocation. It reads "" with no
        /// selection and null when the item has no VisualTreeLocation.
        /// </summary>
        public string VisualTreeLocationParentName
        {
            get 
            {
                if (this.SelectedItem == null )
                    return "";
                return  this.SelectedItem.VisualTreeLocation?.parent_name ;
            }

            set {  }
        }

        /// <summary>
        /// Name of the item before the selected one, from VisualTreeLocation. It follows the same
        /// "" and null rules as VisualTreeLocationParentName.
        /// </summary>
        public string VisualTreeLocationPreviousName
        {
            get
            {
                if (this.SelectedItem == null)
                    return "";
                return this.SelectedItem.VisualTreeLocation?.previous_name;
            }

            set { }
        }


        /// <summary>
        /// Editor panels are grouped by setting. Each grid group pairs an SPProperty with one
        /// StackPanel for its entries and one for its buttons, for existing rows, added rows,
        /// existing columns and added columns.
        /// </summary>
        public SPProperty SPGridRowsSet { get; set; }
        public StackPanel SPGridRows { get; set; }
        public StackPanel SPGridRowsButtons { get; set; }

        public SPProperty SPGridRowsAddSet { get; set; }
        public StackPanel SPGridRowsAdd { get; set; }
        public StackPanel SPGridRowsAddButtons { get; set; }

        public SPProperty SPGridColumnsSet { get; set; }
        public StackPanel SPGridColumns { get; set; }
        public StackPanel SPGridColumnsButtons { get; set; }

        public SPProperty SPGridColumnsAddSet { get; set; }
        public StackPanel SPGridColumnsAdd { get; set; }
        public StackPanel SPGridColumnsAddButtons { get; set; }

        /// <summary>
        /// SPProperty editor rows for the brush and thickness settings exposed above.
        /// </summary>
        public SPProperty SPBackGround { get; set; }
        public SPProperty SPForeground { get; set; }
        public SPProperty SPBorder { get; set; }
        public SPProperty SPStroke { get; set; }
        public SPProperty SPBorderThickness { get; set; }
        public SPProperty SPStrokeThickness { get; set; }
    }
}
