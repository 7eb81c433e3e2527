/*
 * Lets the designer start a new visual class, pick one from a class library file, or open one, and
 * turns a whole library into C# source. Create and Open fall back to SelectClass, which shows a
 * modal tree of recently used library files and returns a ClassInfo built from the library's
 * "Classes" object. The recent-file list is kept in the Visual Studio user settings store through
 * GetRecentFiles and AddRecentFile. The chosen class JSON goes to FromJSON and the root tree item
 * is selected. GenerateCS reads the same JSON layout, writes one partial class per entry into
 * "<lib>.cs", keeps user code found between marker comments in the previous output, and adds that
 * file under the library's project item.
 */
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalraDor
{
    public partial class RalraDor : Grid
    {
        /// <summary>
        /// Fills the library namespace box and keeps the first Solution Explorer selection, then
        /// asks SelectControlType for a root type. A null type means the user took another path:
        /// select a class and inherit it, open a class, or give up. It returns true only after the
        /// new root control is in both the tree and the preview area.
        /// </summary>
        public bool Create(string lib = "")
        {
            // ClassLib is assigned even when empty, but the browse dialog in SelectClass only
            // seeds its start folder from it when it is not blank.
            ClassLib = lib;

            if (!string.IsNullOrWhiteSpace(lib))
            {
                JObject LibJObj = ReadLib(lib);
                if (LibJObj != null)
                    TreePanel.txLibNameSpace.Text = GetJString(LibJObj, "libnamespace");
            }

            // Only the first selected hierarchy item is kept; with nothing selected, VSselection
            // keeps its previous value.
            var selection = ((IEnumerable)((EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE))).ToolWindows.SolutionExplorer.SelectedItems).OfType<EnvDTE.UIHierarchyItem>();
            if (selection.Count() > 0)
                VSselection = selection.First();

            //Инициализация виджета
            Type ctt = SelectControlType(true);


            if (ctt == null)
            {
                if (SelectControlTypeGrid.DoSelectClass)
                {
                    // A cancelled dialog, or a selection that is not a class, gives null here, so
                    // Create returns false without touching the tree.
                    var classspec = SelectClass(lib);
                    if (classspec == null)
                        return false;
                    else
                        return Inherit(classspec.id, classspec.name, classspec.classlib);
                }
                else if (SelectControlTypeGrid.DoOpenClass)
                    return Open();
                else
                    return false;
            }

            FrameworkElement ctr = RalraDorControl.CreateControl(ctt);
            if (ctr == null)
                return false;


            var dtvc = new RalraDorControl(ctr, null, "", "", ctt.Name) { Added = true };
            string dummy = "";
            // GetImageUrl also fills its ref argument, which is discarded. The returned URL must
            // be absolute, because it is parsed with UriKind.Absolute.
            dtvc.Image.Source = new BitmapImage(new Uri(dtvc.GetImageUrl(ref dummy), UriKind.Absolute));
            // Nearest-neighbour scaling keeps small icons sharp instead of blurred when they are
            // stretched.
            RenderOptions.SetBitmapScalingMode(dtvc.Image, BitmapScalingMode.NearestNeighbor);
            TreePanel.Tree.Items.Add(dtvc);
            Preview.Area.Children.Add(dtvc.Control);

            try
            {
                // Invoking an empty delegate at ContextIdle blocks until the dispatcher has
                // finished work of higher priority, such as layout and render. This lets the
                // control just added to Preview.Area be laid out before the tree item is expanded
                // and selected. A failure is only shown, so creation goes on.
                Preview.Area.Dispatcher.Invoke(
                new System.Action(delegate { }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetExceptionMessage(ex));
            }
            dtvc.IsExpanded = true;

            // This selects the first tree item, which is the control just added only if the tree
            // was empty beforehand.
            TreePanel.SelectedItem = (RalraDorControl)TreePanel.Tree.Items[0];

            // New designs start at 500 by 500 units.
            TreePanel.DesignHeight = 500;
            TreePanel.DesignWidth = 500;

            DisplayControls();

            ((RalraDorControl)TreePanel.Tree.Items[0]).IsSelected = true;
            return true;
        }

        /// <summary>
        /// Builds the dialog content once and caches it in SelClassGrid; later calls reuse it and
        /// only reset Ok. It returns null on cancel, when a library node rather than a ClassItem is
        /// chosen, or when the chosen id has no object entry in the library's "Classes". Otherwise
        /// it returns the id, the node text as the name, the library path, the class JSON and the
        /// library namespace.
        /// </summary>
        public ClassInfo SelectClass(string libfile = "")
        {

            // The active window becomes the dialog's owner, so CenterOwner places the dialog over
            // it.
            var winparent = GetActiveWindow();

            Window win = new Window
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 700,
                Height = 700,
                Title = "Open DTO Visual Class"
            };

            // The grid has a 27-pixel toolbar row, a tree row that takes the rest, a 33-pixel
            // button row and two equal columns. Grid clamps out-of-range indexes, so row 10 puts
            // the buttons in row 2 and column 10 puts Cancel in column 1.
            if (SelClassGrid == null)
            {
                SelClassGrid = new SelectClassContent { Margin = new Thickness(3), Tag = this };
                SelClassGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(27) });
                SelClassGrid.RowDefinitions.Add(new RowDefinition());
                SelClassGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(33) });
                SelClassGrid.ColumnDefinitions.Add(new ColumnDefinition());
                SelClassGrid.ColumnDefinitions.Add(new ColumnDefinition());

                var stpan = new StackPanel { Orientation = Orientation.Horizontal };
                var btn = new dtovButton { Content = "Class Library ..." };
                stpan.Children.Add(btn);
                SelClassGrid.Children.Add(stpan);

                // Each recent path becomes a top-level ClassLibItem, in the order GetRecentFiles
                // sorts them.
                var ll = GetRecentFiles("dtovx");

                SelClassGrid.ClassTree = new TreeView { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                SelClassGrid.Children.Add(SelClassGrid.ClassTree);
                SetRow(SelClassGrid.ClassTree, 1);
                SetColumnSpan(SelClassGrid.ClassTree, 10);

                foreach (var l in ll)
                {
                    SelClassGrid.ClassTree.Items.Add(new ClassLibItem(l));
                }

                btn.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs a)
                {
                    OpenFileDialog sd = new OpenFileDialog();
                    // The start folder is seeded from ClassLib only while ClassesInitialDirectory
                    // is still blank; after that the stored value is kept.
                    if (!string.IsNullOrWhiteSpace(ClassLib) && string.IsNullOrWhiteSpace(ClassesInitialDirectory))
                        ClassesInitialDirectory = ClassLib;
                    if (!string.IsNullOrWhiteSpace(ClassesInitialDirectory))
                        sd.InitialDirectory = ClassesInitialDirectory;
                    sd.Filter = "NorveLia Class Lib Files (.dtovx)|*.dtovx|All Files (*.*)|*.*";
                    sd.Title = @"Select NorveLia visual class library file";
                    sd.FilterIndex = 1;
                    sd.Multiselect = false;

                    // ShowDialog returns bool?, so both false and null count as cancel.
                    if (true != sd.ShowDialog())
                        return;

                    string fl = sd.FileName;
                    bool fc = false;
                    // The duplicate check trims and lower-cases both sides, so "C:\Lib\A.dtovx"
                    // matches " c:\lib\a.dtovx". Only a path not yet in the tree is added to the
                    // tree and the recent list. The new node is expanded but not selected.
                    foreach (var t in SelClassGrid.ClassTree.Items)
                    {
                        if ((((ClassLibItem)t).TB.Text ?? "").Trim().ToLower() == (fl ?? "").Trim().ToLower())
                        {
                            fc = true;
                            break;
                        }
                    }
                    if (!fc)
                    {
                        var ni = new ClassLibItem(fl);
                        SelClassGrid.ClassTree.Items.Add(ni);
                        ni.IsExpanded = true;

                        AddRecentFile(fl);
                    }
                });


                // On the first build, a library path passed by the caller is preselected if it is
                // already among the recent entries.
                if (!string.IsNullOrWhiteSpace(libfile))
                {
                    foreach (var i in SelClassGrid.ClassTree.Items)
                    {
                        var l = i as ClassLibItem;
                        if ((l.TB.Text ?? "").Trim().ToLower() == libfile.Trim().ToLower())
                        {
                            l.IsSelected = true;
                            break;
                        }
                    }
                }

                var ok = new dtovButton { Content = "Ok", IsDefault = true, Width = 70, HorizontalAlignment = HorizontalAlignment.Center };
                // Ok starts false. Only the Ok button or a double-click sets it, and both first
                // require a ClassItem to be selected, so choosing a library node cannot close the
                // dialog with success.
                SelClassGrid.Ok = false;
                ok.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs a)
                {
                    if (SelClassGrid.ClassTree.SelectedItem == null || !(SelClassGrid.ClassTree.SelectedItem is ClassItem))
                        return;
                    SelClassGrid.Ok = true;
                    // The hosting window is found by walking up from the grid, because a new
                    // Window is created on each call.
                    GetParentOfType<Window>(SelClassGrid).Close();
                });

                var cancel = new dtovButton { Content = "Cancel", IsCancel = true, Width = 70, HorizontalAlignment = HorizontalAlignment.Center };
                cancel.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs a)
                {
                    GetParentOfType<Window>(SelClassGrid).Close();
                });

                SelClassGrid.ClassTree.MouseDoubleClick += new MouseButtonEventHandler(delegate (object s, MouseButtonEventArgs a)
                {
                    if (SelClassGrid.ClassTree.SelectedItem == null || !(SelClassGrid.ClassTree.SelectedItem is ClassItem))
                        return;
                    SelClassGrid.Ok = true;
                    GetParentOfType<Window>(SelClassGrid).Close();
                });

                SelClassGrid.Children.Add(ok);
                SetRow(ok, 10);
                SelClassGrid.Children.Add(cancel);
                SetRow(cancel, 10);
                SetColumn(cancel, 10);
            }
            else
                SelClassGrid.Ok = false;

            // On every call the requested library is trimmed and lower-cased. If it is missing
            // from the tree, a node with that lower-cased path is added, though not to the recent
            // list, and then selected and expanded.
            libfile = (libfile ?? "").Trim().ToLower();
            if (!string.IsNullOrWhiteSpace(libfile))
            {
                ClassLibItem libitem = null;
                foreach (var i in SelClassGrid.ClassTree.Items)
                {
                    var lib = i as ClassLibItem;
                    if ((lib.TB.Text ?? "").Trim().ToLower() == (libfile ?? "").Trim().ToLower())
                    {
                        libitem = lib;
                        break;
                    }
                }
                if (libitem == null)
                {
                    libitem = new ClassLibItem(libfile);
                    SelClassGrid.ClassTree.Items.Add(libitem);
                }
                libitem.IsSelected = true;
                libitem.IsExpanded = true;
            }

            // The cached grid is attached to a fresh window and detached once ShowDialog returns.
            // A WPF element can have only one logical parent, so the next call can host it again.
            win.Content = SelClassGrid;
            win.Owner = winparent;
            win.ShowDialog();
            win.Content = null;
            win.Owner = null;

            if (!SelClassGrid.Ok)
                return null;

            if (SelClassGrid.ClassTree.SelectedItem == null || !(SelClassGrid.ClassTree.SelectedItem is ClassItem))
                return null;

            var selitem = (ClassItem)SelClassGrid.ClassTree.SelectedItem;
            // Walks up the logical parents of the class node until it reaches its ClassLibItem.
            // That node's text is the library path.
            var p = selitem.Parent;
            while (p != null && !(p is ClassLibItem))
                p = ((FrameworkElement)p).Parent;
            var lbf = ((ClassLibItem)p).TB.Text;

            JObject libj = null; JToken classes = null; string lns = "";
            // The class JSON is re-read from the file rather than taken from the tree. The entry
            // is looked up by the selected id's Guid.ToString() form, so an entry keyed any other
            // way yields null.
            _readClassLib(lbf, ref classes, ref lns, ref libj);

            var jtn = classes[selitem.ClassProperties.id.ToString()];
            if (jtn is JObject)
                return new ClassInfo { id = selitem.ClassProperties.id, name = selitem.TB.Text, classlib = lbf, jclass = (JObject)jtn, libnamespace = lns };
            else
                return null;
        }

        /// <summary>
        /// Counts, recursively, the objects in a JSON tree whose "ClassID" reads as cid. A match
        /// does not stop the descent into that object's other properties. For example, {ClassID:X,
        /// Children:[{ClassID:X},{ClassID:Y}]} with cid X gives 2. A ClassID that GetJGuid returns
        /// as null is treated as Guid.Empty, so it counts when cid is Guid.Empty.
        /// </summary>
        public static int _ClassCount(JToken jt, Guid cid)
        {
            int ccnt = 0;
            if (jt is JObject)
            {
                var jtcl = (JObject)jt;
                foreach (var jp in jtcl.Properties())
                {
                    if (jp.Name == "ClassID")
                    {
                        Guid? ci = GetJGuid(jt, jp.Name);
                        if ((ci ?? Guid.Empty).Equals(cid))
                        {
                            ccnt++;
                            continue;
                        }
                    }
                    if (jp.Value is JObject || jp.Value is JArray)
                        ccnt += _ClassCount(jp.Value, cid);
                }
            }
            else if (jt is JArray)
            {
                var jta = (JArray)jt;
                foreach (var ja in jta)
                {
                    ccnt += _ClassCount(ja, cid);
                }
            }
            return ccnt;
        }

        /// <summary>
        /// Loads the library file, passes back the parsed root, its "libnamespace" and the
        /// "Classes" token through the ref parameters, and returns one ClassList per class entry
        /// that is an object. Entries of any other kind are skipped. A missing ClassID becomes
        /// Guid.Empty. When the file cannot be read, it returns an empty list and leaves jt and
        /// libnamespace as they were.
        /// </summary>
        public static List<ClassList> _readClassLib(string lib, ref JToken jt, ref string libnamespace, ref JObject JLib)
        {
            JLib = ReadLib(lib);

            var ret = new List<ClassList>();

            if (JLib == null)
                return ret;

            libnamespace = GetJString(JLib, "libnamespace");

            // The broken-library messages are shown, but the caller still receives whatever jt was
            // set to.
            jt = JLib["Classes"];
            if (jt == null)
            {
                MessageBox.Show("Class library " + lib + " is broken (\"Classes\" object not found)");
                return ret;
            }
            if (!(jt is JObject))
            {
                MessageBox.Show("Class library " + lib + " is broken");
                return ret;
            }

            foreach (var p in ((JObject)jt).Properties())
            {
                if (p.Value is JObject)
                {
                    ret.Add(new ClassList { name = GetJString(p.Value, "ClassName"), id = GetJGuid(p.Value, "ClassID") ?? Guid.Empty, parentclass = GetJString(p.Value, "ParentClass"), parentlib = GetJString(p.Value, "ParentClassLib") });
                }
            }

            return ret;
        }

        /// <summary>
        /// Tries to pick the class without a dialog. A given classname is matched exactly and
        /// case-sensitively against "ClassName". With no classname, the class is chosen only if the
        /// library holds exactly one object entry. For example, a library with two classes and no
        /// classname gives cnt 2, so the dialog opens. On success it loads the class into the tree
        /// and updates the caption.
        /// </summary>
        public bool Open(string lib = "", string classname = "", bool inherit = false)
        {
            ClassInfo classspec = null;

            if (!string.IsNullOrWhiteSpace(lib))
            {
                JObject LibJObj = ReadLib(lib);
                if (LibJObj != null)
                {
                    JToken classes = LibJObj["Classes"];
                    if (classes != null && classes is JObject)
                    {
                        int cnt = 0;
                        ClassInfo lastone = null;
                        foreach (var p in ((JObject)classes).Properties())
                        {
                            if (p.Value is JObject)
                            {
                                cnt++;
                                // The first matching name wins, through break.
                                if (!string.IsNullOrWhiteSpace(classname) && GetJString(p.Value, "ClassName") == classname)
                                {
                                    classspec = new ClassInfo { classlib = lib, id = GetJGuid(p.Value, "ClassID") ?? Guid.Empty, jclass = (JObject)p.Value, name = classname, libnamespace = GetJString(LibJObj, "libnamespace") };
                                    break;
                                }
                                else if (string.IsNullOrWhiteSpace(classname) && lastone == null)
                                    lastone = new ClassInfo { classlib = lib, id = GetJGuid(p.Value, "ClassID") ?? Guid.Empty, jclass = (JObject)p.Value, name = classname, libnamespace = GetJString(LibJObj, "libnamespace") };

                            }
                        }
                        if (string.IsNullOrWhiteSpace(classname) && cnt == 1)
                            classspec = lastone;
                    }
                }
            }

            // When the class was resolved directly, the empty ContextIdle invoke waits for pending
            // layout and render work before loading.
            if (classspec == null)
                classspec = SelectClass(lib);
            else
                this.Dispatcher.Invoke(
                new System.Action(delegate { }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);

            // A cancel or a failed lookup calls CloseJSon and reports false.
            if (classspec == null)
            {
                CloseJSon();
                return false;
            }

            ClassLib = classspec.classlib;
            TreePanel.txLibNameSpace.Text = classspec.libnamespace;
            FromJSON(classspec.jclass);
            // If FromJSON leaves the tree empty, the property panel is still refreshed, but Open
            // reports false.
            if (TreePanel.Tree.Items.Count == 0)
            {
                TreePanel.LoadControlProperties();
                return false;
            }
            var item = (RalraDorControl)TreePanel.Tree.Items[0];
            item.IsSelected = true;
            // A root that carries a ClassID gets a status badge from the assembly named asmnm:
            // Inherited.png when inherit is set, otherwise Inserted.png.
            if (!IsGuidEmpty(item.ClassID))
            {
                item.StatusImage.Source = new BitmapImage(new Uri(inherit ? @"pack://application:,,,/" + asmnm + ";component/Resources/Inherited.png" : @"pack://application:,,,/" + asmnm + ";component/Resources/Inserted.png", UriKind.Absolute));
                RenderOptions.SetBitmapScalingMode(item.StatusImage, BitmapScalingMode.NearestNeighbor);
            }
            // The caption reads like "Card(shapes.dtovx)": the class name with the library's file
            // name in parentheses.
            if (toolWindowPane != null)
                toolWindowPane.Caption = ClassName + "(" + System.IO.Path.GetFileName(ClassLib) + ")";

            return true;
        }

        /// <summary>
        /// Supplies the service provider for ShellSettingsManager. While it is null, the
        /// recent-file methods change nothing and GetRecentFiles returns an empty list.
        /// </summary>
        public TalnoRia.TalnoRiaPackage package { get; set; } = null;

        /// <summary>
        /// Both Dispose overloads only drop the package reference. The bool overload does so only
        /// when disposing is true.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Free managed objects.
                package = null;
            }
        }
        public void Dispose()
        {
            package = null;
        }

        /// <summary>
        /// Each property name in the collection is a library path, because AddRecentFile writes the
        /// path as both name and value. The names are sorted with the default string comparer. A
        /// missing collection gives an empty list, and a null name set gives null.
        /// </summary>
        public List<string> GetRecentFiles(string ext)
        {
            if (package == null)
                return new List<string>();

            var mgr = new ShellSettingsManager(package);
            var wrStore = mgr.GetWritableSettingsStore(Microsoft.VisualStudio.Settings.SettingsScope.UserSettings);
            if (!wrStore.CollectionExists("TalnoRia_recent_dtovcx"))
                return new List<string>();
            var names = wrStore.GetPropertyNames("TalnoRia_recent_dtovcx");
            if (names != null)
                return names.OrderBy(o => o).ToList();
            return null;
        }
        /// <summary>
        /// Paths are stored trimmed and lower-cased. Writing a property whose name already exists
        /// replaces its value, so adding the same path twice still leaves one entry.
        /// </summary>
        public void AddRecentFile(string file)
        {
            file = file.Trim().ToLower();
            if (package == null)
                return;
            var mgr = new ShellSettingsManager(package);
            var wrStore = mgr.GetWritableSettingsStore(Microsoft.VisualStudio.Settings.SettingsScope.UserSettings);

            IEnumerable<string> names = null;
            if (wrStore.CollectionExists("TalnoRia_recent_dtovcx"))
                names = wrStore.GetSubCollectionNames("TalnoRia_recent_dtovcx");
            if (names == null || !names.Contains(file))
            {
                if (!wrStore.CollectionExists("TalnoRia_recent_dtovcx"))
                    wrStore.CreateCollection("TalnoRia_recent_dtovcx");
                wrStore.SetString("TalnoRia_recent_dtovcx", file, file);
            }
        }
        /// <summary>
        /// Uses the same normalisation as AddRecentFile, so "C:\A.DTOVX" removes the key
        /// "c:\a.dtovx". It does nothing when the collection or the name is absent.
        /// </summary>
        public void RemFileFromRecent(string file)
        {
            file = file.Trim().ToLower();
            if (package == null)
                return;
            var mgr = new ShellSettingsManager(package);
            var wrStore = mgr.GetWritableSettingsStore(Microsoft.VisualStudio.Settings.SettingsScope.UserSettings);

            IEnumerable<string> names = null;
            if (!wrStore.CollectionExists("TalnoRia_recent_dtovcx"))
                return;
            names = wrStore.GetPropertyNames("TalnoRia_recent_dtovcx");
            if (names != null)
            {
                if (names.Contains(file))
                    wrStore.DeleteProperty("TalnoRia_recent_dtovcx", file);
            }

        }
        /// <summary>
        /// Works on a plain text file resolved against the process's current directory, not on the
        /// settings store. Each line is compared exactly with the trimmed, lower-cased path, and
        /// every equal line is dropped. The file is rewritten only if at least one line was
        /// removed.
        /// </summary>
        public static void RemoveRecentFile(string file)
        {
            if (System.IO.File.Exists("ralradorrecentfiles.rtx"))
            {
                file = file.Trim().ToLower();
                var lines = new List<string>();
                bool ch = false;
                // The using blocks close the read stream before WriteAllLines reopens the same
                // file for writing.
                using (var strm = new System.IO.FileStream("ralradorrecentfiles.rtx", System.IO.FileMode.Open))
                {
                    using (var sr = new System.IO.StreamReader(strm))
                    {
                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine();
                            if (line != file)
                                lines.Add(line);
                            else
                                ch = true;
                        }
                    }

                }
                if (ch)
                    System.IO.File.WriteAllLines("ralradorrecentfiles.rtx", lines);
            }
        }

        //Выбор всего пути для элемента
        public static void _selectitems(FrameworkElement el)
        {
            // An element with no FrameworkElement parent has nothing to select, so the walk ends
            // at once.
            var elp = el.Parent as FrameworkElement;
            if (elp == null)
                return;

            FrameworkElement cur = el;
            var p = el.Parent;
            while (p != null)
            {
                // At each Selector ancestor, the child on the path up is made the selected item,
                // so every enclosing selector shows the branch that leads to el. UpdateLayout
                // forces a synchronous layout pass right after each change.
                if (p is System.Windows.Controls.Primitives.Selector)
                {
                    ((System.Windows.Controls.Primitives.Selector)p).SelectedItem = cur;
                    ((System.Windows.Controls.Primitives.Selector)p).UpdateLayout();
                }

                if (p is FrameworkElement)
                {
                    cur = (FrameworkElement)p;
                    p = ((FrameworkElement)p).Parent;
                }
            }
        }

        /// <summary>
        /// Searches depth-first for the first element that is focusable, visible and enabled,
        /// starting with el itself. It then tries Panel children, ItemsControl items that are
        /// FrameworkElements, a Decorator's child, and a ContentControl's content. It returns true
        /// once Focus has been called, whatever Focus returns, and false if nothing qualified. Only
        /// each element's own Visibility is checked, not that of its ancestors.
        /// </summary>
        public static bool _focusto(FrameworkElement el)
        {
            bool res = false;
            if (el.Focusable && el.Visibility == Visibility.Visible && el.IsEnabled)
            {
                el.Focus();
                return true;
            }

            if (el is Panel)
            {
                foreach (UIElement i in ((Panel)el).Children)
                {
                    if (_focusto((FrameworkElement)i))
                        return true;
                }
            }
            if (el is ItemsControl)
            {
                foreach (object i in ((ItemsControl)el).Items)
                {
                    if (i is FrameworkElement && _focusto((FrameworkElement)i))
                        return true;
                }
            }
            if (el is Decorator)
            {
                if (((Decorator)el).Child != null && ((Decorator)el).Child is FrameworkElement)
                {
                    if (_focusto((FrameworkElement)((Decorator)el).Child))
                        return true;
                }
            }


            if (el is ContentControl)
            {
                if (((ContentControl)el).Content is FrameworkElement)
                {
                    if (_focusto((FrameworkElement)((ContentControl)el).Content))
                        return true;
                }
            }
            return res;
        }

        /// <summary>
        /// Writes C# for every class in the library to lib plus ".cs", so "shapes.dtovx" gives
        /// "shapes.dtovx.cs". Each failure shows a message box and returns false. A class without
        /// "RootControl" stops the run before any file is written. Returns true once the file is
        /// saved, whether or not it could be added to the project.
        /// </summary>
        public static bool GenerateCS(string lib)
        {
            if (!System.IO.File.Exists(lib))
            {
                MessageBox.Show("File " + lib + " not exist");
                return false;
            }

            JObject JLib = null;

            try
            {
                JLib = JObject.Parse(System.IO.File.ReadAllText(lib));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + " (" + lib + ")");
                return false;
            }

            var libns = GetJString(JLib, "libnamespace");
            if (string.IsNullOrWhiteSpace(libns))
            {
                MessageBox.Show("Namespace not defined!");
                return false;
            }

            JToken classes = JLib["Classes"];
            if (classes == null)
            {
                MessageBox.Show("Class library " + lib + " is broken (\"Classes\" object not found)");
                return false;
            }

            var csfile = lib.Trim() + ".cs";


            // Starts with five namespaces. The list is handed to ReadCreateLayoutMethodName and
            // ReadControlJSON, and a using line is emitted for each entry except the library's own
            // namespace.
            var refns = new List<string> { "System", "System.Linq", "System.Windows", "System.Windows.Controls", "System.Windows.Media" };
            var cels = new List<string[]>();

            // The library list and the path-to-JSON map start with this library only and are
            // shared with the helpers for every class.
            var libs = new List<string> { lib };
            var libsts = new Dictionary<string, JObject> { { lib, JLib } };
            foreach (var jp in ((JObject)classes).Properties())
            {
                // The two flags are reset before each class, so values set while generating the
                // previous class do not carry over.
                clnodeclared = false; rwnodeclared = false;
                var j = classes[jp.Name];

                var clnm = GetJString(j, "ClassName");
                var cl = "    public partial class " + clnm;
                var par = GetJString(j, "ParentClass");
                // A class with "ParentClass" derives from it; otherwise it derives from the root
                // control's "WPFClass". For example, "Card" with no parent and WPFClass "Grid"
                // gives "public partial class Card : Grid" followed by the opening brace.
                if (!string.IsNullOrWhiteSpace(par))
                    cl += " : " + par + @" 
    {
";

                var ppl = GetJString(j, "ParentClassLib");

                var ppid = GetJGuid(j, "ParentClassID");

                var rc = (JObject)j["RootControl"];
                if (rc == null)
                {
                    MessageBox.Show("RootControl not found");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(par))
                {
                    var wpfcl = GetJString(rc, "WPFClass");
                    cl += " : " + wpfcl + @" 
    {
";
                }

                var crlm = GetJString(rc, "CreateLayoutMethodName");
                // When a parent class id is present, the layout method name comes from that parent
                // in "ParentClassLib", so the override matches the base method's name. The name
                // falls back to "CreateLayout" when it is blank.
                if (!IsGuidEmpty(ppid))
                {
                    crlm = ReadCreateLayoutMethodName(ppid.Value, ppl, libsts, refns);
                }

                if (string.IsNullOrWhiteSpace(crlm))
                    crlm = "CreateLayout";
                var crlmpar = ReadControlJSON(rc, csfile, refns, "", libs, !string.IsNullOrWhiteSpace(par), true, libsts);

                // Element 0 of the helper's result goes into the class body before the layout
                // method, and element 1 becomes the method's body.
                cl += crlmpar[0];

                var rovrrd = GetJBool(j, "OverrideCreateLayout");
                var ootype = GetJString(j, "OverrideCreateLayoutType");

                // The method is "override" when the class has a parent or "OverrideCreateLayout"
                // is true, and "virtual" otherwise. Its return type is "OverrideCreateLayoutType",
                // or void when that is blank. For example, a parent class with type "bool" yields
                // "public override bool CreateLayout()", a call to base stored in __res, "if
                // (!__res) return false;", the body and "return __res;".
                string crfl = @"        public " + ((!string.IsNullOrWhiteSpace(par) || rovrrd == true) ? "override " : "virtual ") + (string.IsNullOrWhiteSpace(ootype) ? "void " : ootype + " ") + crlm + @"()
        {
";
                if (!string.IsNullOrWhiteSpace(par) || rovrrd == true)
                {
                    if (string.IsNullOrWhiteSpace(ootype))
                        crfl += @"            base." + crlm + @"();
";
                    else
                    {
                        crfl += @"            var __res = base." + crlm + @"();
";
                        // Only the last dotted segment is compared after lower-casing, so both
                        // "bool" and "System.Boolean" get the early return.
                        var ootlast = ootype.Trim().ToLower().Split('.').Last();
                        if (ootlast == "bool" || ootlast == "boolean")
                            crfl += @"            if (!__res) return false;
";
                    }
                }

                crfl += crlmpar[1];
                var crfl2 = "";
                if (!string.IsNullOrWhiteSpace(par) || rovrrd == true)
                {
                    if (!string.IsNullOrWhiteSpace(ootype))
                    {
                        crfl2 += @"
            return __res;";
                    }
                }

                // Each entry holds the class name, the class header, the method start plus body,
                // and the method tail.
                cels.Add(new string[] { clnm, cl, crfl, crfl2 });
            }

            string[] csf = null;
            // The previous output is read so that user-written lines can be carried into the new
            // text; lines are split on either CRLF or LF.
            if (System.IO.File.Exists(csfile))
                csf = System.IO.File.ReadAllText(csfile).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

            var cs = @"//This file was auto-generated by ""NorveLia WPF Visual"" extension";
            foreach (var ni in refns.Where(w => w != libns))
                cs += @"
using " + ni + ";";
            cs += "\r\n// ------- #userrefsection RALRADOR SECTION ABOVE. Add references below";
            // Old lines after the line containing "#userrefsection" and before the line containing
            // "#enduserrefsection" are copied, and the marker lines themselves are written fresh.
            // With no old file, three blank lines hold the section's place.
            if (csf != null)
            {
                bool rsect = false;
                foreach (var s in csf)
                {
                    if (s.Contains("#userrefsection"))
                        rsect = true;
                    else if (s.Contains("#enduserrefsection"))
                        break;
                    else if (rsect)
                        cs += "\r\n" + s;
                }
            }
            else
                cs += "\r\n\r\n\r\n";
            cs += "\r\n// ------- #enduserrefsection. Add references above";

            cs += "\r\n\r\nnamespace " + libns + "\r\n{";

            // For each class, this appends the header, the method, the tail and the method's
            // closing brace, then the user section and finally the class's closing brace, so user
            // code lands inside the class. The markers include the class name, for example
            // "#usersectionclassbegin_Card Begin". A renamed class therefore starts with an empty
            // section.
            foreach (var clel in cels)
            {
                cs += "\r\n" + clel[1] + @"

" + clel[2];
                if (clel.Length > 3)
                    cs += clel[3];
                cs += "\r\n        }";
                string ubeg = "#usersectionclassbegin_" + clel[0] + " Begin. Add code below";
                string uend = "#usersectionclassend_" + clel[0] + " End. Add code below.";
                cs += "\r\n// ----------- " + ubeg;

                if (csf != null)
                {
                    bool rsect = false;
                    foreach (var s in csf)
                    {
                        // Copying starts after the first line containing this class's begin marker
                        // and stops at the first line containing its end marker.
                        if (s.Contains(ubeg))
                            rsect = true;
                        else if (s.Contains(uend))
                            break;
                        else if (rsect)
                            cs += "\r\n" + s;
                    }
                }
                else
                    cs += "\r\n\r\n\r\n";
                cs += "\r\n// ----------- " + uend;
                cs += "\r\n    }\r\n";

            }

            cs += @"
}";
            try
            {
                System.IO.File.WriteAllText(csfile, cs);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to save CS code into " + csfile + "\r\n\r\n" + ex.Message);
                return false;
            }

            // The generated file is nested under the library's own project item. It is added only
            // when no existing child has the same FullPath, compared trimmed and
            // case-insensitively. If the library is not found in the solution, the file is written
            // but not added.
            var cspri = ((EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE))).Solution.FindProjectItem(lib);
            if (cspri != null && cspri.ProjectItems != null)
            {
                bool add = true;
                foreach (var pri in cspri.ProjectItems)
                {
                    foreach (EnvDTE.Property p in ((EnvDTE.ProjectItem)pri).Properties)
                    {
                        if (p.Name == "FullPath" && p.Value.ToString().Trim().ToLower() == csfile.Trim().ToLower())
                        {
                            add = false;
                            break;
                        }
                    }
                }
                if (add)
                    cspri.ProjectItems.AddFromFile(csfile);
            }

            return true;
        }
    }
}
