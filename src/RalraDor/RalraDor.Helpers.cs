/*
 * Helpers shared by the control-designer grid: string utilities (safe substring, splitting outside
 * double-quoted text), a class picker over a library's JSON, navigation from a tree item to its
 * declaration in the generated .cs file, exception formatting, lookup of the EnvDTE project for
 * ClassLib or the current selection, and a shadow copy of the project assembly under obj. Static
 * fields hold process-wide state: the project assembly list, the dialog instances and the
 * cut/paste clipboard (copied, iscut). Paste and _ReplaceCIDInPaths work as a pair: a control
 * rebuilt from JSON gets a new CID, and every id path in its subtree is rewritten to match.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;


using Microsoft.VisualStudio.Shell;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Text.Editor;

namespace RalraDor
{ 
    public partial class RalraDor : Grid, INotifyPropertyChanged, IDisposable
    {
        public static bool GenOnSave = true;

        public static List<DTOAssembly> ProjectAssemblies = new List<DTOAssembly>();

        private static string _asmnm = "";

        public partial class SelectControlTypeGrid : Grid
        {
            public RalraDor dv { get; set; }

            /// <summary>
            /// Static, so shared by every instance of the dialog grid for the life of the process.
            /// </summary>
            public static bool DoSelectClass = false;
            public static bool DoOpenClass = false;

            /// <summary>
            /// Function to add others controls to the lecale Listbox control
            /// </summary>
            public Func<ItemsControl, bool> AddOthersToControlListFunc;

            /// <summary>
            /// The base version adds nothing and reports success; subclasses can override it to put
            /// extra entries into the list.
            /// </summary>
            public virtual bool AddOthersToControlList(ItemsControl LBox)
            {
                return true;
            }
        }

        /// <summary>
        /// Single static instances, shared by every RalraDor instance.
        /// </summary>
        public static SelectControlTypeGrid SelectControlTypeDialog = null;
        public static SelectClassContent SelClassGrid = null;

        /// <summary>
        /// Never throws on bad input: a null string, a negative start, a start at or past the end,
        /// or a non-positive length all give "". A null length means "to the end", because the
        /// lifted comparison ln &lt;= 0 is false for null. A length past the end is clamped, e.g.
        /// SubString("abc", 1, 5): 1 + 5 = 6 &gt; 3, so the result is "bc".
        /// </summary>
        public static string SubString(string str, int st, int? ln = null)
        {
            if ((str == null) || (st < 0) || (ln <= 0))
                return "";
            if (st >= str.Length)
                return "";

            if ((ln == null) || ((st + ln) > str.Length))
                return str.Substring(st);
            else
                return str.Substring(st, ln.Value);
        }

        /// <summary>
        /// Scans one character at a time, and each double quote flips the in-string state, so
        /// separators inside quotes do not split. The quote characters stay in the parts, e.g.
        /// a,"b,c",d split on "," gives a | "b,c" | d.
        /// </summary>
        public static List<string> SplitIgnoringStrings(string str, string split, bool ignorecase = false)
        {
            List<string> parts = new List<string>();
            bool instring = false;
            int splitlen = split.Length;
            int pos = 0;
            // The separator is uppercased once here, and each candidate from the input is
            // uppercased before comparing. splitlen was taken before this step, from the original
            // separator.
            if (ignorecase)
                split = split.ToUpper();

            string cur = "";
            while (pos < str.Length)
            {
                char c = str[pos];
                if (c == '"')
                    instring = !instring;
                else if (!instring)
                {
                    if (!ignorecase)
                    {
                        // The cheap first-character test runs before building the substring that
                        // checks for a full match.
                        if (c == split[0] && SubString(str, pos, splitlen) == split)
                        {
                            parts.Add(cur);
                            cur = "";
                            pos += splitlen;
                            continue;
                        }
                    }
                    else if (c.ToString().ToUpper()[0] == split[0] && SubString(str.ToUpper(), pos, splitlen) == split)
                    {
                        parts.Add(cur);
                        cur = "";
                        pos += splitlen;
                        continue;
                    }
                }
                cur += c.ToString();
                pos++;
            }
            // The last segment is always added, so the result is never empty: n separators give n
            // + 1 parts, and "" gives one empty part.
            parts.Add(cur);
            return parts;
        }

        /// <summary>
        /// Result of SelectLibClass: the class id and name, plus cnt, the number of classes the
        /// library offered.
        /// </summary>
        [Serializable]
        public class SelectedClass
        {
            public Guid id { get; set; }
            public string name { get; set; }
            public int cnt { get; set; }
        }

        /// <summary>
        /// Returns null when the library can't be read, has no "Classes" object, or has no object
        /// entries. A single class is returned at once without any UI. With more than one, a modal
        /// list sorted by name lets the user choose.
        /// </summary>
        public static SelectedClass SelectLibClass(string lib)
        {
            JObject jclib = ReadLib(lib);

            if (jclib == null)
                return null;

            JToken jcls = jclib["Classes"];
            if (jcls == null || !(jcls is JObject))
                return null;

            List<SelectedClass> ls = new List<SelectedClass>();
            foreach (JProperty jp in ((JObject)jcls).Properties())
            {
                if (jp.Value is JObject)
                {
                    // A class entry with no ClassID gets Guid.Empty rather than being skipped.
                    ls.Add(new SelectedClass { id = GetJGuid(jp.Value,"ClassID") ?? Guid.Empty, name = GetJString(jp.Value,"ClassName") });
                }
            }

            if (ls.Count == 0)
                return null;

            if (ls.Count == 1)
            {
                ls[0].cnt = 1;
                return ls[0];
            }
            // cnt is set on every entry, so the caller can tell whether a choice was actually
            // offered.
            foreach (SelectedClass sc in ls)
                sc.cnt = ls.Count;

            {
                GetActiveWindow();

                Window wdlg = new Window { WindowStartupLocation = WindowStartupLocation.CenterScreen, Width = 700, Height = 700, Title = "Open DTO Visual Class" };

                Grid grd = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

                grd.ColumnDefinitions.Add(new ColumnDefinition());
                grd.ColumnDefinitions.Add(new ColumnDefinition());
                grd.RowDefinitions.Add(new RowDefinition());
                grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(27) });

                // Indices 10 used with SetColumnSpan, SetRow and SetColumn below go past the
                // grid's two columns and rows. WPF clamps them, so the list fills row 0 and both
                // buttons sit in the 27-pixel bottom row, one per column.
                ListBox lb = new ListBox { Margin = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, DisplayMemberPath = "name", ItemsSource = ls.OrderBy(o => o.name).ToList() };

                grd.Children.Add(lb);
                Grid.SetColumnSpan(lb, 10);

                dtovButton CMOk = new dtovButton { Content = "Ok", Width = 70, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Center };
                grd.Children.Add(CMOk);
                Grid.SetRow(CMOk, 10);

                dtovButton CMCancel = new dtovButton { Content = "Cancel", Width = 70, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center };
                grd.Children.Add(CMCancel);
                Grid.SetRow(CMCancel, 10);
                Grid.SetColumn(CMCancel, 10);

                wdlg.Content = grd;

                CMCancel.Click += (s, a) => { wdlg.Close(); };

                // Ok will not close without a selection. Setting DialogResult to true is what the
                // check after ShowDialog depends on.
                CMOk.Click += (s, a) => { if (lb.SelectedValue == null) { MessageBox.Show("Select class in the list above"); return; } wdlg.DialogResult = true; wdlg.Close(); };

                // A double-click goes through Ok's handler, so the same empty-selection check
                // applies.
                lb.MouseDoubleClick += (s, a) => { CMOk.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
                wdlg.ShowDialog();
                // Cancel or closing the window leaves DialogResult not true, and the method
                // returns null.
                if (wdlg.DialogResult != true)
                    return null;

                // With no SelectedValuePath set, SelectedValue is the SelectedClass object itself.
                return (SelectedClass)lb.SelectedValue;
            }
        }

        /// <summary>
        /// Falls back to the tree's selected item. An item added in this class uses this ClassLib
        /// and ClassName; otherwise it uses the library and class recorded where it was added. The
        /// generated file is the library path plus ".cs". After opening it, the caret is put on the
        /// class declaration or, for a nested item, on the control's declaration after it.
        /// </summary>
        public async void ViewCode(RalraDorControl itm)
        {
            if (itm == null)
                itm = TreePanel.SelectedItem;
            if (itm == null)
                return;

            string libfile = itm.Added ? this.ClassLib : itm.AddedInClassLib;
            string cls = itm.Added ? ClassName : itm.AddedInClass;

            if (!System.IO.File.Exists(libfile))
            {
                System.Windows.MessageBox.Show("File " + libfile + " not exist");
                return;
            }

            string wpffile = libfile.Trim() + ".cs";
            if (!System.IO.File.Exists(wpffile))
            {
                System.Windows.MessageBox.Show("CS file not generated (" + wpffile + ")");
                return;
            }

            // Open your document file
            await VS.Documents.OpenAsync(wpffile);

            // Get the document's text view
            DocumentView docView = await VS.Documents.GetDocumentViewAsync(wpffile);

            if (docView != null)
            {
                // Get the text buffer of the document
                string doctext = docView.TextView.TextSnapshot.GetText();

                // nc is the length of the matched text. It is reused below as the length of the
                // span scrolled into view.
                int nc = ("class " + cls).Length;
                int i = doctext.IndexOf("class " + cls);
                while (i >= 0)
                {
                    // Accepts only a whole-word match: preceded by the start, a space or a tab,
                    // and followed by the end, a space or a tab. So "class Foo" does not stop on
                    // "class FooBar".
                    if (i >= 0 && ((i == 0 || doctext[i - 1] == ' ' || doctext[i - 1] == '\t') && (i + nc >= doctext.Length || doctext[i + nc] == ' ' || doctext[i + nc] == '\t')))
                    {
                        break;
                    }
                    i = doctext.IndexOf("class " + cls, i + 1);
                }

                if (i >= 0)
                {
                    // Any item other than the first top-level tree entry is looked up as a field
                    // declaration.
                    if (TreePanel.Tree.Items.IndexOf(itm) != 0)
                    {
                        // The declaration is searched as "<type> <name>", using the item's Class
                        // or, if that is blank, the control's runtime type name. The search starts
                        // only after the class position, with the same whole-word test.
                        var namectl = (String.IsNullOrWhiteSpace(itm.Class) ? itm.Control.GetType().Name : itm.Class) + " " + itm.ControlName;
                        nc = namectl.Length;
                        var j = doctext.IndexOf(namectl, i + 1);
                        while (j >= 0)
                        {
                            if (j >= 0)
                            {
                                if (j == 0 || doctext[j - 1] == ' ' || doctext[j - 1] == '\t')
                                {
                                    if (j + nc >= doctext.Length || doctext[j + nc] == ' ' || doctext[j + nc] == '\t')
                                    {
                                        i = j;
                                        break;
                                    }
                                }
                            }
                            j = doctext.IndexOf(namectl, j + 1);
                        }
                    }
                    // Find the position of the text to search for
                    #pragma warning disable VSTHRD010 
                    var textSpan = new Microsoft.VisualStudio.Text.SnapshotPoint(docView.TextView.TextSnapshot, i);

                    // Move the cursor to the position
                    docView.TextView.Caret.MoveTo(textSpan);

                    // Optionally, ensure the text is visible
                    docView.TextView.ViewScroller.EnsureSpanVisible(new Microsoft.VisualStudio.Text.SnapshotSpan(textSpan,nc), EnsureSpanVisibleOptions.ShowStart);
                    #pragma warning restore VSTHRD010 
                }
            }
        }

        /// <summary>
        /// Builds one string: the message, then the source and target method on indented lines,
        /// then each inner exception's message joined with " / ".
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            string msg = ex.Message;
            if (!String.IsNullOrWhiteSpace(ex.Source))
                msg += "\r\n   " + ex.Source;
            if (ex.TargetSite != null)
                msg += "\r\n   " + ex.TargetSite.Name;
            
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                msg += " / " + ex.Message;
            }
            // ex now refers to the innermost exception, so only its Data pairs are listed. An
            // empty Data still appends " ()".
            if (ex.Data != null)
            {
                try
                {

                    msg += " (";
                    foreach (string s in ex.Data.Keys)
                    {
                        msg += " / " + s + "=" + ex.Data[s].ToString();
                    }
                    msg += ")";
                }
                catch (Exception) { }
            }
            return msg;
        }


        /// <summary>
        /// If ClassLib is blank or missing on disk, the project comes from the current selection,
        /// either a project or a project item's containing project. Otherwise it is the project
        /// containing ClassLib in the solution. The result is null when neither applies.
        /// </summary>
        public EnvDTE.Project GetLibProject(EnvDTE.DTE dte = null)
        {
            if (dte == null)
                dte = (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));

            EnvDTE.Project prj = null;

            if (String.IsNullOrWhiteSpace(ClassLib) || !System.IO.File.Exists(ClassLib))
            {
                if (VSselection != null)
                {
                    if (VSselection.Object is EnvDTE.Project)
                        prj = (EnvDTE.Project)VSselection.Object;
                    else if (VSselection.Object is EnvDTE.ProjectItem)
                        prj = ((EnvDTE.ProjectItem)VSselection.Object).ContainingProject;
                }
            }
            else
            {
                EnvDTE.ProjectItem pi = dte.Solution.FindProjectItem(ClassLib);
                if (pi != null)
                {
                    prj = pi.ContainingProject;
                }
            }
            return prj;
        }


        /// <summary>
        /// Finds the project the same way as GetLibProject, then keeps a copy of the given assembly
        /// in obj\RalraDorShadow under the project folder and returns that copy's path. Returns ""
        /// when no project is found.
        /// </summary>
        public string GetProjectAssemblyShadowFile(string file,EnvDTE.DTE dte)
        {
            if (dte == null)
                dte = (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));

            EnvDTE.Project prj = null;

            if (String.IsNullOrWhiteSpace(ClassLib) || !System.IO.File.Exists(ClassLib))
            {
                if (VSselection != null)
                {
                    if (VSselection.Object is EnvDTE.Project)
                        prj = (EnvDTE.Project)VSselection.Object;
                    else if (VSselection.Object is EnvDTE.ProjectItem)
                        prj = ((EnvDTE.ProjectItem)VSselection.Object).ContainingProject;
                }
            }
            else
            {
                EnvDTE.ProjectItem pi = dte.Solution.FindProjectItem(ClassLib);
                if (pi != null)
                {
                    prj = pi.ContainingProject;
                }
            }
            if (prj == null)
                return "";

            string fullPath="";
            // The project folder comes from the "FullPath" property. If none is found, fullPath
            // stays "" and the shadow folder is relative to the working directory.
            VSLangProj.VSProject vsProject = (VSLangProj.VSProject)prj.Object;
            EnvDTE.Properties languageSpecificProperties = vsProject.Project.Properties;
            foreach (EnvDTE.Property prop in languageSpecificProperties)
            {
                if (prop.Name == "FullPath")
                {
                    fullPath = prop.Value.ToString();
                    break;
                }
            }

            string shadowpath = System.IO.Path.Combine(fullPath, "obj\\RalraDorShadow");
            if (!System.IO.Directory.Exists(shadowpath))
                System.IO.Directory.CreateDirectory(shadowpath);

            string shfle = System.IO.Path.Combine(shadowpath, "tmp_ralrador_shadow_assembly_" + System.IO.Path.GetFileName(file));

            if (System.IO.File.Exists(shfle))
            {
                DateTime dtsrc = System.IO.File.GetLastWriteTime(file);
                DateTime dtshadow = System.IO.File.GetLastWriteTime(shfle);

                // The copy is refreshed only when the source is newer. If the delete fails, the
                // old copy still exists, the copy step below is skipped, and the stale copy is
                // returned after the warning.
                if (dtsrc > dtshadow)
                {
                    try
                    {
                        System.IO.File.Delete(shfle);
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show("Unable to use actual version of assembly " + file + "!\r\n" + 
                            "You have to reload Visual Studio.\r\n\r\n" + ex.Message);
                    }
                }
            }
            if (!System.IO.File.Exists(shfle))
            {
                try
                {
                    System.IO.File.Copy(file, shfle);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("Unable to create assembly shadow copy for " + file + "!\r\nProject assembly will be blocked.\r\n" +
                        "Do restart Visual Studio to unlock assembly.\r\n\r\n"+ex.Message);
                    // When the copy fails, the original path is returned, which the message warns
                    // leaves the project assembly blocked.
                    return file;
                }
            }
            return shfle;
        }

        /// <summary>
        /// True for keys that move focus, the caret or the selection, or that confirm or cancel.
        /// This includes Key.System, which WPF reports for Alt-modified keystrokes.
        /// </summary>
        public static bool IsNavigationKey(Key Key)
        {
            switch (Key)
            {
                case Key.Tab:
                case Key.Enter:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Right:
                case Key.Down:
                case Key.Up:
                case Key.PageDown:
                case Key.PageUp:
                case Key.Escape:
                case Key.Insert:
                case Key.System:
                    return true;
                default:
                    return false;
            }
        }

        private static bool clnodeclared = false;
        private static bool rwnodeclared = false;

        #region cut and paste
        /// <summary>
        /// Static, so one clipboard is shared by all designer instances.
        /// </summary>
        public static RalraDorControl copied { get; set; }
        public static bool iscut { get; set; }

        /// <summary>
        /// Rebuilds a control under parent from JSON at position ord (-1 by default) and gives it a
        /// new CID. The old id text passed on is the control's whole FullIDPath at the time of the
        /// call, so its own path becomes the bare new id. Every descendant path containing that
        /// text is rewritten the same way. Marks the designer as changed.
        /// </summary>
        public RalraDorControl Paste(RalraDorControl parent, JObject JO, int ord = -1)
        {
            RalraDorControl ctr = RalraDorControl.FromJSON(JO, parent,pord:ord);
            if (ctr == null)
                return ctr;
            ctr.CID = Guid.NewGuid();
            _ReplaceCIDInPaths(ctr, ctr.FullIDPath, ctr.CID.ToString());
            HasChanges = true;
            return ctr;
        }

        /// <summary>
        /// Uses plain substring replacement, so every occurrence of oldid in a path is swapped: the
        /// control's FullIDPath, the parent and previous paths of its VisualTreeLocation, and those
        /// of any inherited VisualTreeLocation value. It then recurses into the children with regen
        /// set.
        /// </summary>
        private void _ReplaceCIDInPaths(RalraDorControl ctr,string oldid, string newid, bool regen=false)
        {
            ctr.FullIDPath = ctr.FullIDPath.Replace(oldid, newid);
            if (ctr.VisualTreeLocation != null)
            {
                if (ctr.VisualTreeLocation.parent_idpath != null)
                    ctr.VisualTreeLocation.parent_idpath = ctr.VisualTreeLocation.parent_idpath.Replace(oldid, newid);
                if (ctr.VisualTreeLocation.previous_idpath != null)
                    ctr.VisualTreeLocation.previous_idpath = ctr.VisualTreeLocation.previous_idpath.Replace(oldid, newid);
            }
            if (ctr.PropertiesInherited != null && ctr.PropertiesInherited.Count > 0)
            {
                foreach (RalraDorControl.InheritedProperty ip in ctr.PropertiesInherited)
                {
                    if (ip.name == "VisualTreeLocation" && ip.value is RalraDorControl.VISUALTREELOCATION)
                    {
                        RalraDorControl.VISUALTREELOCATION vtl = (RalraDorControl.VISUALTREELOCATION)ip.value;
                        if (vtl.parent_idpath != null)
                            vtl.parent_idpath = vtl.parent_idpath.Replace(oldid, newid);
                        if (vtl.previous_idpath != null)
                            vtl.previous_idpath = vtl.previous_idpath.Replace(oldid, newid);
                    }
                }
            }
            foreach (RalraDorControl cc in ctr.Items)
            {
                _ReplaceCIDInPaths(cc, oldid, newid, true);
            }

            // Only descendants (regen true) that are Added get a fresh CID, so the pasted root
            // keeps the one set in Paste. Their children were already rewritten above, and this
            // call recurses over them again for the new id.
            if (regen && ctr.Added)
            {
                ctr.CID = Guid.NewGuid();
                _ReplaceCIDInPaths(ctr, ctr.FullIDPath, ctr.CID.ToString());
            }
        }
        #endregion
    }
}
