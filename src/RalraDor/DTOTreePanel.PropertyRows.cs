using System;
using System.Windows.Controls;

namespace RalraDor
{
    public partial class DTOTreePanel : Grid, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Auto-property; unlike DesignWidth and DesignHeight, assigning this or any other
        /// SP-prefixed property here raises no PropertyChanged notification.
        /// </summary>
        public SPProperty SPText
        {
            get;
            set;
        }

        public SPProperty SPContent
        {
            get;
            set;
        }

        public SPProperty SPHeader
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as SPDTOProperty rather than SPProperty, as are SPClass, SPAddPathToName,
        /// SPNameSpaceAlias and SPInitInConstructor.
        /// </summary>
        public SPDTOProperty SPName
        {
            get;
            set;
        }

        public Label NameLabel
        {
            get;
            set;
        }

        public SPProperty SPImageSource
        {
            get;
            set;
        }

        public SPProperty SPOrientation
        {
            get;
            set;
        }

        public SPDTOProperty SPClass
        {
            get;
            set;
        }

        public SPProperty SPHeight
        {
            get;
            set;
        }

        public SPProperty SPWidth
        {
            get;
            set;
        }

        public SPProperty SPMinHeight
        {
            get;
            set;
        }

        public SPProperty SPMinWidth
        {
            get;
            set;
        }

        public SPProperty SPMaxHeight
        {
            get;
            set;
        }

        public SPProperty SPMaxWidth
        {
            get;
            set;
        }

        public SPProperty SPShadow
        {
            get;
            set;
        }

        public SPProperty SPImageStretch
        {
            get;
            set;
        }

        public SPProperty SPToolTip
        {
            get;
            set;
        }

        public SPProperty SPHCAlignment
        {
            get;
            set;
        }

        public SPProperty SPVCAlignment
        {
            get;
            set;
        }

        public SPProperty SPVisualTreeLocation
        {
            get;
            set;
        }
        public SPProperty SPPadding
        {
            get;
            set;
        }

        public SPDTOProperty SPAddPathToName
        {
            get;
            set;
        }
        public SPDTOProperty SPNameSpaceAlias
        {
            get;
            set;
        }

        public SPDTOProperty SPInitInConstructor
        {
            get;
            set;
        }

        public SPProperty SPFontName
        {
            get;
            set;
        }

        public SPProperty SPFontSize
        {
            get;
            set;
        }

        public SPProperty SPFontBold
        {
            get;
            set;
        }
        public SPProperty SPFontItalic
        {
            get;
            set;
        }

        public SPProperty SPFontUnderline
        {
            get;
            set;
        }

        /// <summary>
        /// The getter returns the root control's own width plus its horizontal margins when that
        /// width was explicitly changed and is finite. Otherwise it returns the stored designwidth.
        /// </summary>
        public double DesignWidth
        {
            get
            {
                // Only the first tree item is consulted; a null or empty tree falls back to the
                // stored value.
                if (Tree != null && Tree.Items.Count > 0)
                {
                    // The cast throws if the first item is not a RalraDorControl.
                    RalraDorControl dc = (RalraDorControl)Tree.Items[0];
                    // A width counts only if "Width" was recorded in PropertiesChanged; NaN (WPF's
                    // auto size) and infinity are rejected so the sum below stays a usable number.
                    if (dc.PropertiesChanged.Contains("Width") 
                         && dc.Control != null 
                         && !Double.IsNaN(dc.Control.Width)
                         && !Double.IsInfinity(dc.Control.Width))
                    {
                        // Example: Width 100 with Margin.Left 5 and Margin.Right 10 gives 115.
                        return dc.Control.Width + dc.Control.Margin.Left + dc.Control.Margin.Right;
                    }
                }
                return designwidth;
            }
            set
            {
                // This stores only the fallback. While the root has a usable changed width, the
                // getter keeps returning the computed value, yet PropertyChanged still fires.
                designwidth = value;
                NotifyPropertyChanged("DesignWidth");
            }
        }
        /// <summary>
        /// Vertical counterpart of DesignWidth, using "Height" and the top and bottom margins; for
        /// example, Height 40 with margins 2 and 3 gives 45.
        /// </summary>
        public double DesignHeight
        {
            get
            {
                if (Tree != null && Tree.Items.Count > 0)
                {
                    RalraDorControl dc = (RalraDorControl)Tree.Items[0];
                    if (dc.PropertiesChanged.Contains("Height")
                        && dc.Control != null
                        && !Double.IsNaN(dc.Control.Height)
                        && !Double.IsInfinity(dc.Control.Height))
                    {
                        return dc.Control.Height + dc.Control.Margin.Top + dc.Control.Margin.Bottom;
                    }
                }
                return designheight;
            }
            set
            {
                designheight = value;
                NotifyPropertyChanged("DesignHeight");
            }
        }

        /// <summary>
        /// The empty setter discards assignments, so the value always comes from the current
        /// selection.
        /// </summary>
        public string WPFClassFullName
        {
            get
            {
                // An empty string, not null, is returned when nothing is selected or the selection
                // has no control.
                if (SelectedItem == null || SelectedItem.Control == null)
                    return "";
                // AssemblyQualifiedName combines the runtime type's full name with its assembly's
                // full display name.
                return SelectedItem.Control.GetType().AssemblyQualifiedName;
            }
            set
            {
            }
        }

        public string WPFClassAssemblyName
        {
            get
            {
                if (SelectedItem == null || SelectedItem.Control == null)
                    return "";
                // GetName().Name is the short assembly name, without version, culture or public
                // key token.
                return SelectedItem.Control.GetType().Assembly.GetName().Name;
            }
            set
            {
            }
        }

        public string WPFClassAssembly
        {
            get
            {
                if (SelectedItem == null || SelectedItem.Control == null)
                    return "";
                // Assembly.FullName is the assembly's full display name, with version and culture
                // included.
                return SelectedItem.Control.GetType().Assembly.FullName;
            }
            set
            {
            }
        }

        public string WPFClassAssemblyFile
        {
            get
            {
                if (SelectedItem == null || SelectedItem.Control == null)
                    return "";
                // Unlike the three properties above, this value comes from the selected item's own
                // AssemblyFile rather than from reflection on the control's type. It still returns
                // an empty string when Control is null.
                return SelectedItem.AssemblyFile;
            }
            set
            {
            }
        }
    }
}
