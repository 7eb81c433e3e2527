/*
 * Builds the designer's layout and its editing actions. The layout is a preview area and a tree
 * panel side by side with a splitter between them, plus a bottom row holding Save and Generate
 * buttons. Clicks in the preview select the matching tree item, while keyboard, text, touch and
 * stylus input there is swallowed so the previewed controls stay inert. New content enters the
 * tree either as a control of a chosen type placed into the selected container, or as a whole
 * class read from a class library JSON and marked as inherited or inserted. Assemblies for type
 * selection are loaded from project output or references and kept in ProjectAssemblies, and static
 * helpers walk the element trees to find ancestors or descendants of a given type.
 */
namespace RalraDor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    using System.Windows.Controls.Primitives;

    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Settings;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio;
    using EnvDTE;
    using Microsoft.VisualStudio.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Dynamic;
    using SWF = System.Windows.Forms;
    using Community.VisualStudio.Toolkit;
    using System.Collections;
    using Window = System.Windows.Window;
    using MessageBox = System.Windows.MessageBox;
    using Panel = System.Windows.Controls.Panel;
    using Color = System.Windows.Media.Color;
    using Application = System.Windows.Application;
    using Microsoft.VisualStudio.Shell.TableControl;
    using Microsoft.VisualStudio.PlatformUI;
    using System.Windows.Media.TextFormatting;
    using System.Runtime.Versioning;

    public partial class RalraDor : Grid, INotifyPropertyChanged, IDisposable
    {
        public bool _Loaded = false;
        /// <summary>
        /// Created at field initialisation, so it already exists when the constructor adds it to
        /// the grid and CreateVisualTreePanel binds its Area.
        /// </summary>
        public RalraDorPreview Preview { get; set; } = new RalraDorPreview();
        /// <summary>
        /// A fresh Guid per instance; FromJSON replaces it with the stored ClassID, and Save uses
        /// it as the key under "Classes" in the library file.
        /// </summary>
        public Guid ID { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Enabled only while HasChanges is true; DisplayControls keeps it in step.
        /// </summary>
        private dtovButton CMSave { get; set; }
        /// <summary>
        /// Enabled only while HasChanges is false, so generation runs from the saved library state.
        /// </summary>
        private dtovButton CMGen { get; set; }
        private string ClassesInitialDirectory = "";
        private bool hasChanges = false;
        /// <summary>
        /// When ClassLib is empty, Save and SelectAssembly use this selection to choose a target
        /// folder or project.
        /// </summary>
        public EnvDTE.UIHierarchyItem VSselection = null; // could be null if no selection

        /// <summary>
        /// The setter calls DisplayControls only when the value actually changes, so repeated sets
        /// to the same value do not touch the buttons or the caption again.
        /// </summary>
        public bool HasChanges
        {
            get { return hasChanges; }
            set
            {
                if (hasChanges != value)
                {
                    hasChanges = value;
                    DisplayControls();
                }
            }
        }

        /// <summary>
        /// The class name is held as the ControlName of the first tree item rather than in a field.
        /// A get on an empty tree returns "", and a set on an empty tree is dropped.
        /// </summary>
        public string ClassName
        {
            get
            {
                if (TreePanel.Tree.Items.Count == 0) return "";
                return ((RalraDorControl)TreePanel.Tree.Items[0]).ControlName;
            }
            set
            {
                if (TreePanel.Tree.Items.Count == 0) return;
                ((RalraDorControl)TreePanel.Tree.Items[0]).ControlName = value;
            }
        }

        /// <summary>
        /// Full path of the class library file; an empty value makes Save ask for a location and
        /// then fill this in.
        /// </summary>
        public string ClassLib { get; set; }

        /// <summary>
        /// Parent class data set by Inherit and written out by ToJSON.
        /// </summary>
        public Guid? ParentClassID { get; set; }
        public string ParentClass { get; set; }
        public string ParentClassLib { get; set; }
        /// <summary>
        /// Created by CreateVisualTreePanel. Many members cast Tree.Items[0] to RalraDorControl and
        /// treat it as the class root.
        /// </summary>
        public DTOTreePanel TreePanel { get; set; }

        /// <summary>
        /// The binding makes the preview Area follow the panel's DesignWidth and DesignHeight, so
        /// assigning those values (as Inherit does with 500) resizes the preview.
        /// </summary>
        public virtual void CreateVisualTreePanel()
        {
            TreePanel = new DTOTreePanel()
            {
                Margin = new Thickness(3)
            };

            // No Mode is set, so this binding uses the default mode of WidthProperty.
            Preview.Area.SetBinding(WidthProperty, new Binding()
            {
                Source = TreePanel,
                Path = new PropertyPath("DesignWidth"),
            });

            Preview.Area.SetBinding(HeightProperty, new Binding()
            {
                Source = TreePanel,
                Path = new PropertyPath("DesignHeight"),
            });


            Preview.Area.PreviewMouseLeftButtonDown += Area_PreviewMouseLeftButtonDown;
            // Right clicks go to the same handler, so either button selects the clicked control
            // and is then marked handled.
            Preview.Area.PreviewMouseRightButtonDown += Area_PreviewMouseLeftButtonDown;

            // Marking these preview events handled stops focus, typing, touch and stylus input
            // from reaching the controls under design.
            Preview.Area.PreviewGotKeyboardFocus += (s, a) => a.Handled = true;
            Preview.Area.PreviewLostKeyboardFocus += (s, a) => a.Handled = true;
            Preview.Area.PreviewTextInput += (s, a) => a.Handled = true;
            Preview.Area.PreviewTouchDown += (s, a) => a.Handled = true;
            Preview.Area.PreviewStylusDown += (s, a) => a.Handled = true;
        }

        /// <summary>
        /// Maps a click in the preview back to its tree item. Clicks whose source is the Area, the
        /// Preview or this grid select nothing.
        /// </summary>
        private void Area_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.Source is FrameworkElement) && (e.Source != Preview.Area) && (e.Source != Preview) && (e.Source != this))
            {
                // FindItemByControl looks up the tree item that wraps the clicked element; a null
                // result means the element is not one of the tree's controls, for example an
                // internal template part.
                RalraDorControl di = TreePanel.FindItemByControl((FrameworkElement)e.Source);
                if (di != null)
                {
                    di._selectControl();
                }

                // Selecting a clicked TabItem lets the designer switch tabs, even though the click
                // itself is swallowed below.
                if (e.Source is TabItem)
                {
                    try
                    {
                        ((TabItem)e.Source).IsSelected = true;
                        ((TabItem)e.Source).Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                    catch (Exception) { }
                }
            }

            // Always handled, so the previewed control never receives the mouse press itself.
            e.Handled = true;
        }

        /// <summary>
        /// A null-checked way to reach the class root. The setter ignores its value.
        /// </summary>
        public RalraDorControl RootItem
        {
            get
            {
                if (TreePanel == null || TreePanel.Tree == null || TreePanel.Tree.Items.Count == 0) return null;
                return (RalraDorControl)TreePanel.Tree.Items[0];
            }
            set
            {
            }
        }
        
        
        /// <summary>
        /// The name of this assembly, read once and cached, used to build pack URIs for the status
        /// images. The setter ignores its value.
        /// </summary>
        public static string asmnm
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_asmnm))
                {
                    _asmnm = typeof(RalraDor).Assembly.GetName().Name;
                }
                return _asmnm;
            }
            set { }
        }
        
        
        /// <summary>
        /// Two star columns in a 7:2 ratio hold the preview and the tree panel. Two rows give the
        /// bottom button strip a fixed 33 pixels.
        /// </summary>
        public RalraDor()
        {
            DTOBrushes.IsDevelopment = true;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(7, GridUnitType.Star)
            });
            ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(2, GridUnitType.Star)
            });


            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(33) });

            Children.Add(Preview);

            // The splitter sits at the left edge of column 1 and resizes the 7:2 split between
            // preview and tree panel.
            var sep = new GridSplitter()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                Width = 5,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Colors.White)
            };
            Children.Add(sep);
            SetColumn(sep, 1);
            // Grid clamps row and column indices that exceed the defined count to the last one, so
            // spans and indices of 10 reach the last row or column.
            SetRowSpan(sep, 10);

            // Must run before the border below, because the border takes TreePanel as its child.
            CreateVisualTreePanel();

            Border bdr = new Border()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.LightGray)
            };

            SetColumnSpan(bdr, 10);
            SetRowSpan(bdr, 10);

            Children.Add(bdr);
            bdr.Child = TreePanel;
            // Column index 10 is clamped to column 1, so the tree panel's border fills the
            // right-hand column over both rows.
            SetColumn(bdr, 10);

            Grid bottom = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            bottom.ColumnDefinitions.Add(new ColumnDefinition());
            CMSave = new dtovButton()
            {
                Content = "Save",
                Width = 55,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            bottom.Children.Add(CMSave);

            bottom.ColumnDefinitions.Add(new ColumnDefinition());
            CMGen = new dtovButton()
            {
                Content = "Generate",
                Width = 77,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            bottom.Children.Add(CMGen);
            SetColumn(CMGen, 1);

            Children.Add(bottom);
            // Row index 10 is clamped to row 1, so the button strip lies under the preview in
            // column 0.
            SetRow(bottom, 10);

            // Generation follows only a successful save with GenOnSave set. Exceptions from either
            // step are shown instead of escaping the click handler.
            CMSave.Click += (s, a) =>
            {
                try
                {
                    var saved = Save();
                    if (saved)
                    {
                        if (GenOnSave)
                        {
                            GenerateCS(ClassLib);
                        }
                    }
                }
                catch (Exception ee)
                {
                    MessageBox.Show(GetExceptionMessage(ee));
                }
            };

            // Asks for confirmation, then generates from the current ClassLib path.
            CMGen.Click += (s, a) =>
            {
                var cln = ClassLib;
                if (MessageBox.Show("Do generate js file for " + cln + " ?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

                GenerateCS(cln);
            };
        }


        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Searches projects recursively, descending into solution folders through their items'
        /// SubProject. A VSLangProj project matches when its FullName equals fullname, or when name
        /// is non-empty and equals its Name. For example, with a FullName that differs and name "",
        /// the project is skipped. Projects that are neither VSLangProj projects nor solution
        /// folders are ignored.
        /// </summary>
        public static VSLangProj.VSProject GetProject(IEnumerable<EnvDTE.Project> projects, string fullname, string name = "")
        {
            foreach (EnvDTE.Project project in projects)
            {
                if (project.Object is VSLangProj.VSProject)
                {
                    // Continue unless the full name matches or a non-empty name matches.
                    if ((project.FullName != fullname) && ((string.IsNullOrWhiteSpace(name)) || (project.Name != name))) continue;

                    return (VSLangProj.VSProject)project.Object;
                }

                if (project.Kind == EnvDTE80.ProjectKinds.vsProjectKindSolutionFolder)
                {
                    var p = GetProject(project.ProjectItems.OfType<EnvDTE.ProjectItem>().Where(item => item.SubProject != null).Select(item => item.SubProject), fullname, name);

                    if (p != null) return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the control-type picker in a modal window and returns the chosen type, or null on
        /// cancel. A null return also covers the case where the picker chose a library class;
        /// AddControl tells the two apart by reading SelectControlTypeGrid.DoSelectClass.
        /// </summary>
        public virtual Type SelectControlType(bool inherit = false)
        {
            // The picker grid is created once and reused. On reuse its static flags are cleared so
            // a previous choice does not carry over.
            if (SelectControlTypeDialog == null)
            {
                SelectControlTypeDialog = new SelectControlTypeGrid();
            }
            else SelectControlTypeGrid.DoSelectClass = SelectControlTypeGrid.DoOpenClass = false;

            var owner = GetActiveWindow();
            Window wnd = new Window()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Width = 700,
                Height = 700,
            };

            wnd.Title = inherit ? "Create new control based on" : "Add new control";
            SelectControlTypeDialog.CMClass.Content = inherit ? "Inherit DTO Visual Class ..." : "Add DTO Visual Class ...";
            SelectControlTypeDialog.CMAdd.Content = inherit ? "Create" : "Add";
            // The picker gets a reference to this designer only while the dialog is open, and it
            // is cleared as soon as the dialog returns.
            SelectControlTypeDialog.dv = this;
            wnd.Content = SelectControlTypeDialog;
            wnd.Owner = owner;
            wnd.ShowDialog();
            SelectControlTypeDialog.dv = null;

            if (wnd.DialogResult != true) return null;
            // Assumes the picker set a selected TypeItem whenever it closed with DialogResult
            // true.
            return ((SelectControlTypeGrid.TypeItem)SelectControlTypeDialog.TV.SelectedItem).type;
        }

        /// <summary>
        /// Finds the built output of a project and loads it. The file name comes from the
        /// OutputFileName property and the folder from FullPath; if either is missing the user is
        /// told to rebuild and null is returned.
        /// </summary>
        public DTOAssembly _getProjectAssembly(VSLangProj.VSProject p, DTE dte)
        {
            string fname = "";
            string path = "";
            foreach (EnvDTE.Property path_prop in p.Project.Properties)
            {
                if (path_prop.Name == "OutputFileName")
                {
                    fname = path_prop.Value.ToString();
                }
                if (path_prop.Name == "FullPath")
                    path = path_prop.Value.ToString();
            }
            if (string.IsNullOrWhiteSpace(fname) || string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("Output file not found. Do rebuild project and try again");
                return null;
            }
            // Only the bin\Debug and bin\Release folders under the project directory are checked.
            var dpath = Path.Combine(path, "bin\\Debug", fname);
            var rpath = Path.Combine(path, "bin\\Release", fname);

            if ((!File.Exists(dpath)) && (!File.Exists(rpath)))
            {
                MessageBox.Show("Output file not found. Do rebuild project and try again");
                return null;
            }

            // When both files exist, the later write time wins and ties go to Debug. For example,
            // Debug written at 10:00 and Release at 10:05 selects Release.
            var file = dpath;
            if (!File.Exists(file))
            {
                file = rpath;
            }
            else if (File.Exists(rpath))
            {
                var dt = File.GetLastWriteTime(dpath);
                var rt = File.GetLastWriteTime(rpath);

                if (rt > dt)
                {
                    file = rpath;
                }
            }

            // The cache is keyed by the build output path, not by the loaded path, so a project's
            // output is loaded at most once per path.
            DTOAssembly asm = ProjectAssemblies.FirstOrDefault(w => w.location == file);
            if (asm == null)
            {
                try
                {
                    // The assembly is loaded from the path returned by
                    // GetProjectAssemblyShadowFile, while location keeps the real output path used
                    // for the cache lookup.
                    asm = new DTOAssembly()
                    {
                        assembly = Assembly.LoadFrom(GetProjectAssemblyShadowFile(file, dte)),
                        location = file,
                    };
                    ProjectAssemblies.Add(asm);
                }
                catch (Exception ee)
                {
                    MessageBox.Show("Unable to load Assembly from file " + file + " (" + ee.Message + ")");
                    return null;
                }
            }

            return asm;
        }

        /// <summary>
        /// Lets the user pick an assembly from the current project or its references and returns it
        /// loaded, or null on cancel.
        /// </summary>
        public DTOAssembly SelectAssembly(string ForType = "")
        {
            ListBox LBox = new ListBox()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            dtovButton CMOk = new dtovButton()
            {
                Content = "Add",
                Width = 70,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            dtovButton CMCancel = new dtovButton()
            {
                Content = "Cancel",
                Width = 70,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            Grid g = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(3),
            };

            Window wnd = new Window()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 500,
                Height = 700,
                Title = "Select Assembly" + (string.IsNullOrWhiteSpace(ForType) ? "" : " for type " + ForType)
            };

            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(LBox);
            SetColumnSpan(LBox, 2);
            g.Children.Add(CMOk);
            SetRow(CMOk, 1);
            g.Children.Add(CMCancel);
            SetRow(CMCancel, 1);
            SetColumn(CMCancel, 1);
            wnd.Content = g;

            var dte = (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));
            EnvDTE.Project prj = null;
            // The project comes from the item holding an existing ClassLib file. Otherwise it
            // comes from the Solution Explorer selection when that is a project or a project item.
            // A selected solution yields no project, and the list stays empty.
            if ((!string.IsNullOrWhiteSpace(ClassLib)) && (File.Exists(ClassLib)))
            {
                var pItem = dte.Solution.FindProjectItem(ClassLib);
                if (pItem != null)
                {
                    prj = pItem.ContainingProject;
                }
            }
            else if (VSselection != null)
            {
                if (VSselection.Object is EnvDTE.Project)
                {
                    prj = (EnvDTE.Project)VSselection.Object;
                }
                else if (VSselection.Object is EnvDTE.ProjectItem)
                {
                    prj = ((EnvDTE.ProjectItem)VSselection.Object).ContainingProject;
                }
            }
            if (prj != null && prj.Object is VSLangProj.VSProject)
            {
                VSLangProj.VSProject p = (VSLangProj.VSProject)prj.Object;
                // The project itself is listed first, tagged with its VSProject, and its
                // references follow, tagged with their Reference.
                LBox.Items.Add(new ListBoxItem()
                {
                    Content = p.Project.Name,
                    Tag = p 
                });
                foreach (object reference in p.References)
                {
                    if (reference is VSLangProj.Reference)
                    {
                        LBox.Items.Add(new ListBoxItem()
                        {
                            Content = ((VSLangProj.Reference)reference).Name,
                            Tag = reference
                        });
                    }
                }
            }

            DTOAssembly SelectedAsm = null;
            CMCancel.Click += (s, a) =>
            {
                wnd.DialogResult = false;
                wnd.Close();
            };

            // The dialog closes only when an assembly was loaded. On any failure a message is
            // shown and the window stays open for another choice.
            CMOk.Click += (s, a) =>
            {
                if ((LBox.SelectedItem == null) || (((ListBoxItem)LBox.SelectedItem).Tag == null)) return;
                
                if (((ListBoxItem)LBox.SelectedItem).Tag is VSLangProj.VSProject)
                {
                    VSLangProj.VSProject p = (VSLangProj.VSProject)((ListBoxItem)LBox.SelectedItem).Tag;
                    SelectedAsm = _getProjectAssembly(p, dte);
                    if (SelectedAsm == null)
                    {
                        return;
                    }
                }
                else if (((ListBoxItem)LBox.SelectedItem).Tag is VSLangProj.Reference)
                {
                    VSLangProj.Reference r = (VSLangProj.Reference)((ListBoxItem)LBox.SelectedItem).Tag;
                    if (!string.IsNullOrWhiteSpace(r.Path))
                    {
                        try
                        {
                            // A reference needs a resolved Path; it is loaded through
                            // GetProjectAssemblyShadowFile and added to ProjectAssemblies.
                            SelectedAsm = new DTOAssembly()
                            {
                                assembly = Assembly.LoadFrom(GetProjectAssemblyShadowFile(r.Path, dte)),
                                location = r.Path,
                            };
                            ProjectAssemblies.Add(SelectedAsm);
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show("Unable to load Assembly from file " + r.Path + " (" + ee.Message + ")");
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Reference " + r.Name + " has no file path (not resolved)");
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("Unknown reference type");
                    return;
                }

                wnd.DialogResult = true;
                wnd.Close();
            };

            // A double click acts as pressing Add for the selected item.
            LBox.MouseDoubleClick += (s, a) =>
            {
                CMOk.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };

            wnd.Owner = GetActiveWindow();
            wnd.ShowDialog();


            if (wnd.DialogResult != true) return null;
            return SelectedAsm;
        }

        /// <summary>
        /// Makes the designed class derive from a class stored in a library. The library JSON is
        /// taken from libscache when present, otherwise read from disk and added to the cache. Its
        /// RootControl is loaded into the empty tree as the root, and its values become inherited
        /// properties.
        /// </summary>
        public virtual bool Inherit(Guid classid, string classname, string classlib, Dictionary<string, JObject> libscache = null)
        {
            JObject jClassLib = null;
            if (libscache != null)
            {
                if (libscache.ContainsKey(classlib))
                {
                    jClassLib = libscache[classlib];
                }
            }
            if (jClassLib == null)
            {
                jClassLib = ReadLib(classlib);
            }
            // ReadLib has already shown a message when it returns null.
            if (jClassLib == null) return false;

            if ((libscache != null) && (! libscache.ContainsKey(classlib)))
            {
                libscache.Add(classlib, jClassLib);
            }

            var jClass = GetLibClass(jClassLib, classid, classlib);
            if (jClass == null) return false;

            var jRoot = jClass["RootControl"];
            if ((jRoot == null) || !(jRoot is JObject))
            {
                MessageBox.Show("\"RootControl\" property missing for class " + classid.ToString());
                return false;
            }

            var root = RalraDorControl.FromJSON((JObject)jRoot, TreePanel.Tree, libscache);
            if (root == null) return false;

            root.Added = true;
            // Marks the root as inherited with a status icon; nearest-neighbour scaling keeps the
            // small image sharp.
            root.StatusImage.Source = new BitmapImage(new Uri($"pack://application:,,,/{asmnm};component/Resources/Inherited.png", UriKind.Absolute));
            RenderOptions.SetBitmapScalingMode(root.StatusImage, BitmapScalingMode.NearestNeighbor);
            root.ClassID = classid;
            root.Class = classname;
            root.ClassLibrary = classlib;
            // Flags the loaded subtree as coming from the parent class, with its library, name and
            // id.
            root.SetChildNotAdded(true, classlib, classname, classid);
            // Values set in the parent become inherited entries and PropertiesChanged is then
            // cleared, so only later edits count as this class's changes. Each Insert at index 0
            // reverses their order.
            foreach (var p in root.PropertiesChanged)
            {
                root.PropertiesInherited.Insert(0, new RalraDorControl.InheritedProperty()
                {
                    name = p,
                    value = root.GetPropVal(p)
                });
            }
            root.PropertiesChanged.Clear();

            ParentClassID = classid;
            ParentClass = classname;
            ParentClassLib = classlib;

            // The design size is reset to 500 by 500, which also resizes the preview through the
            // bindings.
            TreePanel.DesignHeight = 500;
            TreePanel.DesignWidth = 500;

            ((RalraDorControl)TreePanel.Tree.Items[0]).IsSelected = true;

            return true;
        }

        /// <summary>
        /// Marking drag events handled stops them from routing further up past this designer.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            e.Handled = true;
            base.OnDragOver(e);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            e.Handled = true;
            base.OnDrop(e);
        }

        /// <summary>
        /// Closes an open editor window on the class library file, prompting to save first. It is
        /// async void, so callers cannot await it and any exception it throws is not passed back to
        /// them.
        /// </summary>
        public async void CloseJSon()
        {
            if (string.IsNullOrWhiteSpace(ClassLib)) return;
            var docView = await VS.Documents.GetDocumentViewAsync(ClassLib);
            if (docView != null)
            {
                await docView.WindowFrame.CloseFrameAsync(FrameCloseOption.PromptSave);
            }
        }

        /// <summary>
        /// Adds a child to the selected tree item, which must wrap a Panel, ItemsControl, Decorator
        /// or ContentControl. Otherwise the call does nothing.
        /// </summary>
        public virtual void AddControl()
        {
            if ((TreePanel.SelectedItem == null) || ((
                ! (TreePanel.SelectedItem.Control is Panel))
                && (! (TreePanel.SelectedItem.Control is ItemsControl))
                && (! (TreePanel.SelectedItem.Control is Decorator))
                && (! (TreePanel.SelectedItem.Control is ContentControl))))
            {
                return;
            }
            // A Decorator or ContentControl holds a single child, so a second one is refused.
            if ((TreePanel.SelectedItem.Control is Decorator) || (TreePanel.SelectedItem.Control is ContentControl))
            {
                if (TreePanel.SelectedItem.Items.Count > 0)
                {
                    System.Windows.MessageBox.Show("Decorator or ContentControl can has just one children control.");
                    return;
                }
            }

            Type tp = SelectControlType();
            if (tp == null)
            {
                // A null type means cancel unless the picker asked for a library class to be
                // inserted.
                if (!SelectControlTypeGrid.DoSelectClass) return;

                var ninfo = SelectClass(ClassLib);
                if (ninfo == null) return;

                var jClassLib = ReadLib(ninfo.classlib);
                if (jClassLib == null) return;

                // A cache that holds just this library is passed to FromJSON for nested lookups.
                Dictionary<string, JObject> scache = new Dictionary<string, JObject>();
                scache.Add(ninfo.classlib, jClassLib);

                var jClass = GetLibClass(jClassLib, ninfo.id, ninfo.classlib);
                if (jClass == null) return;

                var jRoot = jClass["RootControl"];
                if ((jRoot == null) || !(jRoot is JObject))
                {
                    MessageBox.Show("\"RootControl\" property missing for class " + ninfo?.id.ToString());
                    return;
                }

                var root = RalraDorControl.FromJSON((JObject)jRoot, TreePanel.SelectedItem, scache);
                if (root == null) return;

                root.Added = true;
                // The inserted class records the root's CID as its container and gets a new CID of
                // its own, so two inserts of the same class stay distinct.
                root.Container = ((RalraDorControl)TreePanel.Tree.Items[0]).CID;
                root.CID = Guid.NewGuid();
                root.StatusImage.Source = new BitmapImage(new Uri($"pack://application:,,,/{asmnm};component/Resources/Inserted.png", UriKind.Absolute));
                RenderOptions.SetBitmapScalingMode(root.StatusImage, BitmapScalingMode.NearestNeighbor);
                root.ClassID = ninfo.id;
                root.Class = ninfo.name;
                root.ClassLibrary = ninfo.classlib;
                root.SetChildNotAdded(true, ninfo.classlib, ninfo.name, ninfo.id);
                foreach (var p in root.PropertiesChanged)
                {
                    root.PropertiesInherited.Insert(0, new RalraDorControl.InheritedProperty()
                    {
                        name = p,
                        value = root.GetPropVal(p)
                    });
                }
                root.PropertiesChanged.Clear();
                // The id path starts at the inserted root's CID; _AddIdPath then extends it to the
                // descendants.
                root.FullIDPath = root.CID.ToString();
                DTOTreePanel._AddIdPath(root.Items, root.FullIDPath);
                root.IsExpanded = true;
                TreePanel.SelectedItem = root;

                HasChanges = true;
                return;
            }

            var el = RalraDorControl.CreateControl(tp);
            if (el == null) return;

            // Picks the first free name of type name plus a counter. For example, with Button1
            // already in the tree, a new Button gets Button2.
            int i = 1;
            string name = tp.Name + i.ToString();
            while (_FindNameInTreeItems(TreePanel.Tree.Items, name))
            {
                i++;
                name = tp.Name + i.ToString();
            }

            el.Name = name;
            // The element is attached in the way its container type requires: a Panel child, an
            // ItemsControl item, a Decorator child or ContentControl content.
            if (TreePanel.SelectedItem.Control is Panel)
            {
                ((Panel)TreePanel.SelectedItem.Control).Children.Add(el);
            }
            else if (TreePanel.SelectedItem.Control is ItemsControl)
            {
                ((ItemsControl)TreePanel.SelectedItem.Control).Items.Add(el);
            }
            else if (TreePanel.SelectedItem.Control is Decorator)
            {
                ((Decorator)TreePanel.SelectedItem.Control).Child = el;
            }
            else if (TreePanel.SelectedItem.Control is ContentControl)
            {
                ((ContentControl)TreePanel.SelectedItem.Control).Content = el;
            }
            try
            {
                // Pumping the dispatcher at ContextIdle lets the new element load and lay out
                // before it is wrapped in a tree item; failures are shown but do not stop the add.
                TreePanel.SelectedItem.Control.Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetExceptionMessage(ex));
            }
            
            var ctl = new RalraDorControl(el, null, "", "", el.Name);
            ctl.Added = true;
            // A new top-level control's id path is just its own CID.
            ctl.FullIDPath = ctl.CID.ToString();
            TreePanel.SelectedItem.Items.Add(ctl);
            ctl.IsExpanded = true;
            TreePanel.SelectedItem = ctl;
            ctl.BringIntoView();

            HasChanges = true;
        }

        /// <summary>
        /// Climbs from ctr and returns the first ancestor whose type equals prt, derives from it or
        /// implements it, or null if none is found. Each step tries the logical Parent, then
        /// TemplatedParent, then the visual parent, so it can leave templates and popups.
        /// </summary>
        public static object GetParentOfType(FrameworkElement ctr, Type prt)
        {
            object p = ctr.Parent;

            if (!(p is FrameworkElement))
                p = ctr.TemplatedParent;

            if (!(p is FrameworkElement))
                p = VisualTreeHelper.GetParent(ctr);

            while (p is FrameworkElement)
            {
                Type ptype = p.GetType();
                if (ptype.IsEquivalentTo(prt) || ptype.IsSubclassOf(prt) || (ptype.GetInterfaces().Where(w => w.IsEquivalentTo(prt)).Count() > 0))
                {
                    return (FrameworkElement)p;
                }

                // When a RalraDor is wanted and a dtovWindow with a dtv is reached, the search
                // switches to looking down inside dtv.
                if ((p is dtovWindow) && prt.IsEquivalentTo(typeof(RalraDor)) && ((dtovWindow)p).dtv != null)
                {
                    return GetChildrenOfType(((dtovWindow)p).dtv, prt);
                }

                ctr = (FrameworkElement)p;
                p = ctr.Parent;

                if (!(p is FrameworkElement))
                    p = ctr.TemplatedParent;

                if (!(p is FrameworkElement))
                    p = VisualTreeHelper.GetParent(ctr);
            }

            return null;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type ctp, a
        /// subclass of it, or an implementer of it, checking each child before that child's own
        /// children. ctr itself is not tested.
        /// </summary>
        public static object GetChildrenOfType(FrameworkElement ctr, Type ctp)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(ctr); i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(ctr, i);

                Type ctype = c.GetType();
                if (ctype.IsEquivalentTo(ctp) || ctype.IsSubclassOf(ctp)
                    || (ctype.GetInterfaces().Where(w => w.Equals(ctp)).Count() > 0)
                    )
                {
                    return c;
                }

                var rc = c is FrameworkElement ? GetChildrenOfType((FrameworkElement)c, ctp) : null;

                if (rc != null) return rc;
            }

            return null;
        }

        /// <summary>
        /// A null result cast to a value type T throws.
        /// </summary>
        public static T GetChildrenOfType<T>(FrameworkElement ctr)
        {
            return (T)GetChildrenOfType(ctr, typeof(T));
        }

        /// <summary>
        /// True for both null and Guid.Empty.
        /// </summary>
        public static bool IsGuidEmpty(Guid? id)
        {
            return (!id.HasValue) || (id == Guid.Empty);
        }

        public static T GetParentOfType<T>(FrameworkElement ctr)
        {
            return (T)GetParentOfType(ctr, typeof(T));
        }
    }
}
