/*
 * Wraps one WPF FrameworkElement as a TreeViewItem and keeps the element's place in the live
 * visual tree and the item's place in the tree in step. Items are built from a ready element, from
 * a type name resolved through _loadAssembly, or by FromJSON, which rebuilds whole hierarchies.
 * For instances of library classes, FromJSON has SetChildNotAdded turn their children into
 * inherited, non-Added items. Property edits are tracked by name in PropertiesChanged: ToJSON
 * writes those names out, _ReadProperty reads them back and GetPropVal snapshots them. Items are
 * addressed by dotted CID paths kept in FullIDPath, and the context menu, drag-and-drop and
 * PasteDrop move, copy, nest or swap items.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Lifetime;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Type = System.Type;
using System.Windows.Forms.Integration;
using System.IO;

namespace RalraDor {
    /// <summary>
    /// Added is true for items that FromJSON builds from a WPF type or a library class reference.
    /// SetChildNotAdded turns everything under a library class instance into non-Added items, and
    /// ExtractMember creates non-Added items with MemberOf set. Path and NamesPath stop at the
    /// nearest Added ancestor, and ToJSON writes different fields for the two kinds.
    /// </summary>
    public class RalraDorControl : TreeViewItem, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Identifier that id paths are built from (Path, FullIDPath, FindItemById lookups).
        /// FromJSON overwrites it with the stored ID, so the fresh Guid only stays for items
        /// created in place, such as extracted members.
        /// </summary>
        public Guid CID { get; set; } = System.Guid.NewGuid();
        /// <summary>
        /// Never read back from JSON: ToJSON uses it only as the property key of each child under
        /// ChildrenControls, while the ChildOrder value, not the key, carries the child's position.
        /// </summary>
        public Guid UID { get; set; } = System.Guid.NewGuid();

        /// <summary>
        /// Foreground for the name and type text of Added items; non-Added items get a new black
        /// brush each time.
        /// </summary>
        Brush AddedBrush = new SolidColorBrush(Color.FromArgb(255, 0, 100, 100));
        bool isadded = false;
        /// <summary>
        /// Restyles the header at once: Added items get AddedBrush and bold, others black and
        /// normal weight. SetImageAndText shows the same state with FontWeights.Medium instead of
        /// Bold. CtrName exists from the property initializer onward, while Text and Base only
        /// exist after CreateLayout, hence their null checks.
        /// </summary>
        public bool Added {
            get { return isadded; }
            set {
                isadded = value;
                if ((CtrName != null)) CtrName.Foreground = (value ? AddedBrush : new SolidColorBrush(Colors.Black));
                CtrName.FontWeight = (value ? FontWeights.Bold : FontWeights.Normal);
                if ((Text != null)) Text.Foreground = (value ? AddedBrush : new SolidColorBrush(Colors.Black));
                if ((Text != null)) Text.FontWeight = (value ? FontWeights.Bold : FontWeights.Normal);
                if ((Base != null)) Base.FontWeight = (value ? FontWeights.Bold : FontWeights.Normal);
            }
        }

        /// <summary>
        /// Backing field of ControlName. NamesPath reads it directly, and so does FullName when
        /// AddPathToName is false.
        /// </summary>
        string controlName = "";
        /// <summary>
        /// Writes through to the header name block. Both constructors set it after CreateLayout,
        /// because CreateLayout replaces CtrName and any earlier text would be lost with the old
        /// block.
        /// </summary>
        public string ControlName {
            get { return controlName; }
            set {
                controlName = value;
                CtrName.Text = value;
            }
        }
        /// <summary>
        /// Set when the item is an instance of a library class. Null or Guid.Empty means a plain
        /// WPF type. Extract Member is enabled only while this is null or empty, and FullMemberPath
        /// returns an empty string when it is set.
        /// </summary>
        public Guid? ClassID { get; set; }
        string __class = "";
        /// <summary>
        /// Shows the class as ": Name" in the Base block. The first constructor assigns Class
        /// before CreateLayout, while Base is still null, so that text is written by
        /// SetImageAndText instead.
        /// </summary>
        public string Class {
            get { return __class; }
            set {
                __class = value;
                if ((Base != null)) Base.Text = (string.IsNullOrWhiteSpace(__class) ? "" : ": " + __class);
            }
        }
        public string ClassLibrary { get; set; }

        /// <summary>
        /// Dotted id path of the item that owns this element as a member; ExtractMember and
        /// FromJSON set it.
        /// </summary>
        string memberof = "";
        /// <summary>
        /// A non-blank value italicises the name and type text, and makes FullPath return
        /// FullMemberPath.
        /// </summary>
        public string MemberOf {
            get { return memberof; }
            set {
                memberof = value;
                CtrName.FontStyle = FontStyles.Normal;
                if (!string.IsNullOrWhiteSpace(value)) CtrName.FontStyle = FontStyles.Italic;
                if ((Text != null)) Text.FontStyle = FontStyles.Normal;
                if ((Text != null)) { if (!string.IsNullOrWhiteSpace(value)) Text.FontStyle = FontStyles.Italic; }
            }
        }

        /// <summary>
        /// Resolves MemberOf through the enclosing DTOTreePanel and returns that item's FullName. A
        /// blank MemberOf, a missing panel or an unresolved path each give an empty string. The
        /// setter is empty, so assignments are ignored.
        /// </summary>
        public string MemberOfName {
            get {
                if (string.IsNullOrWhiteSpace(this.MemberOf)) return "";
                var tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                if (tp == null) return "";
                RalraDorControl mo = tp.FindItemByIdPath(this.MemberOf);
                if (mo == null) return "";
                return mo.FullName;
            }
            set { }
        }
        /// <summary>
        /// Copied between JSON and the item only for Added items (ToJSON writes it in the Added
        /// branch, FromJSON reads it for plain WPF types).
        /// </summary>
        public string WPFClassToGenerate { get; set; }

        /// <summary>
        /// Reports the file the control's type was loaded for. If the assembly has no Location, or
        /// its file name starts with tmp_ralrador_shadow_assembly_, the matching
        /// RalraDor.ProjectAssemblies entry (same full name) supplies the path. _loadAssembly
        /// records there the path it was given, not the file it loaded through
        /// GetProjectAssemblyShadowFile. No match gives an empty string; the setter is ignored.
        /// </summary>
        public string AssemblyFile {
            get {
                if (this.Control == null) return "";
                var asm = this.Control.GetType().Assembly;
                if (string.IsNullOrWhiteSpace(asm.Location) || System.IO.Path.GetFileName(asm.Location).Trim().ToLower().StartsWith("tmp_ralrador_shadow_assembly_"))
                {
                    DTOAssembly asmm = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.FullName == asm.FullName);
                    if (asmm != null) return asmm.location;
                    return "";
                }
                return asm.Location;
            }
            set { }
        }

        /// <summary>
        /// Backing store of FullIDPath; both its getter and setter map null to an empty string.
        /// </summary>
        string _fullpath = "";
        /// <summary>
        /// Joins the CIDs of RalraDorControl ancestors, outermost first, stopping before the
        /// nearest Added ancestor. Example: an Added root R holding non-Added A, which holds this
        /// item, gives A's CID alone. If the direct parent is Added, the result is empty.
        /// </summary>
        public string Path {
            get {
                string rez = "";
                RalraDorControl prt = RalraDor.GetParentOfType<RalraDorControl>(this);
                while (prt != null) {
                    if (prt.Added) return rez;
                    rez = prt.CID.ToString() + (string.IsNullOrWhiteSpace(rez) ? "" : "." + rez);
                    prt = RalraDor.GetParentOfType<RalraDorControl>(prt);
                }
                return rez;
            }
            set { }
        }
        /// <summary>
        /// Same walk as Path but with controlName. Example: non-Added ancestors Panel1 and then
        /// Header (the direct parent), under an Added root, give "Panel1.Header". Each step
        /// prepends, so the outermost name comes first.
        /// </summary>
        public string NamesPath {
            get {
                string rez = "";
                RalraDorControl prt = RalraDor.GetParentOfType<RalraDorControl>(this);
                while (prt != null) {
                    if (prt.Added) return rez;
                    rez = prt.controlName + (string.IsNullOrWhiteSpace(rez) ? "" : "." + rez);
                    prt = RalraDor.GetParentOfType<RalraDorControl>(prt);
                }
                return rez;
            }
            set { }
        }

        /// <summary>
        /// Stored, not derived from the current tree position. FromJSON, ExtractMember and the
        /// panel's _AddIdPath assign it, and FindItemByIdPath, ContainerIDPath,
        /// FullIDPathOfContainer and VisualTreeLocation read it.
        /// </summary>
        public string FullIDPath {
            get { return _fullpath ?? ""; }
            set {
                _fullpath = value ?? "";
            }
        }

        /// <summary>
        /// Cuts off the last "." plus the 36-character GUID by length alone; it does not check that
        /// the tail really is this CID. Example: "&lt;a&gt;.&lt;b&gt;", with &lt;b&gt; this item's
        /// CID, gives "&lt;a&gt;". A path shorter than 37 characters, such as the CID alone, gives
        /// an empty string.
        /// </summary>
        public string FullIDPathOfContainer {
            get {
                int l = ("." + this.CID.ToString()).Length;
                if ((_fullpath ?? "").Length < l) return "";
                return (_fullpath ?? "").Substring(0, (_fullpath ?? "").Length - l);
            }
            set { }
        }
        /// <summary>
        /// Member items delegate to FullMemberPath, and the panel's first top-level Tree item
        /// yields an empty string. Otherwise each growing prefix of FullIDPath ("a", then "a.b",
        /// and so on) is looked up, and the found item's FullName is appended with a dot.
        /// Unresolved prefixes are skipped silently, so "a.b" with only b found gives just b's
        /// FullName.
        /// </summary>
        public string FullPath {
            get {
                if (!string.IsNullOrWhiteSpace(this.MemberOf)) return this.FullMemberPath;
                var tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                if (this == tp.Tree.Items[0]) return "";
                string rz = "";
                string curpath = "";
                foreach (string si in this.FullIDPath.Split('.')) {
                    if (string.IsNullOrWhiteSpace(si)) continue;
                    curpath = curpath + (string.IsNullOrWhiteSpace(curpath) ? "" : ".") + si;
                    RalraDorControl l = tp.FindItemByIdPath(curpath);
                    if (l != null) {
                        rz = rz + (string.IsNullOrWhiteSpace(rz) ? "" : ".") + l.FullName;
                    }
                }
                return rz;
            }
            set { }
        }
        /// <summary>
        /// The same prefix walk as FullPath, but over MemberOf, with ControlName appended last.
        /// Example: owner path resolving to "Window1.Grid" and member name Header give
        /// "Window1.Grid.Header". Items with a non-empty ClassID, or without MemberOf, return an
        /// empty string.
        /// </summary>
        public string FullMemberPath {
            get {
                if (!RalraDor.IsGuidEmpty(this.ClassID) || string.IsNullOrWhiteSpace(this.MemberOf)) return "";
                var tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                if (this == tp.Tree.Items[0]) return "";
                string rz = "";
                string curpath = "";
                foreach (string si in this.MemberOf.Split('.')) {
                    if (string.IsNullOrWhiteSpace(si)) continue;
                    curpath = curpath + (string.IsNullOrWhiteSpace(curpath) ? "" : ".") + si;
                    RalraDorControl l = tp.FindItemByIdPath(curpath);
                    if (l != null) {
                        rz = rz + (string.IsNullOrWhiteSpace(rz) ? "" : ".") + l.FullName;
                    }
                }
                return rz + (string.IsNullOrWhiteSpace(rz) ? "" : ".") + this.ControlName;
            }
            set { }
        }

        /// <summary>
        /// Written by the FullName setter and by FromJSON; the FullName getter computes its value
        /// and does not read this field.
        /// </summary>
        public string fullName = "";

        /// <summary>
        /// Values captured when an item becomes inherited (SetChildNotAdded, FromJSON). Entries are
        /// inserted at index 0, so the most recently captured come first.
        /// </summary>
        public List<InheritedProperty> PropertiesInherited = new List<InheritedProperty> { };

        /// <summary>
        /// These three are filled by SetChildNotAdded, only for items that were Added before,
        /// naming the library class they came from.
        /// </summary>
        public string AddedInClassLib { get; set; }
        public string AddedInClass { get; set; }
        public Guid? AddedInClassID { get; set; }

        /// <summary>
        /// Comma-separated lists read by the InitCode setter, which drops blank entries. Both must
        /// be assigned before InitCode for their values to take part.
        /// </summary>
        public string InitCodeUsing { get; set; }
        public string InitCodeAssemblies { get; set; }


        /// <summary>
        /// Backing field of InitCode. SetChildNotAdded writes null here directly, which bypasses
        /// the setter's evaluation.
        /// </summary>
        string initcode = "";
        /// <summary>
        /// Assigning a new, non-blank snippet runs it against Control at once. The text becomes the
        /// body of a method whose single parameter is the control, named ControlName, and goes to
        /// csharp.EvalMethod with the using and assembly lists gathered below. A blank value is
        /// stored without running anything.
        /// </summary>
        public string InitCode {
            get { return initcode; }
            set {
                // Both sides are trimmed and null becomes empty, so changing null to "" or only
                // adding surrounding whitespace is a no-op and nothing is run.
                if ((initcode ?? "").Trim() == (value ?? "").Trim()) return;
                initcode = value;
                if (string.IsNullOrWhiteSpace(initcode)) return;
                List<string> usings = new List<string> { };
                if (!string.IsNullOrWhiteSpace(this.InitCodeUsing)) {
                    foreach (string us in this.InitCodeUsing.Split(',')) {
                        if (!string.IsNullOrWhiteSpace(us)) usings.Add(us);
                    }
                }
                List<string> assms = new List<string> { };
                if (!string.IsNullOrWhiteSpace(this.InitCodeAssemblies)) {
                    foreach (string us in this.InitCodeAssemblies.Split(',')) {
                        if (!string.IsNullOrWhiteSpace(us)) assms.Add(us);
                    }
                }
                // These three WPF namespaces are appended after the user's list unless it already
                // contains them exactly.
                if (!usings.Contains("System.Windows"))//Always include it
                    usings.Add("System.Windows");
                if (!usings.Contains("System.Windows.Controls"))//Always include it
                    usings.Add("System.Windows.Controls");
                if (!usings.Contains("System.Windows.Media"))//Always include it
                    usings.Add("System.Windows.Media");

                // The Visual Studio DTE object and the enclosing RalraDor are only needed when a
                // reference has to be resolved through _loadAssembly.
                EnvDTE.DTE dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
                RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);

                // The control's own assembly is added, then each of its direct references: first
                // from ProjectAssemblies by simple name, else through _loadAssembly with
                // referenced=true, which keeps that call from loading further references.
                // Unresolved references are left out.
                Assembly asm = this.Control.GetType().Assembly;
                if (!assms.Contains(asm.Location)) {
                    assms.Add(asm.Location);

                    AssemblyName[] asms = asm.GetReferencedAssemblies();
                    foreach (AssemblyName asmv in asms) {
                        var asmdv = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.GetName().Name == asmv.Name);
                        if (asmdv != null) {
                            if (!assms.Contains(asmdv.location))
                                assms.Add(asmdv.location);
                        }
                        else {
                            asmdv = _loadAssembly(asmv.Name, asmv.FullName, "", true, dte, dv);
                            if (asmdv != null && !assms.Contains(asmdv.location))
                                assms.Add(asmdv.location);
                        }
                    }
                }
                // System.Xaml is taken only if already loaded in the AppDomain, matched by simple
                // name, and gets the same reference handling as the control's assembly.
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(w => w.GetName().Name == "System.Xaml");
                if (asm != null) {
                    if (!assms.Contains(asm.Location)) {
                        assms.Add(asm.Location);

                        AssemblyName[] asms = asm.GetReferencedAssemblies();
                        foreach (AssemblyName asmv in asms) {
                            var asmdv = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.GetName().Name == asmv.Name);
                            if (asmdv != null) {
                                if (!assms.Contains(asmdv.location))
                                    assms.Add(asmdv.location);
                            }
                            else {
                                asmdv = _loadAssembly(asmv.Name, asmv.FullName, "", true, dte, dv);
                                if (asmdv != null && !assms.Contains(asmdv.location))
                                    assms.Add(asmdv.location);
                            }
                        }
                    }
                }
                // Every remaining project assembly is added unless the list already has a file
                // with the same name once the tmp_ralrador_shadow_assembly_ prefix is removed.
                // Example: ...\bin\Lib.dll and tmp_ralrador_shadow_assembly_Lib.dll both compare
                // as Lib.dll, so only the first one listed is kept.
                if (RalraDor.ProjectAssemblies != null) {
                    foreach (DTOAssembly passm in RalraDor.ProjectAssemblies) {
                        if (passm != null)
                            if (!assms.Contains(passm.location)) {
                                if (assms.Any(w => System.IO.Path.GetFileName(w).Replace("tmp_ralrador_shadow_assembly_", "") == System.IO.Path.GetFileName(passm.location).Replace("tmp_ralrador_shadow_assembly_", ""))) continue;
                                if (!assms.Contains(passm.location))
                                    assms.Add(passm.location);//Add rest of project assemblies because they might not be defined in the control and causing the compile error
                            }
                    }
                }
                // The parameter type is the text of the type's FullName before any comma. Example:
                // a Button named btOk with snippet "btOk.IsDefault = true;" becomes "public void
                // InitProp(System.Windows.Controls.Button btOk) {btOk.IsDefault = true;}".
                string classType = Control.GetType().FullName.Split(',')[0].Trim();
                string code = "public void InitProp(" + classType + " " + this.ControlName + ") {" + initcode + "}";

                // Both an exception and a non-empty csharp.ErrorMessage are shown with
                // csharp.LastCode. In either case the snippet has already been stored in initcode,
                // so the property keeps the failing text.
                try {
                    csharp.EvalMethod("InitProp", false, new object[] { this.Control }, new Type[] { this.Control.GetType() }, code, usings, assms.Distinct().ToList());
                }
                catch (Exception exi) {
                    MessageBox.Show(RalraDor.GetExceptionMessage(exi) + "\r\n\r\n" + csharp.LastCode);
                    return;
                }
                GC.Collect();
                if (!string.IsNullOrWhiteSpace(csharp.ErrorMessage)) {
                    MessageBox.Show(csharp.ErrorMessage + "\r\n\r\n" + csharp.LastCode);
                    return;
                }
            }
        }

        /// <summary>
        /// Default name; FromJSON replaces it when the JSON has a non-blank CreateLayoutMethodName,
        /// and ToJSON writes it for Added items when non-blank.
        /// </summary>
        public string CreateLayoutMethodName { get; set; } = "CreateLayout";

        #region VISUALCONTROLS
        /// <summary>
        /// Header parts built by CreateLayout: Panel holds StatusImage, Image, CtrName, Base and
        /// Text in that order, and sits in GRoot, which becomes the TreeViewItem Header.
        /// </summary>
        public Grid GRoot { get; set; }
        public StackPanel Panel { get; set; }
        public Image StatusImage { get; set; }
        public Image Image { get; set; }
        public TextBlock Base { get; set; }
        public TextBlock Text { get; set; }
        public TextBlock CtrName { get; set; } = new TextBlock() { Margin = new Thickness(3, 0, 0, 0) };
        /// <summary>
        /// The wrapped element. The type-name constructor returns before CreateLayout if it stays
        /// null, and FromJSON then drops that item.
        /// </summary>
        public FrameworkElement Control { get; set; }
        #endregion VISUALCONTROLS


        /// <summary>
        /// Names of properties set on this item, each kept once. ToJSON writes only these names.
        /// The special entry VisualTreeLocation makes a non-Added item's moved position be saved.
        /// </summary>
        public List<string> PropertiesChanged { get; set; } = new List<string> { };
        /// <summary>
        /// Free key/value pairs. ToJSON writes each value's type name and its ToString text, and
        /// FromJSON restores only the "value" part, so every value comes back as a string or null.
        /// </summary>
        public Dictionary<string, object> PropertiesMetaData { get; set; } = new Dictionary<string, object> { };

        /// <summary>
        /// When true, FullName joins the ControlName of every item along FullIDPath with
        /// underscores instead of returning controlName.
        /// </summary>
        public bool AddPathToName { get; set; }
        public string NameSpaceAlias { get; set; }
        public Guid? Container { get; set; }
        /// <summary>
        /// Drops the last segment of FullIDPath by carrying the previous segment one step behind.
        /// Trace for "a.b.c": first pass appends the empty start value (rez stays ""), second
        /// appends a, third appends b, and c is never appended, so the result is "a.b". An empty
        /// FullIDPath gives "".
        /// </summary>
        public string ContainerIDPath {
            get {
                if (string.IsNullOrWhiteSpace(FullIDPath)) return "";
                string rez = ""; string prv = "";
                foreach (string id in FullIDPath.Split('.')) {
                    if (prv != null) rez = rez + (string.IsNullOrWhiteSpace(rez) ? "" : ".") + prv;
                    prv = id;
                }
                return rez;
            }
            set { }
        }

        /// <summary>
        /// Without AddPathToName this is controlName. With it, each prefix of FullIDPath is
        /// resolved in the enclosing DTOTreePanel and the ControlNames are joined with "_".
        /// Example: ids resolving to Root, Grid and Btn give "Root_Grid_Btn"; unresolved prefixes
        /// are skipped.
        /// </summary>
        public string FullName {
            get {
                var tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                string nm = this.controlName;
                if (this.AddPathToName) {
                    nm = ""; string curpath = "";
                    foreach (string si in this.FullIDPath.Split('.')) {
                        if (string.IsNullOrWhiteSpace(si)) continue;
                        curpath = curpath + (string.IsNullOrWhiteSpace(curpath) ? "" : ".") + si;
                        RalraDorControl l = tp.FindItemByIdPath(curpath);
                        if (l != null) {
                            nm = nm + (string.IsNullOrWhiteSpace(nm) ? "" : "_") + l.ControlName;
                        }

                    }
                }
                return nm;
            }
            set {
                fullName = value;
            }
        }

        /// <summary>
        /// Set by FromJSON to the CID of the RalraDorControl that a plain-type Added item is
        /// attached to.
        /// </summary>
        public Guid? AddedParent { get; set; }

        /// <summary>
        /// ClassID, Class and ClassLibrary are set before CreateLayout so that SetImageAndText can
        /// show the class. ControlName comes after it because CreateLayout replaces CtrName. A
        /// double-click anywhere on the item asks the enclosing RalraDor to show its code through
        /// ViewCode.
        /// </summary>
        public RalraDorControl(FrameworkElement control, Guid? visualclassid, string visualclass, string visualclasslibrary, string name) {
            Control = control;
            ClassID = visualclassid;
            Class = visualclass;
            ClassLibrary = visualclasslibrary;
            CreateLayout();
            ControlName = name;
            this.PreviewMouseDoubleClick += (s, a) => {
                RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);
                if (dv != null) dv.ViewCode(this);
            };
        }

        /// <summary>
        /// Finds or loads an assembly, trying in turn: loaded assemblies by full name, then by
        /// simple name; ProjectAssemblies; the library project or its references; ProjectAssemblies
        /// by full name; the references of the project holding dv.ClassLib; a solution project via
        /// GetProject; and finally an explicit file. Each new load is cached in
        /// RalraDor.ProjectAssemblies. The result is null when nothing matches.
        /// </summary>
        public static DTOAssembly _loadAssembly(string assembly_name, string assembly_fullname, string assembly_file, bool referenced, EnvDTE.DTE dte, RalraDor dv) {
            string err = "";
            DTOAssembly rez = null;
            // With only a full name, the simple name is the text before the first comma, e.g.
            // "Lib, Culture=neutral" gives "Lib".
            if (string.IsNullOrWhiteSpace(assembly_name) && !string.IsNullOrWhiteSpace(assembly_fullname))
                assembly_name = assembly_fullname.Split(',')[0].Trim();
            // Already-loaded assemblies win: an exact full-name match first, then any assembly
            // with the same simple name, whatever its version.
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            if (!string.IsNullOrWhiteSpace(assembly_fullname)) {
                Assembly la = loaded.FirstOrDefault(w => w.FullName == assembly_fullname);
                if (la != null) rez = new DTOAssembly() { assembly = la, location = la.Location };
            }
            if (rez == null) {
                Assembly la = loaded.FirstOrDefault(w => w.GetName().Name == assembly_name);
                if (la != null) rez = new DTOAssembly() { assembly = la, location = la.Location };
            }
            // Next come cached project assemblies by simple name, then dv.GetLibProject. If that
            // project has the wanted name, its own output comes from _getProjectAssembly.
            // Otherwise a reference with that name is loaded from GetProjectAssemblyShadowFile of
            // its path, while location keeps the reference path.
            if (rez == null && !string.IsNullOrWhiteSpace(assembly_name)) {
                rez = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.GetName().Name == assembly_name);
                if (rez == null) {
                    EnvDTE.Project lp = dv.GetLibProject(dte);
                    if (lp != null && lp.Name == assembly_name) {
                        rez = dv._getProjectAssembly((VSLangProj.VSProject)lp.Object, dte);
                    }
                    else if (lp != null) {
                        foreach (object ro in ((VSLangProj.VSProject)lp.Object).References) {
                            if (ro is VSLangProj.Reference) {
                                VSLangProj.Reference rf = (VSLangProj.Reference)ro;
                                if (rf.Name == assembly_name) {
                                    string rpath = rf.Path;
                                    // A matching reference with no path ends the search of this
                                    // project's references without loading anything.
                                    if (string.IsNullOrWhiteSpace(rpath)) break;
                                    try {
                                        rez = new DTOAssembly() { assembly = Assembly.LoadFrom(dv.GetProjectAssemblyShadowFile(rpath, dte)), location = rpath };
                                        RalraDor.ProjectAssemblies.Add(rez);
                                        break;
                                    }
                                    catch (Exception exi) {
                                        err = "Unable to load Assembly from containing project file " + rpath + " (" + RalraDor.GetExceptionMessage(exi) + ")";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Retries the cache with the exact full name, which can differ from the simple-name
            // match tried above.
            if (rez == null && !string.IsNullOrWhiteSpace(assembly_fullname)) {
                rez = RalraDor.ProjectAssemblies.FirstOrDefault(w => w.assembly.FullName == assembly_fullname);
            }
            // Searches the references of the project that contains dv.ClassLib: first a reference
            // whose Name equals the full string, then one whose text before the first comma
            // matches. A failed load records a message in err; err is only shown if nothing is
            // found in the end.
            if (rez == null && !string.IsNullOrWhiteSpace(assembly_fullname) && !string.IsNullOrWhiteSpace(dv.ClassLib)) {
                EnvDTE.ProjectItem pi = dte.Solution.FindProjectItem(dv.ClassLib);
                if (pi != null && pi.ContainingProject != null && pi.ContainingProject.Object is VSLangProj.VSProject) {
                    foreach (object ro in ((VSLangProj.VSProject)pi.ContainingProject.Object).References) {
                        if (ro is VSLangProj.Reference) {
                            VSLangProj.Reference rf = (VSLangProj.Reference)ro;
                            if (rf.Name == assembly_fullname) {
                                string rpath = rf.Path;
                                if (string.IsNullOrWhiteSpace(rpath)) break;
                                err = "";
                                try {
                                    rez = new DTOAssembly() { assembly = Assembly.LoadFrom(dv.GetProjectAssemblyShadowFile(rf.Path, dte)), location = rpath };
                                    RalraDor.ProjectAssemblies.Add(rez);
                                    break;
                                }
                                catch (Exception exi) {
                                    err = "Unable to load Assembly from containing project file " + rpath + " (" + RalraDor.GetExceptionMessage(exi) + ")";
                                    break;
                                }
                            }
                        }
                    }
                    // Second pass: compares only the part before the first comma on both sides, so
                    // "Lib" matches a full name "Lib, Culture=neutral".
                    if (rez == null) {
                        foreach (object ro in ((VSLangProj.VSProject)pi.ContainingProject.Object).References) {
                            if (ro is VSLangProj.Reference) {
                                VSLangProj.Reference rf = (VSLangProj.Reference)ro;
                                if (rf.Name.Split(',')[0] == assembly_fullname.Split(',')[0]) {
                                    string rpath = rf.Path;
                                    if (string.IsNullOrWhiteSpace(rpath)) break;
                                    err = "";
                                    try {
                                        rez = new DTOAssembly() { assembly = Assembly.LoadFrom(dv.GetProjectAssemblyShadowFile(rpath, dte)), location = rpath };
                                        RalraDor.ProjectAssemblies.Add(rez);
                                        break;
                                    }
                                    catch (Exception exi) {
                                        err = "Unable to load Assembly from containing project reference file " + rpath + " (" + RalraDor.GetExceptionMessage(exi) + ")";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Falls back to a solution project found by RalraDor.GetProject, whose assembly comes
            // from _getProjectAssembly.
            if (rez == null && !string.IsNullOrWhiteSpace(assembly_fullname)) {
                VSLangProj.VSProject prj = RalraDor.GetProject(dte.Solution.Projects.OfType<EnvDTE.Project>(), assembly_fullname, assembly_name);
                if (prj != null) rez = dv._getProjectAssembly(prj, dte);
            }
            // An explicit file is matched against cached locations case-insensitively after
            // trimming, otherwise loaded. A load failure shows its own message and returns null at
            // once.
            if (rez == null && !string.IsNullOrWhiteSpace(assembly_file)) {
                rez = RalraDor.ProjectAssemblies.FirstOrDefault(w => (w.location ?? "").Trim().ToLower() == assembly_file.Trim().ToLower());
                if (rez == null) {
                    err = "";
                    try {
                        rez = new DTOAssembly() { assembly = Assembly.LoadFrom(dv.GetProjectAssemblyShadowFile(assembly_file, dte)), location = assembly_file };
                        RalraDor.ProjectAssemblies.Add(rez);
                    }
                    catch (Exception exi) {
                        MessageBox.Show("Unable to load Assembly from " + assembly_file + " (" + RalraDor.GetExceptionMessage(exi) + ")");
                        return null;
                    }
                }
            }
            // A successful result clears err. Only a top-level call (referenced false) loads the
            // result's direct references, each with referenced=true, so the walk stops after one
            // level. Their return values are discarded; the calls only fill the AppDomain and the
            // cache.
            if (rez != null) {
                err = "";
                if (!referenced) {
                    foreach (AssemblyName an in rez.assembly.GetReferencedAssemblies())
                        _loadAssembly(an.Name, an.FullName, "", true, dte, dv);
                }
            }
            // Reached with a message only when every attempt failed after at least one load error.
            if (!string.IsNullOrWhiteSpace(err)) MessageBox.Show(err);
            return rez;
        }

        /// <summary>
        /// Builds an item from a type name. If Type.GetType fails, the type is looked up in the
        /// assembly found by _loadAssembly. After that the user is asked to pick assemblies until
        /// the type resolves or the choice is cancelled. On cancel, or when no instance can be
        /// created, the constructor returns with Control still null and no header.
        /// </summary>
        public RalraDorControl(string ClassName, string FullClassName, string name, string assembly_name, string assembly_fullname, string assembly_file, EnvDTE.DTE dte, RalraDor dv) {
            Type tp = null;
            try {
                // throwOnError makes a missing type raise instead of returning null; the exception
                // is swallowed so the fallbacks below run.
                tp = Type.GetType(FullClassName, true);
            }
            catch (Exception) { }
            if (tp == null) {
                DTOAssembly asm = _loadAssembly(assembly_name, assembly_fullname, assembly_file, false, dte, dv);
                if (asm != null) {
                    try {
                        // Only the part before the first comma is passed, which strips the
                        // assembly part of an assembly-qualified name such as "Ns.MyCtl, MyLib".
                        tp = asm.assembly.GetType(FullClassName.Split(',')[0], true);
                    }
                    catch (Exception exi) {
                        MessageBox.Show("Unable to create instance of " + ClassName + ", assembly " + asm.assembly.FullName + " (" + RalraDor.GetExceptionMessage(exi) + ")");
                    }
                }
                // dv.SelectAssembly returning null aborts construction. Each chosen assembly first
                // gets its direct references loaded so that resolving the type inside it can find
                // its dependencies.
                while (tp == null) {
                    asm = dv.SelectAssembly(ClassName);
                    if (asm == null) return;
                    foreach (AssemblyName an in asm.assembly.GetReferencedAssemblies())
                        _loadAssembly(an.Name, an.FullName, "", true, dte, dv);
                    try {
                        tp = asm.assembly.GetType(FullClassName.Split(',')[0], true);
                    }
                    catch (Exception exi) {
                        MessageBox.Show("Unable to create instance of " + ClassName + ", assembly " + asm.assembly.FullName + " (" + exi.Message + ")");
                    }
                }
            }
            // CreateLayout is skipped when no element could be created; FromJSON checks for that
            // case and drops the item.
            Control = CreateControl(tp);
            if (Control == null) return;
            CreateLayout();
            ControlName = name;
        }

        #region presets



        /// <summary>
        /// Instance view of the static RalraDor.copied, so every item shares one clipboard slot;
        /// RalraDor.iscut tells whether the next paste moves or copies.
        /// </summary>
        public RalraDorControl copied {
            get { return RalraDor.copied; }
            set { RalraDor.copied = value; }
        }

        /// <summary>
        /// Needs a public parameterless constructor. Any failure shows a message and returns null.
        /// ScrollViewers, including subclasses, get Auto scrollbars on both axes.
        /// </summary>
        public static FrameworkElement CreateControl(Type tp) {
            FrameworkElement rez = null;
            try {
                rez = (FrameworkElement)Activator.CreateInstance(tp);
            }
            catch (Exception exi) {
                MessageBox.Show("Unable to create instance of " + tp.Name + "\r\n" + RalraDor.GetExceptionMessage(exi));
                return null;
            }
            if (tp == typeof(ScrollViewer) || tp.IsSubclassOf(typeof(ScrollViewer))) {
                (rez as ScrollViewer).HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                (rez as ScrollViewer).VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            return rez;
        }
        /// <summary>
        /// Static and shared by all items: set when a drag starts in MouseMove, cleared on mouse up
        /// and on drop, so only one DoDragDrop runs per press.
        /// </summary>
        public static RalraDorControl dragging { get; set; }

        #endregion presets

        /// <summary>
        /// Builds the header, the context menu and the mouse and drag handlers. Overrides must keep
        /// creating CtrName, Image, Base and Text, because SetImageAndText and the Added and
        /// MemberOf setters write to them.
        /// </summary>
        public virtual void CreateLayout() {
            this.AllowDrop = true;
            // Replaces the CtrName from the property initializer, so any name set before this call
            // is lost; both constructors set ControlName afterwards.
            CtrName = new TextBlock() { Margin = new Thickness(3, 0, 0, 0) };
            Panel = new StackPanel() { Orientation = Orientation.Horizontal };
            StatusImage = new Image() { Height = 12 };
            Image = new Image() { Margin = new Thickness(5, 0, 0, 0) };
            Base = new TextBlock() { Margin = new Thickness(5, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromArgb(255, 240, 170, 0)) };
            Text = new TextBlock() { Margin = new Thickness(5, 0, 0, 0) };
            Panel.Children.Add(StatusImage);
            Panel.Children.Add(Image);
            Panel.Children.Add(CtrName);
            Panel.Children.Add(Base);
            Panel.Children.Add(Text);
            // Must run after all five header parts exist, since it writes Image, Base, Text and
            // CtrName.
            SetImageAndText();
            GRoot = new Grid();
            GRoot.Children.Add(Panel);
            this.Header = GRoot;
            this.AllowDrop = true;
            this.Margin = new Thickness(1);

            ContextMenu cm = new ContextMenu();
            MenuItem miAdd = new MenuItem() { Header = "Add ..." };
            cm.Items.Add(miAdd);
            // Selects this item first so that the panel's CMAddControl click runs with this item
            // as the selection.
            miAdd.Click += (s, a) => {
                DTOTreePanel tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                if (tp != null) {
                    if (!IsSelected) IsSelected = true;
                    tp.CMAddControl.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            MenuItem miAddToParent = new MenuItem() { Header = "Add to parent ..." };
            cm.Items.Add(miAddToParent);
            // Selects and highlights the parent, then waits on the dispatcher at ContextIdle so
            // the selection change is processed before CMAddControl is clicked for the parent.
            miAddToParent.Click += (s, a) => {
                if (this.Parent is RalraDorControl) {
                    RalraDorControl prt = (RalraDorControl)this.Parent;
                    prt.IsSelected = true;
                    prt.BringIntoView();
                    if (prt.Control != null) {
                        RalraDor._selectitems(prt.Control);
                        RalraDor._focusto(prt.Control);
                        prt.ShowControl();
                    }
                    DTOTreePanel tp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                    if (tp != null) {
                        tp.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                        tp.CMAddControl.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                }
            };
            MenuItem miGoToParent = new MenuItem() { Header = "Go to parent ..." };
            cm.Items.Add(miGoToParent);
            miGoToParent.Click += (s, a) => {
                if (this.Parent is RalraDorControl) {
                    RalraDorControl prt = (RalraDorControl)this.Parent;
                    prt.IsSelected = true;
                    prt.BringIntoView();
                    if (prt.Control != null) {
                        RalraDor._selectitems(prt.Control);
                        RalraDor._focusto(prt.Control);
                        prt.ShowControl();
                    }
                }
            };
            cm.Items.Add(new Separator());
            MenuItem miCopy = new MenuItem() { Header = "Copy" };
            cm.Items.Add(miCopy);
            // Copy and Cut both store this item in the shared clipboard slot and differ only in
            // RalraDor.iscut.
            miCopy.Click += (s, a) => {
                copied = this;
                RalraDor.iscut = false;
            };
            MenuItem miCut = new MenuItem() { Header = "Cut" };
            cm.Items.Add(miCut);
            miCut.Click += (s, a) => {
                copied = this;
                RalraDor.iscut = true;
            };
            MenuItem miPaste = new MenuItem() { Header = "Paste" };
            cm.Items.Add(miPaste);
            // Pasting an item onto itself is ignored; PasteDrop opens the placement dialog.
            miPaste.Click += (s, a) => {
                if (copied != this) PasteDrop(copied);
            };
            cm.Items.Add(new Separator());
            MenuItem miExtract = new MenuItem() { Header = "Extract Member ..." };
            cm.Items.Add(miExtract);
            miExtract.Click += (s, a) => {
                ExtractMember();
            };
            this.ContextMenu = cm;
            // Paste rules, checked each time the menu opens: within the same TreeView only a cut
            // (a move) is allowed; across trees only a copy of an Added item is allowed. Example:
            // cutting in one designer tree and pasting into another leaves Paste disabled.
            this.ContextMenuOpening += (s, a) => {
                miPaste.IsEnabled = copied != null && copied != this;
                if (miPaste.IsEnabled) {
                    TreeView srctree = RalraDor.GetParentOfType<TreeView>(copied);
                    if (RalraDor.GetParentOfType<TreeView>(this) != srctree) {
                        if (RalraDor.iscut || !copied.Added) miPaste.IsEnabled = false;
                    }
                    else if (!RalraDor.iscut) miPaste.IsEnabled = false;
                }
                // Extract Member is offered only for plain-type items (no ClassID), and the parent
                // commands only when the parent is another RalraDorControl.
                miExtract.IsEnabled = ClassID == null || ClassID == Guid.Empty;
                miAddToParent.IsEnabled = this.Parent is RalraDorControl;
                miGoToParent.IsEnabled = this.Parent is RalraDorControl;
            };
            // Clicking the header selects the item and highlights its element. Marking the event
            // handled stops the TreeViewItem's own mouse handling. The Paste state set here is
            // recomputed whenever the menu opens.
            Panel.PreviewMouseDown += (s, a) => {
                miPaste.IsEnabled = copied != null;
                IsSelected = true;
                if (Control != null) {
                    RalraDor._selectitems(Control);
                    RalraDor._focusto(Control);
                    ShowControl();
                }
                a.Handled = true;
            };
            // Releasing the button ends any pending drag state, so the next press with movement
            // can start a new drag.
            Panel.PreviewMouseUp += (s, a) => {
                dragging = null;
            };
            // Starts a drag only when the sender sits in the header Grid of a RalraDorControl,
            // that item is not a top-level tree item, no drag is active and the left button is
            // down. The payload is the item itself.
            Panel.MouseMove += (s, a) => {
                if (!(s is FrameworkElement) || !(((FrameworkElement)s).Parent is Grid) || !(((Grid)((FrameworkElement)s).Parent).Parent is RalraDorControl)) return;
                RalraDorControl itm = (RalraDorControl)((Grid)((FrameworkElement)s).Parent).Parent;
                if (itm.Parent is TreeView) return;
                if (s != null && dragging == null && a.LeftButton == MouseButtonState.Pressed) {
                    dragging = this;
                    DragDrop.DoDragDrop(itm, dragging, DragDropEffects.Move);
                }
            };
            // Highlights the drop target and scrolls it into view with 10 extra units on each side
            // horizontally and 3 vertically.
            Panel.DragEnter += (s, a) => {
                this.Background = new SolidColorBrush(Colors.Yellow);
                Panel.BringIntoView(new Rect(-10, -3, Panel.RenderSize.Width + 20, Panel.RenderSize.Height + 6));
                a.Handled = true;
            };
            // Top-level items report no effect on leave; all others report Move.
            Panel.DragLeave += (s, a) => {
                this.Background = new SolidColorBrush(Colors.Transparent);
                a.Effects = (this.Parent is TreeView ? DragDropEffects.None : DragDropEffects.Move);
            };
            // Reads the dragged RalraDorControl from the drag data and ignores drops onto itself.
            // RalraDor.iscut is forced true, so a drop always moves the item through PasteDrop.
            Panel.Drop += (s, a) => {
                this.Background = new SolidColorBrush(Colors.Transparent);
                dragging = null;
                if (a.Source is FrameworkElement && a.Data != null) {
                    RalraDorControl dropped = (RalraDorControl)a.Data.GetData(typeof(RalraDorControl));
                    a.Handled = true;
                    if (dropped == null || dropped == this) return;
                    RalraDor.iscut = true;
                    PasteDrop(dropped);
                }
            };
            // The wrapped element shows a hand cursor; leaving it calls _unhighlight.
            Control.Cursor = Cursors.Hand;
            Control.MouseLeave += (s, a) => {
                _unhighlight(Control);
            };
        }

        /// <summary>
        /// Flashes the element's outline and, when the item sits in a DTOTreePanel, scrolls to and
        /// selects it.
        /// </summary>
        public void _selectControl() {
            _highlight(Control);
            if (RalraDor.GetParentOfType<DTOTreePanel>(this) != null) {
                this.BringIntoView();
                IsSelected = true;
            }
        }

        /// <summary>
        /// Brightens each ARGB channel by a factor of 1.3 unless that would pass 254, in which case
        /// it divides by 1.3 instead. Example: R=100 becomes 130, R=200 becomes 153. A null or
        /// non-solid brush yields a light grey.
        /// </summary>
        private Brush _highlightcolor(Brush br) {
            if (br == null || !(br is SolidColorBrush)) return new SolidColorBrush(Color.FromArgb(255, 222, 222, 222));
            SolidColorBrush sb = (SolidColorBrush)br;
            byte ca = (byte)(sb.Color.A * 1.3 > 254 ? sb.Color.A / 1.3 : sb.Color.A * 1.3);
            byte cr = (byte)(sb.Color.R * 1.3 > 254 ? sb.Color.R / 1.3 : sb.Color.R * 1.3);
            byte cg = (byte)(sb.Color.G * 1.3 > 254 ? sb.Color.G / 1.3 : sb.Color.G * 1.3);
            byte cb = (byte)(sb.Color.B * 1.3 > 254 ? sb.Color.B / 1.3 : sb.Color.B * 1.3);
            return new SolidColorBrush(Color.FromArgb(ca, cr, cg, cb));
        }

        /// <summary>
        /// Draws a 3-unit magenta frame around Control in a transparent Popup placed relative to
        /// the enclosing RalraDor, at the element's origin translated into that control's
        /// coordinates. A one-shot timer closes it after 3 seconds.
        /// </summary>
        public void ShowControl() {
            Popup pop = new Popup() { Width = Control.ActualWidth, Height = Control.ActualHeight, AllowsTransparency = true };
            double w = Control.ActualWidth;
            // Size falls back from ActualWidth to Width to 5. Example: before layout ActualWidth
            // is 0 and an unset Width is NaN, so the frame is 5 wide. Height works the same way.
            if (double.IsNaN(w) || double.IsInfinity(w) || w == 0) w = Control.Width;
            if (double.IsNaN(w) || double.IsInfinity(w) || w == 0) w = 5;
            double h = Control.ActualHeight;
            if (double.IsNaN(h) || double.IsInfinity(h) || h == 0) h = Control.Height;
            if (double.IsNaN(h) || double.IsInfinity(h) || h == 0) h = 5;
            Rectangle rc = new Rectangle() { Width = w, Height = h, Stroke = new SolidColorBrush(Colors.Magenta), StrokeThickness = 3, Fill = new SolidColorBrush(Colors.Transparent) };
            if (pop.Width == 0) pop.Width = 5;
            if (pop.Height == 0) pop.Height = 5;
            pop.Child = rc;
            pop.Placement = PlacementMode.Relative;
            RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);
            pop.PlacementTarget = dv;
            Point pt = Control.TranslatePoint(new Point(0, 0), dv);
            pop.HorizontalOffset = pt.X;
            pop.VerticalOffset = pt.Y;
            // The tick closes the popup and stops the timer, so each call shows the frame once.
            DispatcherTimer tm = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 3) };
            tm.Tick += (ss, aa) => {
                pop.IsOpen = false;
                tm.Stop();
            };
            pop.IsOpen = true;
            tm.Start();
        }

        /// <summary>
        /// Highlighting is only the timed outline from ShowControl; the element argument is not
        /// used.
        /// </summary>
        private void _highlight(FrameworkElement ctr) {
            ShowControl();
        }

        private void _unhighlight(FrameworkElement ctr) {
        }

        /// <summary>
        /// Optional hook for types not matched in GetImageUrl; a non-blank URL it returns is used
        /// with BaseType "Control".
        /// </summary>
        public Func<RalraDorControl, string> GetImageUrlOtherControl;

        /// <summary>
        /// Chooses the tree icon and the base-type label by testing Control against WPF types in a
        /// fixed order. The first "is" match wins, so a subclass gets the icon of the first listed
        /// type it derives from. URLs are pack URIs into the RalraDor.asmnm assembly's Resources
        /// folder.
        /// </summary>
        public virtual string GetImageUrl(ref string BaseType) {
            if (Control is AdornerDecorator) { BaseType = "AdornerDecorator"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/AdornerDecorator.png"; }
            if (Control is Border) { BaseType = "Border"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Border.png"; }
            if (Control is Button) { BaseType = "Button"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Button.png"; }
            if (Control is Calendar) { BaseType = "Calendar"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Calendar.png"; }
            if (Control is Canvas) { BaseType = "Canvas"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Canvas.png"; }
            if (Control is CheckBox) { BaseType = "CheckBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/CheckBox.png"; }
            if (Control is ComboBox) { BaseType = "ComboBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ComboBox.png"; }
            if (Control is DataGrid) { BaseType = "DataGrid"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/DataGrid.png"; }
            if (Control is DatePicker) { BaseType = "DatePicker"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/DatePicker.png"; }
            if (Control is DockPanel) { BaseType = "DockPanel"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/DockPanel.png"; }
            if (Control is DocumentViewer) { BaseType = "DocumentViewer"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/DocumentViewer.png"; }
            if (Control is Ellipse) { BaseType = "Ellipse"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Ellipse.png"; }
            if (Control is Expander) { BaseType = "Expander"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Expander.png"; }
            if (Control is Frame) { BaseType = "Frame"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Frame.png"; }
            if (Control is Grid) { BaseType = "Grid"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Grid.png"; }
            if (Control is GridSplitter) { BaseType = "GridSplitter"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/GridSplitter.png"; }
            if (Control is Image) { BaseType = "Image"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Image.png"; }
            if (Control is Label) { BaseType = "Label"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Label.png"; }
            if (Control is ListBox) { BaseType = "ListBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ListBox.png"; }
            if (Control is ListView) { BaseType = "ListView"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ListView.png"; }
            if (Control is MediaElement) { BaseType = "MediaElement"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/MediaElement.png"; }
            if (Control is Menu) { BaseType = "Menu"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Menu.png"; }
            if (Control is PasswordBox) { BaseType = "PasswordBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/PasswordBox.png"; }
            if (Control is ProgressBar) { BaseType = "ProgressBar"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ProgressBar.png"; }
            if (Control is RadioButton) { BaseType = "RadioButton"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/RadioButton.png"; }
            if (Control is Rectangle) { BaseType = "Rectangle"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Rectangle.png"; }
            if (Control is RichTextBox) { BaseType = "RichTextBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/RichTextBox.png"; }
            if (Control is ScrollBar) { BaseType = "ScrollBar"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ScrollBar.png"; }
            if (Control is ScrollViewer) { BaseType = "ScrollViewer"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ScrollViewer.png"; }
            if (Control is Separator) { BaseType = "Separator"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Separator.png"; }
            if (Control is Slider) { BaseType = "Slider"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Slider.png"; }
            if (Control is StackPanel) { BaseType = "StackPanel"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/StackPanel.png"; }
            if (Control is StatusBar) { BaseType = "StatusBar"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/StatusBar.png"; }
            if (Control is TabControl) { BaseType = "TabControl"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/TabControl.png"; }
            if (Control is TabItem) { BaseType = "TabItem"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/TabItem.png"; }
            if (Control is TextBlock) { BaseType = "TextBlock"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/TextBlock.png"; }
            if (Control is TextBox) { BaseType = "TextBox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/TextBox.png"; }
            if (Control is ToolBar) { BaseType = "ToolBar"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ToolBar.png"; }
            if (Control is ToolBarPanel) { BaseType = "ToolBarPanel"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ToolBarPanel.png"; }
            if (Control is ToolBarTray) { BaseType = "ToolBarTray"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ToolBarTray.png"; }
            if (Control is TreeView) { BaseType = "TreeView"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/TreeView.png"; }
            if (Control is Viewbox) { BaseType = "Viewbox"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/ViewBox.png"; }
            if (Control is WebBrowser) { BaseType = "WebBrowser"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/WebBrowser.png"; }
            if (Control is Window) { BaseType = "Window"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Window.png"; }
            if (Control is WindowsFormsHost) { BaseType = "WindowsFormsHost"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/WindowsFormsHost.png"; }
            if (Control is WrapPanel) { BaseType = "WrapPanel"; return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/WrapPanel.png"; }

            // Only after no listed type matched: a non-blank URL from the hook wins, otherwise the
            // generic Control icon is used.
            if ((this.GetImageUrlOtherControl != null)) {
                string rez = this.GetImageUrlOtherControl.Invoke(this);
                if (!string.IsNullOrWhiteSpace(rez)) {
                    BaseType = "Control";
                    return rez;
                }
            }
            BaseType = "Control";
            return "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Control.png";

        }
        /// <summary>
        /// An explicit imageurl skips GetImageUrl, and baseTp then stays empty. The icon is drawn
        /// at natural size with nearest-neighbour scaling so small bitmaps stay sharp.
        /// </summary>
        public virtual void SetImageAndText(string imageurl = "") {
            string baseTp = "";
            if (string.IsNullOrWhiteSpace(imageurl)) imageurl = GetImageUrl(ref baseTp);
            Image.Source = new BitmapImage(new Uri(imageurl, UriKind.Absolute));
            Image.Stretch = Stretch.None;
            RenderOptions.SetBitmapScalingMode(Image, BitmapScalingMode.NearestNeighbor);

            Base.Text = (string.IsNullOrWhiteSpace(Class) ? "" : ": " + Class);
            string FullTp = Control.GetType().Name;
            // Shows the runtime type and, when it differs, the matched base type. Example: a
            // MyButton deriving from Button gives "(MyButton (Button))", while a plain Button
            // gives "(Button)".
            Text.Text = "(" + FullTp + (baseTp == FullTp ? "" : " (" + baseTp + ")") + ")";
            CtrName.Foreground = (Added ? AddedBrush : new SolidColorBrush(Colors.Black));
            Text.Foreground = (Added ? AddedBrush : new SolidColorBrush(Colors.Black));
            CtrName.FontWeight = (Added ? FontWeights.Medium : FontWeights.Normal);
            Text.FontWeight = (Added ? FontWeights.Medium : FontWeights.Normal);
        }

        /// <summary>
        /// Builds a display path of ControlNames from the outermost RalraDorControl parent down,
        /// separated by " \ ", e.g. "Window1 \ Grid1 \ Button1".
        /// </summary>
        public string GetPath() {
            string rez = this.ControlName;
            var prt = this.Parent as RalraDorControl;
            while (prt != null) {
                rez = prt.ControlName + " \\ " + rez;
                prt = prt.Parent as RalraDorControl;
            }
            return rez;
        }

        /// <summary>
        /// Shows a modal dialog that places src relative to this item: before or after it, as its
        /// child, as its parent, or swapped with it. With RalraDor.iscut the existing items and
        /// elements are moved. Otherwise src is serialized with ToJSON and rebuilt by dv.Paste, and
        /// src then refers to the new item.
        /// </summary>
        private void PasteDrop(RalraDorControl src) {
            RalraDor srcdv = RalraDor.GetParentOfType<RalraDor>(src);
            RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);

            // The active window owns the dialog; without one nothing happens.
            Window wnd = RalraDor.GetActiveWindow();
            if (wnd == null) return;
            Point pos = Mouse.GetPosition(wnd);
            Window dlg = new Window() {
                Width = 200,
                Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Title = "Insert"
            };
            StackPanel sp = new StackPanel() {
                Margin = new Thickness(7),
                Width = 150,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(new Label() { Content = "Insert", Margin = new Thickness(1) });

            dtovButton btBef = new dtovButton() { Content = "Before", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 1) };
            sp.Children.Add(btBef);
            dtovButton btAft = new dtovButton() { Content = "After", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 1) };
            sp.Children.Add(btAft);


            dtovButton btPin = new dtovButton() { Content = "As child", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 1) };
            sp.Children.Add(btPin);
            dtovButton btPas = new dtovButton() { Content = "As parent", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 1) };
            sp.Children.Add(btPas);

            dtovButton btSwap = new dtovButton() { Content = "Swap", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(1, 0, 1, 1) };
            sp.Children.Add(btSwap);


            dtovButton btCancel = new dtovButton() { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
            sp.Children.Add(btCancel);
            btCancel.Click += (ss, aa) => {
                dlg.Close();
            };

            // Before and After need a parent item whose element is a Panel or ItemsControl, since
            // only those keep ordered children.
            DependencyObject prt = this.Parent;
            if (!(prt is RalraDorControl) || (!((prt as RalraDorControl).Control is Panel) && !((prt as RalraDorControl).Control is ItemsControl))) {
                btBef.IsEnabled = false;
                btAft.IsEnabled = false;
            };
            // Swap is blocked when one side is a Panel or ItemsControl with more than one child
            // item and the other side's element is neither of those types.
            if (this.Control is Panel || this.Control is ItemsControl) {
                if (this.Items.Count > 1) {
                    if (!(src.Control is Panel) && !(src.Control is ItemsControl)) btSwap.IsEnabled = false;
                }
            };
            if (src.Control is Panel || src.Control is ItemsControl) {
                if (src.Items.Count > 1) {
                    if (!(this.Control is Panel) && !(this.Control is ItemsControl)) btSwap.IsEnabled = false;
                }
            };
            // As child is blocked when this element is not a multi-child container and already has
            // a child item; As parent applies the same test to src.
            if (!(Control is Panel) && !(Control is ItemsControl) && Items.Count > 0) btPin.IsEnabled = false;
            if (!(src.Control is Panel) && !(src.Control is ItemsControl) && src.Items.Count > 0) btPas.IsEnabled = false;


            // Inserts src just before this item in the shared parent item jsrc.
            btBef.Click += (ss, aa) => {
                RalraDorControl jsrc = RalraDor.GetParentOfType<RalraDorControl>(this);
                int ord = jsrc.Items.IndexOf(this);
                // The index is taken again after removing src, because removal from the same
                // parent can shift it. Example: items [src, X, this] give 2 before the removal and
                // 1 after it, so src lands directly before this.
                if (RalraDor.iscut) {
                    RemFromParent(src);
                    ord = jsrc.Items.IndexOf(this);
                    if (jsrc.Control is Panel) ((Panel)jsrc.Control).Children.Insert(ord, src.Control);
                    else if (jsrc.Control is ItemsControl) ((ItemsControl)jsrc.Control).Items.Insert(ord, src.Control);
                    jsrc.Items.Insert(ord, src);
                    src.IsExpanded = true;
                }
                else {
                    // For a copy, RemParentIDPath makes ToJSON write src's own FullIDPath as
                    // empty, and it is reset right after serializing.
                    src.RemParentIDPath = src.FullIDPath;
                    var js = src.ToJSON();
                    src.RemParentIDPath = "";
                    src = dv.Paste(jsrc, js, ord);
                }

                try {
                    // Waiting on the dispatcher at ContextIdle lets queued layout work finish
                    // before the moved element is selected and outlined.
                    jsrc.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                }
                catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }
                // The clipboard is emptied after any placement, so one copy or cut pastes once.
                copied = null;
                // Marks a moved non-Added item so that ToJSON saves its new VisualTreeLocation.
                if (!src.Added) {
                    if (!src.PropertiesChanged.Contains("VisualTreeLocation"))
                        src.PropertiesChanged.Add("VisualTreeLocation");
                }
                dlg.Close();
                src.IsSelected = true;
                src.ShowControl();
                src.BringIntoView();
                if (src.Control != null) {
                    RalraDor._selectitems(src.Control);
                    RalraDor._focusto(src.Control);
                }

                // Reloads the property panel and flags the target designer as changed; a cut also
                // flags the source designer, which may be the same one.
                if (dv != null) {
                    dv.TreePanel.LoadControlProperties();
                    dv.HasChanges = true;
                }
                if (RalraDor.iscut)
                    if (srcdv != null) srcdv.HasChanges = true;
            };
            // Same as Before but inserts at the index plus one, e.g. this at 1 puts src at 2.
            btAft.Click += (ss, aa) => {
                RalraDorControl jsrc = RalraDor.GetParentOfType<RalraDorControl>(this);
                int ord = jsrc.Items.IndexOf(this);
                if (RalraDor.iscut) {
                    RemFromParent(src);
                    ord = jsrc.Items.IndexOf(this);
                    if (jsrc.Control is Panel) ((Panel)jsrc.Control).Children.Insert(ord + 1, src.Control);
                    else if (jsrc.Control is ItemsControl) ((ItemsControl)jsrc.Control).Items.Insert(ord + 1, src.Control);
                    jsrc.Items.Insert(ord + 1, src);
                    src.IsExpanded = true;
                }
                else {
                    src.RemParentIDPath = src.FullIDPath;
                    var js = src.ToJSON();
                    src.RemParentIDPath = "";
                    src = dv.Paste(jsrc, js, ord + 1);
                }
                try {
                    jsrc.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                }
                catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }
                copied = null;
                if (!src.Added) {
                    if (!src.PropertiesChanged.Contains("VisualTreeLocation"))
                        src.PropertiesChanged.Add("VisualTreeLocation");
                }
                dlg.Close();
                src.IsSelected = true;
                src.ShowControl();
                src.BringIntoView();
                if (src.Control != null) {
                    RalraDor._selectitems(src.Control);
                    RalraDor._focusto(src.Control);
                }

                if (dv != null) {
                    dv.TreePanel.LoadControlProperties();
                    dv.HasChanges = true;
                }
                if (RalraDor.iscut)
                    if (srcdv != null) srcdv.HasChanges = true;
            };
            // Appends src inside this element: added for Panel and ItemsControl, and replacing the
            // single Child or Content of a Decorator or ContentControl. The item goes to the end
            // of this item's children.
            btPin.Click += (ss, aa) => {
                if (RalraDor.iscut) {
                    RemFromParent(src);
                    if (this.Control is Panel) ((Panel)this.Control).Children.Add(src.Control);
                    else if (this.Control is ItemsControl) ((ItemsControl)this.Control).Items.Add(src.Control);
                    else if (this.Control is Decorator) ((Decorator)this.Control).Child = src.Control;
                    else if (this.Control is ContentControl) ((ContentControl)this.Control).Content = src.Control;
                    this.Items.Add(src);
                    src.IsExpanded = true;
                }
                else {
                    // The copy path lets dv.Paste place the rebuilt item under this one without an
                    // explicit order.
                    src.RemParentIDPath = src.FullIDPath;
                    var js = src.ToJSON();
                    src.RemParentIDPath = "";
                    src = dv.Paste(this, js);
                }
                try {
                    Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                }
                catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }

                copied = null;
                if (!src.Added) {
                    if (!src.PropertiesChanged.Contains("VisualTreeLocation"))
                        src.PropertiesChanged.Add("VisualTreeLocation");
                }
                dlg.Close();
                src.IsSelected = true;
                src.ShowControl();
                src.BringIntoView();
                if (src.Control != null) {
                    RalraDor._selectitems(src.Control);
                    RalraDor._focusto(src.Control);
                }

                if (dv != null) {
                    dv.TreePanel.LoadControlProperties();
                    dv.HasChanges = true;
                }
                if (RalraDor.iscut)
                    if (srcdv != null) srcdv.HasChanges = true;
            };
            // Makes src the parent of this item: src takes this item's slot in jsrc, then this
            // element and item are put inside src. A top-level item (no jsrc) is left in place,
            // and the clipboard is still cleared.
            btPas.Click += (ss, aa) => {
                RalraDorControl jsrc = RalraDor.GetParentOfType<RalraDorControl>(this);
                // src is removed first, so the ord read next already accounts for its removal from
                // the same parent.
                if (RalraDor.iscut && jsrc != null) RemFromParent(src);
                int ord = jsrc == null ? -1 : jsrc.Items.IndexOf(this);
                if (jsrc != null) {
                    // This item is detached before src is inserted at its former index.
                    RemFromParent(this);

                    if (RalraDor.iscut) {
                        if (jsrc.Control is Panel) ((Panel)jsrc.Control).Children.Insert(ord, src.Control);
                        else if (jsrc.Control is ItemsControl) ((ItemsControl)jsrc.Control).Items.Insert(ord, src.Control);
                        else if (jsrc.Control is Decorator) ((Decorator)jsrc.Control).Child = src.Control;
                        else if (jsrc.Control is ContentControl) ((ContentControl)jsrc.Control).Content = src.Control;
                        jsrc.Items.Insert(ord, src);
                        src.IsExpanded = true;
                    }
                    else {
                        src.RemParentIDPath = src.FullIDPath;
                        var js = src.ToJSON();
                        src.RemParentIDPath = "";
                        src = dv.Paste(jsrc, js, ord);
                    }
                    // The element is nested inside src's element before the tree item is added,
                    // matching the order used elsewhere.
                    if (src.Control is Panel) ((Panel)src.Control).Children.Add(this.Control);
                    else if (src.Control is ItemsControl) ((ItemsControl)src.Control).Items.Add(this.Control);
                    else if (src.Control is Decorator) ((Decorator)src.Control).Child = this.Control;
                    else if (src.Control is ContentControl) ((ContentControl)src.Control).Content = this.Control;

                    try {
                        jsrc.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                        src.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                    }
                    catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }
                    src.Items.Add(this);

                    if (!src.Added) {
                        if (!src.PropertiesChanged.Contains("VisualTreeLocation"))
                            src.PropertiesChanged.Add("VisualTreeLocation");
                    }
                    // Both items changed position, so each non-Added one records
                    // VisualTreeLocation.
                    if (!this.Added) {
                        if (!PropertiesChanged.Contains("VisualTreeLocation"))
                            PropertiesChanged.Add("VisualTreeLocation");
                    }

                    src.IsSelected = true;
                    src.ShowControl();
                    src.BringIntoView();
                    if (src.Control != null) {
                        RalraDor._selectitems(src.Control);
                        RalraDor._focusto(src.Control);
                    }

                    if (dv != null) {
                        dv.TreePanel.LoadControlProperties();
                        dv.HasChanges = true;
                    }
                    if (RalraDor.iscut)
                        if (srcdv != null) srcdv.HasChanges = true;
                }
                this.IsExpanded = true;
                copied = null;
                dlg.Close();
            };
            // Exchanges the positions of src and this, possibly across different parents. sord is
            // read before any removal and bord after removing src. Example with shared parent
            // [src, this]: sord=0, bord=0, src is inserted at 0 and then this at 0, giving [this,
            // src].
            btSwap.Click += (ss, aa) => {
                RalraDorControl jrc = RalraDor.GetParentOfType<RalraDorControl>(this);
                RalraDorControl srcp = RalraDor.GetParentOfType<RalraDorControl>(src);
                int sord = srcp.Items.IndexOf(src);
                RemFromParent(src);
                int bord = jrc.Items.IndexOf(this);
                RemFromParent(this);
                if (jrc.Control is Panel) ((Panel)jrc.Control).Children.Insert(bord, src.Control);
                else if (jrc.Control is ItemsControl) ((ItemsControl)jrc.Control).Items.Insert(bord, src.Control);
                else if (jrc.Control is Decorator) ((Decorator)jrc.Control).Child = src.Control;
                else if (jrc.Control is ContentControl) ((ContentControl)jrc.Control).Content = src.Control;
                if (srcp.Control is Panel) ((Panel)srcp.Control).Children.Insert(sord, this.Control);
                else if (srcp.Control is ItemsControl) ((ItemsControl)srcp.Control).Items.Insert(sord, this.Control);
                else if (srcp.Control is Decorator) ((Decorator)srcp.Control).Child = this.Control;
                else if (srcp.Control is ContentControl) ((ContentControl)srcp.Control).Content = this.Control;
                try {
                    jrc.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                    srcp.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
                }
                catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }

                // Indexes past the end fall back to Add, because the other removal may have
                // shortened the list.
                if (bord < jrc.Items.Count) jrc.Items.Insert(bord, src); else jrc.Items.Add(src);
                src.IsExpanded = true;
                if (sord < srcp.Items.Count) srcp.Items.Insert(sord, this); else srcp.Items.Add(this);
                this.IsExpanded = true;
                copied = null;

                if (!src.Added) {
                    if (!src.PropertiesChanged.Contains("VisualTreeLocation"))
                        src.PropertiesChanged.Add("VisualTreeLocation");
                }
                if (!this.Added) {
                    if (!PropertiesChanged.Contains("VisualTreeLocation"))
                        PropertiesChanged.Add("VisualTreeLocation");
                }

                dlg.Close();
                if (dv != null) {
                    dv.TreePanel.LoadControlProperties();
                    dv.HasChanges = true;
                }
            };
            // The dialog blocks until a button or Cancel closes it.
            dlg.Content = sp;
            dlg.Owner = wnd;
            dlg.ShowDialog();

        }
        /// <summary>
        /// Detaches src's element from whichever container type holds it (Panel, ItemsControl,
        /// Decorator or ContentControl) and then removes its tree item from the parent item. The
        /// element's Parent is checked, not the tree item's.
        /// </summary>
        static void RemFromParent(RalraDorControl src) {
            if (src.Control.Parent is Panel) ((Panel)src.Control.Parent).Children.Remove(src.Control);
            else if (src.Control.Parent is ItemsControl) ((ItemsControl)src.Control.Parent).Items.Remove(src.Control);
            else if (src.Control.Parent is Decorator) ((Decorator)src.Control.Parent).Child = null;
            else if (src.Control.Parent is ContentControl) ((ContentControl)src.Control.Parent).Content = null;
            RalraDorControl prtt = RalraDor.GetParentOfType<RalraDorControl>(src);
            if (prtt != null)
                prtt.Items.Remove(src);
        }

        /// <summary>
        /// Describes where this item sits: the parent's FullIDPath, CID and FullPath, plus the same
        /// three for the previous sibling. The sibling is only recorded when the parent element is
        /// a Panel or ItemsControl and this is not its first child. The getter returns null without
        /// a RalraDorControl parent.
        /// </summary>
        public VISUALTREELOCATION VisualTreeLocation {
            get {
                if (this.Parent == null || !(this.Parent is RalraDorControl))
                    return null;
                VISUALTREELOCATION rez = new VISUALTREELOCATION();
                var prnt = this.Parent as RalraDorControl;
                rez.parent_idpath = prnt.FullIDPath;
                rez.parent = prnt.CID;
                rez.parent_name = prnt.FullPath;
                if (prnt.Control != null) {
                    if (prnt.Control is ItemsControl || prnt.Control is Panel) {
                        int ord = prnt.Items.IndexOf(this);
                        if (ord > 0) {
                            rez.previous_idpath = ((RalraDorControl)prnt.Items[ord - 1]).FullIDPath;
                            rez.previous = ((RalraDorControl)prnt.Items[ord - 1]).CID;
                            rez.previous_name = ((RalraDorControl)prnt.Items[ord - 1]).FullPath;
                        }
                    }
                }
                return rez;
            }
            // Moves this item to the stored location. The parent is looked up by id path, retried
            // with rootidpath prefixed, and falls back to the CID or to the first tree item. The
            // item is then inserted after the stored previous sibling.
            set {
                if (value == null || (string.IsNullOrWhiteSpace(value.parent_idpath) && value.parent == null)) return;
                RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);
                if (dv == null) return;
                RalraDorControl prnt = null;
                // Example: parent_idpath "p" not found with rootidpath "r" retries "r.p", which is
                // how FromJSON resolves paths stored relative to a library class root.
                if (!string.IsNullOrWhiteSpace(value.parent_idpath)) {
                    prnt = dv.TreePanel.FindItemByIdPath(value.parent_idpath);
                    if (prnt == null && !string.IsNullOrEmpty(value.rootidpath))
                        prnt = dv.TreePanel.FindItemByIdPath(value.rootidpath + "." + value.parent_idpath);
                }
                else
                    if (dv.TreePanel.Tree.Items.Count > 0) prnt = (RalraDorControl)dv.TreePanel.Tree.Items[0];
                // The CID is used when the id path is blank or did not resolve.
                if (!RalraDor.IsGuidEmpty(value.parent))
                    if (prnt == null || string.IsNullOrWhiteSpace(value.parent_idpath))
                        prnt = dv.TreePanel.FindItemById((Guid)value.parent);
                if (prnt == null) {
                    MessageBox.Show("Control parent not found (location changing)");
                    return;
                }

                // The previous sibling is found by id path, or by CID when no id path is stored. A
                // sibling that turns out to be this item itself is dropped (pord = -1).
                int pord = -1;
                if (prnt.Control != null) {
                    if (prnt.Control is ItemsControl || prnt.Control is Panel) {
                        if (!string.IsNullOrWhiteSpace(value.previous_idpath)) {
                            for (int i = 0; i < prnt.Items.Count; i++) {
                                if (((RalraDorControl)prnt.Items[i]).FullIDPath == value.previous_idpath) {
                                    pord = i;
                                    break;
                                }
                            }
                        }
                        else
                            if (!RalraDor.IsGuidEmpty(value.previous)) {
                            for (int i = 0; i < prnt.Items.Count; i++) {
                                if (((RalraDorControl)prnt.Items[i]).CID == value.previous) {
                                    pord = i;
                                    break;
                                }
                            }
                        }
                        if (pord >= 0)
                            if (prnt == this.Parent && (prnt.Items.IndexOf(this) == pord)) pord = -1;
                    }
                }
                // With no previous sibling IndexOf(null) is -1, so the order is 0 and AddChild
                // puts the item first. The index is read after RemFromParent, so this item's own
                // removal is accounted for.
                object previous = pord >= 0 ? prnt.Items[pord] : null;
                if (this.Parent_IDPath != prnt.FullIDPath || pord >= 0) {
                    RemFromParent(this);
                    RalraDorControl.AddChild(prnt, this, prnt.Items.IndexOf(previous) + 1);
                }
                // The same move is checked again against the parent CID, so a parent matched only
                // by CID triggers it as well.
                if (this.Parent_ID != prnt.CID || pord >= 0) {
                    RemFromParent(this);
                    RalraDorControl.AddChild(prnt, this, prnt.Items.IndexOf(previous) + 1);
                }
            }

        }
        /// <summary>
        /// Computed from the tree position; the setter ignores values.
        /// </summary>
        public Guid? Parent_ID {
            get {
                if (!(this.Parent is RalraDorControl)) return null;
                return (this.Parent as RalraDorControl).CID;
            }
            set {
            }
        }
        /// <summary>
        /// Null when there is no RalraDorControl parent or this is the first child.
        /// </summary>
        public Guid? Previous_ID {
            get {
                if (!(this.Parent is RalraDorControl)) return null;
                var prnt = this.Parent as RalraDorControl;
                int ord = prnt.Items.IndexOf(this);
                if (ord <= 0) return null;
                return ((RalraDorControl)prnt.Items[ord - 1]).CID;
            }
            set {
            }
        }
        /// <summary>
        /// Empty string when there is no RalraDorControl parent.
        /// </summary>
        public string Parent_IDPath {
            get {
                if (!(this.Parent is RalraDorControl)) return "";
                return (this.Parent as RalraDorControl).FullIDPath;
            }
            set {
            }
        }
        /// <summary>
        /// Returns null without a RalraDorControl parent but an empty string for a first child;
        /// ToJSON writes either as it is.
        /// </summary>
        public string Previous_IDPath {
            get {
                if (!(this.Parent is RalraDorControl)) return null;
                var prnt = this.Parent as RalraDorControl;
                int ord = prnt.Items.IndexOf(this);
                if (ord <= 0) return "";
                return ((RalraDorControl)prnt.Items[ord - 1]).FullIDPath;
            }
            set {
            }
        }

        /// <summary>
        /// Id-path prefix removed from this item's FullIDPath in ToJSON; PasteDrop sets it around a
        /// single serialization.
        /// </summary>
        public string RemParentIDPath = "";

        /// <summary>
        /// Turns every descendant into an inherited item. Items that were Added record the class
        /// they came from. Current values of changed properties, plus VisualTreeLocation, Height,
        /// MinHeight, Width and MinWidth if absent, are snapshotted into PropertiesInherited.
        /// PropertiesChanged and init code are then cleared, so that only later edits count as
        /// changes.
        /// </summary>
        public void SetChildNotAdded(bool inherit, string addedInClassLib, string addedInClass, Guid addedInClassID) {
            foreach (RalraDorControl it in Items) {
                if ((it.Added)) {
                    it.AddedInClassLib = addedInClassLib;
                    it.AddedInClass = addedInClass;
                    it.AddedInClassID = addedInClassID;
                }
                it.Added = false;
                // Added has just been set false, so the expression always picks Inherited.png
                // here.
                it.StatusImage.Source = new BitmapImage(new Uri((!it.Added ? "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Inherited.png" : "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Inserted.png"), UriKind.Absolute));
                RenderOptions.SetBitmapScalingMode(it.StatusImage, BitmapScalingMode.NearestNeighbor);


                // Each changed property is captured through GetPropVal before PropertiesChanged is
                // cleared below.
                foreach (string prop in it.PropertiesChanged) {
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = prop,
                        value = it.GetPropVal(prop)
                    });
                }
                if (!it.PropertiesInherited.Any(w => w.name == "VisualTreeLocation"))
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = "VisualTreeLocation",
                        value = it.VisualTreeLocation
                    });
                if (!it.PropertiesInherited.Any(w => w.name == "Height"))
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = "Height",
                        value = it.GetPropVal("Height")
                    });
                if (!it.PropertiesInherited.Any(w => w.name == "MinHeight"))
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = "MinHeight",
                        value = it.GetPropVal("MinHeight")
                    });
                if (!it.PropertiesInherited.Any(w => w.name == "Width"))
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = "Width",
                        value = it.GetPropVal("Width")
                    });
                if (!it.PropertiesInherited.Any(w => w.name == "MinWidth"))
                    it.PropertiesInherited.Insert(0, new InheritedProperty() {
                        name = "MinWidth",
                        value = it.GetPropVal("MinWidth")
                    });

                // Clearing both means ToJSON will not write these inherited settings again for the
                // derived class.
                it.PropertiesChanged.Clear();
                it.initcode = null;

                // Recursion covers the whole subtree with the same class details.
                it.SetChildNotAdded(false, addedInClassLib, addedInClass, addedInClassID);

            }
        }

        /// <summary>
        /// Name/value pair for one inherited property; the value can be any object returned by
        /// GetPropVal.
        /// </summary>
        public class InheritedProperty {
            public string name { get; set; }
            public object value { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when someone subscribed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName) {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The parent's FullPath, or empty when the parent is not a RalraDorControl or is the first
        /// item of the enclosing RalraDorTree. The setter ignores values.
        /// </summary>
        public string VisualParentPath {
            get {
                RalraDorTree tp = RalraDor.GetParentOfType<RalraDorTree>(this);
                var prt = this.Parent;
                if (prt != null && prt is RalraDorControl && prt != tp.Items[0])
                    return (this.Parent as RalraDorControl).FullPath;
                return "";
            }
            set {

            }
        }

        /// <summary>
        /// True when any descendant, at any depth, is Added or has changed properties.
        /// </summary>
        bool HasChildren(RalraDorControl ctr) {
            foreach (RalraDorControl ii in ctr.Items) {
                if (ii.Added || (ii.PropertiesChanged != null && ii.PropertiesChanged.Count > 0) || HasChildren(ii))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Relative paths of ClassLibrary, set by ToJSON and restored by FromJSON so a moved
        /// library can still be found.
        /// </summary>
        public string ClassLibraryRelative { get; set; }
        public string ClassLibraryProjectRelative { get; set; }

        /// <summary>
        /// Serializes this item and its subtree. Identity and paths are always written. Added items
        /// add type, assembly and class details, non-Added members add MemberOf details. Only
        /// properties named in PropertiesChanged are written, and children go under
        /// ChildrenControls. Returns null when Control is null, and such children are skipped.
        /// </summary>
        public JObject ToJSON(EnvDTE.DTE dte = null) {
            if (this.Control == null) return null;
            JObject j = new JObject();
            j.Add("ID", this.CID);
            j.Add("Added", this.Added);
            j.Add("Path", this.Path);
            j.Add("NamesPath", this.NamesPath);
            string fidpath = this.FullIDPath;
            // Example: FullIDPath "a.b.c" with RemParentIDPath "a.b" is written as ".c"; a prefix
            // that does not match leaves the path unchanged.
            if (!String.IsNullOrWhiteSpace(this.RemParentIDPath) && fidpath.StartsWith(this.RemParentIDPath)) fidpath = fidpath.Substring(this.RemParentIDPath.Length);
            j.Add("FullIDPath", fidpath);
            j.Add("FullName", this.FullName);
            j.Add("FullPath", this.FullPath);


            j.Add("VisualParent", this.VisualParentPath);

            // Records which content property holds the element in its parent, tested in the order
            // Panel, ItemsControl, Decorator, ContentControl.
            if (this.Control.Parent is Panel) j.Add("ParentContentProp", "Children");
            else if (this.Control.Parent is ItemsControl) j.Add("ParentContentProp", "Items");
            else if (this.Control.Parent is Decorator) j.Add("ParentContentProp", "Child");
            else if (this.Control.Parent is ContentControl) j.Add("ParentContentProp", "Content");
            else if (this.Control.Parent is HeaderedContentControl) j.Add("ParentContentProp", "Header");

            // Written as {type, value} per key, with the value as ToString text; FromJSON reads
            // only value.
            if (this.PropertiesMetaData != null && this.PropertiesMetaData.Count > 0) {
                JObject pmd = new JObject();
                foreach (var kk in this.PropertiesMetaData) {
                    JObject pp = new JObject();
                    pp.Add("type", kk.Value == null ? "null" : kk.Value.GetType().Name);
                    pp.Add("value", kk.Value?.ToString());
                    pmd.Add(kk.Key, pp);
                }
                j.Add("PropertiesMetaData", pmd);
            }

            var tp = RalraDor.GetParentOfType<RalraDorTree>(this);
            if (this.Added) {
                j.Add("WPFClass", this.Control.GetType().Name);
                j.Add("WPFNameSpace", this.Control.GetType().Namespace);
                j.Add("WPFClassFullName", this.Control.GetType().AssemblyQualifiedName);
                j.Add("WPFClassAssemblyName", this.Control.GetType().Assembly.GetName().Name);
                j.Add("WPFClassAssembly", this.Control.GetType().Assembly.FullName);
                j.Add("WPFClassAssemblyFile", this.AssemblyFile);
                j.Add("Name", this.ControlName);
                j.Add("ClassID", this.ClassID);
                j.Add("Class", this.Class);
                j.Add("ClassLibrary", this.ClassLibrary);
                j.Add("WPFClassToGenerate", this.WPFClassToGenerate);
                j.Add("AddPathToName", this.AddPathToName);
                j.Add("NameSpaceAlias", this.NameSpaceAlias);
                // ContainerIDPath of an Added item is the FullIDPath of the first item in the
                // enclosing RalraDorTree.
                j.Add("ContainerIDPath", ((RalraDorControl)tp.Items[0]).FullIDPath);
                if (!string.IsNullOrWhiteSpace(this.CreateLayoutMethodName)) {
                    j.Add("CreateLayoutMethodName", this.CreateLayoutMethodName);
                }


                // Stores ClassLibrary relative to dv.ClassLib and relative to its Visual Studio
                // project file, with backslashes. Example: D:\work\Main.dtovx and
                // D:\work\Lib\A.dtovx give Lib\A.dtovx. Uri escaping such as %20 is undone by
                // FromJSON with Uri.UnescapeDataString.
                if (!string.IsNullOrWhiteSpace(this.ClassLibrary)) {
                    Uri cl = new Uri(this.ClassLibrary);
                    Uri cln = null;
                    RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);
                    if (dv != null) {
                        cln = new Uri(dv.ClassLib);
                        this.ClassLibraryRelative = cln.MakeRelative(cl).Replace("/", "\\");
                        j.Add("ClassLibraryRelative", this.ClassLibraryRelative);
                    }
                    // The DTE is fetched from the global service only when the caller did not pass
                    // one.
                    if (dte == null) dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
                    EnvDTE.ProjectItem pi = dte.Solution.FindProjectItem(this.ClassLibrary);
                    if (pi != null)
                        if (pi.ContainingProject != null)
                            if (!string.IsNullOrWhiteSpace(pi.ContainingProject.FullName)) {
                                cln = new Uri(pi.ContainingProject.FullName);
                                this.ClassLibraryProjectRelative = cln.MakeRelative(cl).Replace("/", "\\");
                                j.Add("ClassLibraryProjectRelative", this.ClassLibraryProjectRelative);
                            }
                }

            }
            else {
                // Non-Added items write the CID path of their container; member items also write
                // MemberOf, MemberName and FullMemberPath.
                j.Add("ContainerIDPath", this.ContainerIDPath);
                if (RalraDor.IsGuidEmpty(this.ClassID) && !string.IsNullOrWhiteSpace(this.MemberOf)) {
                    j.Add("MemberOf", this.MemberOf);
                    j.Add("MemberName", this.ControlName);
                    j.Add("FullMemberPath", this.FullMemberPath);
                }
            }
            // Blank init code fields are left out; FromJSON reads a missing field as an empty
            // string.
            if (!string.IsNullOrWhiteSpace(this.InitCodeUsing)) j.Add("InitCodeUsing", this.InitCodeUsing);
            if (!string.IsNullOrWhiteSpace(this.InitCodeAssemblies)) j.Add("InitCodeAssemblies", this.InitCodeAssemblies);
            if (!string.IsNullOrWhiteSpace(this.InitCode)) j.Add("InitCode", this.InitCode);

            j.Add("Parent_IDPath", this.Parent_IDPath);
            j.Add("Previous_IDPath", this.Previous_IDPath);

            // Special names have custom encodings, and a special name whose check fails is skipped
            // by continue without writing anything. All other names are read by reflection and
            // encoded by property type.
            if (this.PropertiesChanged != null) {
                if (this.PropertiesChanged.Count > 0) {
                    JObject props = new JObject();
                    var tpp = Control.GetType();
                    foreach (string p in PropertiesChanged) {
                        switch (p) {
                            // Grid attached properties are written whatever the parent is, as
                            // plain integers.
                            case "Grid.Column":
                                props.Add(p, Grid.GetColumn(Control));
                                break;
                            case "Grid.ColumnSpan":
                                props.Add(p, Grid.GetColumnSpan(Control));
                                break;
                            case "Grid.Row":
                                props.Add(p, Grid.GetRow(Control));
                                break;
                            case "Grid.RowSpan":
                                props.Add(p, Grid.GetRowSpan(Control));
                                break;
                            // Only untagged definitions count here; type is 1 for Pixel, 2 for
                            // Star and 0 otherwise. Example: a 2* column is written as {type:2,
                            // value:2}.
                            case "ColumnDefinitions":
                                if (!(Control is Grid)) continue;
                                var gc = (Control as Grid);
                                JArray ctlcl = new JArray();
                                foreach (var cl in gc.ColumnDefinitions.Where(w => w.Tag == null))
                                {
                                    JObject op = new JObject();
                                    op.Add("type", (cl.Width.GridUnitType == GridUnitType.Pixel ? 1 : cl.Width.GridUnitType == GridUnitType.Star ? 2 : 0));
                                    op.Add("value", cl.Width.Value);
                                    ctlcl.Add(op);
                                }
                                props.Add(p, ctlcl);
                                break;
                            // Only definitions tagged "added" are written; _ReadProperty tags them
                            // again when it appends them.
                            case "ColumnDefinitionsAdd":
                                if (!(Control is Grid)) continue;
                                var gca = (Control as Grid);
                                JArray ctlca = new JArray();
                                foreach (var cl in gca.ColumnDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"))
                                {
                                    JObject op = new JObject();
                                    op.Add("type", (cl.Width.GridUnitType == GridUnitType.Pixel ? 1 : cl.Width.GridUnitType == GridUnitType.Star ? 2 : 0));
                                    op.Add("value", cl.Width.Value);
                                    ctlca.Add(op);
                                }
                                props.Add(p, ctlca);
                                break;
                            case "RowDefinitions":
                                if (!(Control is Grid)) continue;
                                var gr = (Control as Grid);
                                JArray ctlrl = new JArray();
                                foreach (var cl in gr.RowDefinitions.Where(w => w.Tag == null))
                                {
                                    JObject op = new JObject();
                                    op.Add("type", (cl.Height.GridUnitType == GridUnitType.Pixel ? 1 : cl.Height.GridUnitType == GridUnitType.Star ? 2 : 0));
                                    op.Add("value", cl.Height.Value);
                                    ctlrl.Add(op);
                                }
                                props.Add(p, ctlrl);
                                break;
                            case "RowDefinitionsAdd":
                                if (!(Control is Grid)) continue;
                                var gra = (Control as Grid);
                                JArray ctlra = new JArray();
                                foreach (var cl in gra.RowDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"))
                                {
                                    JObject op = new JObject();
                                    op.Add("type", (cl.Height.GridUnitType == GridUnitType.Pixel ? 1 : cl.Height.GridUnitType == GridUnitType.Star ? 2 : 0));
                                    op.Add("value", cl.Height.Value);
                                    ctlra.Add(op);
                                }
                                props.Add(p, ctlra);
                                break;
                            // Only BitmapImage sources with a UriSource are written, as an
                            // absolute URI string.
                            case "ImageSource":
                                if (!(Control is Image)) continue;
                                if (!(((Image)Control).Source is BitmapImage)) continue;
                                if ((((BitmapImage)((Image)Control).Source).UriSource == null)) continue;
                                props.Add(p, ((BitmapImage)((Image)Control).Source).UriSource.AbsoluteUri);
                                break;
                            // The font entries use reflection, so any control type with matching
                            // properties works. Each is stored in a simpler form: family name,
                            // bold flag, italic flag, and underline-equals-Underline flag.
                            case "FontName":
                                PropertyInfo pif = tpp.GetProperty("FontFamily");
                                if (pif == null) continue;
                                props.Add(p, ((FontFamily)pif.GetValue(Control)).Source);
                                break;
                            case "FontBold":
                                PropertyInfo pib = tpp.GetProperty("FontWeight");
                                if (pib == null) continue;
                                props.Add(p, (FontWeight)pib.GetValue(Control) == FontWeights.Bold);
                                break;
                            case "FontItalic":
                                PropertyInfo pii = tpp.GetProperty("FontStyle");
                                if (pii == null) continue;
                                props.Add(p, (FontStyle)pii.GetValue(Control) == FontStyles.Italic);
                                break;
                            case "FontUnderline":
                                PropertyInfo piu = tpp.GetProperty("TextDecorations");
                                if (piu == null) continue;
                                props.Add(p, (TextDecorationCollection)piu.GetValue(Control) == TextDecorations.Underline);
                                break;
                            // Only Collapsed counts as invisible; Hidden is written as false.
                            case "Invisible":
                                props.Add(p, Control.Visibility == Visibility.Collapsed);
                                break;
                            case "Enabled":
                                props.Add(p, Control.IsEnabled);
                                break;

                            // Written from the live VisualTreeLocation getter; _ReadProperty
                            // stores it in vtl_fromjson to apply later.
                            case "VisualTreeLocation":
                                JObject jvtl = new JObject();
                                var vtl = VisualTreeLocation;
                                jvtl.Add("parent_idpath", vtl.parent_idpath);
                                jvtl.Add("previous_idpath", vtl.previous_idpath);
                                jvtl.Add("parent_name", vtl.parent_name);
                                jvtl.Add("previous_name", vtl.previous_name);
                                jvtl.Add("parent", vtl.parent);
                                jvtl.Add("previous", vtl.previous);
                                props.Add("VisualTreeLocation", jvtl);
                                break;
                            // Only string content is written; element or other object content is
                            // skipped.
                            case "Content":
                                if (!(Control is ContentControl)) continue;
                                if (!(((ContentControl)Control).Content is string)) continue;
                                props.Add(p, new JValue((string)((ContentControl)Control).Content));

                                break;
                            // Written only when the effect is a DropShadowEffect, as depth,
                            // direction, blur radius and ARGB channels.
                            case "Shadow":
                                {
                                    if (this.Control.Effect is DropShadowEffect) {
                                        var eff = ((DropShadowEffect)this.Control.Effect);
                                        JObject jo = new JObject();
                                        jo.Add("Depth", eff.ShadowDepth);
                                        jo.Add("Direction", eff.Direction);
                                        jo.Add("BRadius", eff.BlurRadius);
                                        jo.Add("a", eff.Color.A);
                                        jo.Add("r", eff.Color.R);
                                        jo.Add("g", eff.Color.G);
                                        jo.Add("b", eff.Color.B);

                                        props.Add("Shadow", jo);
                                    }
                                    break;
                                }
                            default:
                                {
                                    // A name with no matching public property is written nowhere.
                                    PropertyInfo pi = tpp.GetProperty(p);
                                    if (pi != null) {
                                        object val = pi.GetValue(Control);
                                        // Brushes go through DTOBrushes.ToJSON.
                                        if (pi.PropertyType == typeof(Brush) || pi.PropertyType.IsSubclassOf(typeof(Brush))) {
                                            props.Add(p, DTOBrushes.ToJSON(new DTOBrush((Brush)val), p));

                                        }
                                        else if (pi.PropertyType == typeof(Thickness) || pi.PropertyType.IsSubclassOf(typeof(Thickness))) {
                                            // Thicknesses are written as Left/Top/Right/Bottom.
                                            if (val == null) val = new Thickness(0);
                                            JObject vl = new JObject();
                                            vl.Add("Left", ((Thickness)val).Left);
                                            vl.Add("Top", ((Thickness)val).Top);
                                            vl.Add("Right", ((Thickness)val).Right);
                                            vl.Add("Bottom", ((Thickness)val).Bottom);
                                            props.Add(p, vl);

                                        }
                                        else if (pi.PropertyType == typeof(System.Windows.HorizontalAlignment))
                                            props.Add(p, new JValue((int)new DTOTreePanel.HAlignmentToIntConverter().Convert(val, typeof(int), null, System.Globalization.CultureInfo.CurrentCulture)));
                                        else if (pi.PropertyType == typeof(System.Windows.VerticalAlignment))
                                            props.Add(p, new JValue((int)new DTOTreePanel.VAlignmentToIntConverter().Convert(val, typeof(int), null, System.Globalization.CultureInfo.CurrentCulture)));
                                        else if (pi.PropertyType == typeof(System.Windows.Controls.Orientation))
                                            props.Add(p, new JValue((int)new DTOTreePanel.OrientationToIntConverter().Convert(val, typeof(int), null, System.Globalization.CultureInfo.CurrentCulture)));

                                        else if (pi.PropertyType.IsEnum) {
                                            // Other enums are written with the type name, the
                                            // value and a readable svalue. Example:
                                            // Stretch.Uniform gives svalue
                                            // "System.Windows.Media.Stretch.Uniform".
                                            JObject jo = new JObject();
                                            jo.Add("type", pi.PropertyType.FullName);
                                            jo.Add("value", new JValue(val));
                                            jo.Add("svalue", pi.PropertyType.FullName.Split(',')[0] + "." + val.ToString());
                                            props.Add(p, jo);

                                        }
                                        else if (pi.PropertyType == typeof(double) || pi.PropertyType == typeof(double?)) {
                                            // NaN and infinite doubles become the marker strings
                                            // "^^^double.NaN" and "^^^double.Infinity", which
                                            // _ReadProperty turns back into doubles.
                                            if (val != null) {
                                                if (double.IsNaN((double)val) || double.IsInfinity((double)val)) {
                                                    if (double.IsNaN((double)val)) { props.Add(p, new JValue("^^^double.NaN")); }
                                                    else props.Add(p, new JValue("^^^double.Infinity"));
                                                    continue;
                                                }
                                            }
                                            props.Add(p, new JValue(val));
                                        }
                                        else props.Add(p, new JValue(val));

                                    }

                                    break;
                                }
                        }
                    }
                    j.Add("Properties", props);

                }
            }

            // Each child is keyed by its UID and carries ChildOrder.
            if (this.Items.Count > 0) {
                JObject kids = new JObject();
                int ord = 0;
                foreach (RalraDorControl it in this.Items) {
                    JObject ji = it.ToJSON(dte);
                    if (ji != null) {
                        ji.Add("ChildOrder", ord);
                        kids.Add(it.UID.ToString(), ji);
                    }
                    // The counter also advances for a child that returned null, so ChildOrder
                    // stays equal to the item's index in Items.
                    ord++;
                }
                j.Add("ChildrenControls", kids);
            }

            return j;
        }

        /// <summary>
        /// Puts child's element into parent's element and child into parent's items. Panel and
        /// ItemsControl insert at order when it is valid for both lists, otherwise they append.
        /// Decorator and ContentControl replace their single child. Other parent types get nothing
        /// attached. The dispatcher wait at the end lets layout catch up.
        /// </summary>
        public static void AddChild(RalraDorControl parent, RalraDorControl child, int order = -1) {
            if (parent.Control is Panel) {
                // Example: order 2 with two existing children fails order < Count and appends;
                // order -1 also appends.
                if (order >= 0 && order < ((Panel)(parent.Control)).Children.Count && parent.Items.Count > order) {
                    ((Panel)(parent.Control)).Children.Insert(order, child.Control);
                    parent.Items.Insert(order, child);
                }
                else {
                    ((Panel)(parent.Control)).Children.Add(child.Control);
                    parent.Items.Add(child);
                }
            }
            else if (parent.Control is ItemsControl) {
                if (order >= 0 && order < ((ItemsControl)(parent.Control)).Items.Count && parent.Items.Count > order) {
                    ((ItemsControl)(parent.Control)).Items.Insert(order, child.Control);
                    parent.Items.Insert(order, child);
                }
                else {
                    ((ItemsControl)(parent.Control)).Items.Add(child.Control);
                    parent.Items.Add(child);
                }
            }
            else if (parent.Control is Decorator) {
                ((parent.Control as Decorator)).Child = child.Control;
                parent.Items.Add(child);
            }
            else if (parent.Control is ContentControl) {
                ((parent.Control as ContentControl)).Content = child.Control;
                parent.Items.Add(child);
            }
            try {
                parent.Control.Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.ContextIdle, null);
            }
            catch (Exception exi) { MessageBox.Show(RalraDor.GetExceptionMessage(exi)); }
        }

        /// <summary>
        /// One deferred FromJSON call, queued when the item's owner or existing counterpart is not
        /// in the tree yet. It is retried with late=true once it can be resolved.
        /// </summary>
        public class LOAD_LATE {
            public string idpath { get; set; }
            public Guid id { get; set; }
            public string memberof { get; set; }
            public string membername { get; set; }
            public RalraDorControl parent { get; set; }
            public JObject J { get; set; }
        }

        /// <summary>
        /// Rebuilds one item from JSON under parent and recurses into its children. Non-Added
        /// entries are matched to existing inherited items or extracted members. Added entries are
        /// created from a WPF type or instantiated from a library class file. Entries whose target
        /// is not there yet are queued in load_late and retried at the end of every call. Returns
        /// null when the entry is invalid, deferred or could not be built.
        /// </summary>
        public static RalraDorControl FromJSON(JObject J, ItemsControl parent, Dictionary<string, JObject> libscache = null, bool inherit = false, EnvDTE.DTE dte = null, List<LOAD_LATE> load_late = null, int pord = -1, bool late = false) {

            // ID and Added are required; a missing one is reported and the entry skipped.
            Guid? ID = RalraDor.GetJGuid(J, "ID");
            if (ID == null || RalraDor.IsGuidEmpty(ID)) {
                RalraDor.ShowJObjectError(J, "ID not found in JSON");
                return null;
            }
            bool? Added = RalraDor.GetJBool(J, "Added");
            if (Added == null) {
                RalraDor.ShowJObjectError(J, "Added not found in JSON");
                return null;
            }
            string Path = RalraDor.GetJString(J, "Path");
            ItemsControl crt = parent;
            RalraDor dv = RalraDor.GetParentOfType<RalraDor>(crt);
            string IDPath = RalraDor.GetJString(J, "FullIDPath") ?? "";
            string memberOf = RalraDor.GetJString(J, "MemberOf") ?? "";
            string memberName = RalraDor.GetJString(J, "MemberName") ?? "";

            RalraDorControl exs = null;
            // The queue is created once and then passed to every recursive call, so all levels
            // share it.
            if (load_late == null) load_late = new List<LOAD_LATE> { };

            if (!Added.GetValueOrDefault(false)) {
                exs = null;
                // A member entry needs its owner, found by MemberOf; if the owner is missing the
                // entry is queued once (deduplicated by id, names and parent) and null is
                // returned.
                if (!string.IsNullOrWhiteSpace(memberOf) && !string.IsNullOrWhiteSpace(memberName)) {
                    var mmo = dv.TreePanel.FindItemByIdPath(memberOf);
                    if (mmo == null) {
                        if (!load_late.Any(w => w.id == ID.Value && w.memberof == memberOf && w.membername == memberName && w.parent == (RalraDorControl)parent))
                            load_late.Add(new LOAD_LATE { memberof = memberOf, membername = memberName, id = ID.Value, parent = (RalraDorControl)parent, J = J });
                        return null;
                    }
                    Type tt = mmo.Control.GetType();
                    FrameworkElement lm = null;
                    // The member is looked up first as a dependency property, then as a public CLR
                    // property, then as a public field, and in each case the value must be a
                    // FrameworkElement.
                    foreach (System.ComponentModel.PropertyDescriptor item in TypeDescriptor.GetProperties(mmo.Control, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) })) {
                        if (item.Name == memberName && item.PropertyType.IsSubclassOf(typeof(FrameworkElement)))
                        {
                            var dp = DependencyPropertyDescriptor.FromProperty(item);
                            if (dp == null) break;
                            lm = (FrameworkElement)dp.GetValue(mmo.Control);
                            break;
                        }
                    }

                    if (lm == null) {
                        var mpp = tt.GetProperty(memberName);
                        if (mpp != null)
                            if (mpp.PropertyType.IsSubclassOf(typeof(FrameworkElement))) {
                                lm = (FrameworkElement)mpp.GetValue(mmo.Control);
                            }
                    }
                    if (lm == null) {
                        FieldInfo fi = mmo.Control.GetType().GetField(memberName);
                        if (fi != null) {
                            if (fi.FieldType.IsSubclassOf(typeof(FrameworkElement))) {
                                lm = (FrameworkElement)fi.GetValue(mmo.Control);
                            }
                        }
                    }
                    if (lm == null) {
                        MessageBox.Show("Unable to locate member " + memberName + " of " + mmo.NamesPath);
                        return null;
                    }
                    // If an item with this ID already exists as a top-level id path, the entry is
                    // skipped.
                    Guid pid = (Guid)ID;
                    string IDPathh = pid.ToString();
                    var exx = dv.TreePanel.FindItemByIdPath(IDPathh);
                    if (exx != null) return null;//Because it can be moved from/in another parent and it would exist twice

                    // The extracted member gets the stored ID as CID and as its FullIDPath,
                    // matching how ExtractMember sets it.
                    exs = new RalraDorControl(lm, null, "", "", memberName) { Added = false, MemberOf = memberOf, CID = (Guid)ID, FullIDPath = ((Guid)ID).ToString() };
                    // ChildOrder beyond the current count, or missing, appends.
                    int? order = RalraDor.GetJInt(J, "ChildOrder");
                    int ord = order ?? -1;
                    if (ord < 0 || parent.Items.Count <= ord)
                        parent.Items.Add(exs);

                    else
                        parent.Items.Insert(ord, exs);

                }
                else {
                    // Non-Added entries reuse the item the base class already created. It is
                    // looked up by FullIDPath among parent's items, then with the parent's
                    // FullIDPath prefixed. A blank FullIDPath means the parent itself, which is
                    // the root of the class being rebuilt.
                    if (!string.IsNullOrWhiteSpace(IDPath)) {
                        if (parent == null)
                            exs = dv.TreePanel.FindItemByIdPath(IDPath);
                        else
                            exs = DTOTreePanel._FindItemByIdPath(parent.Items, IDPath);
                        if (exs == null && parent != null)
                            if (parent is RalraDorControl) exs = DTOTreePanel._FindItemByIdPath(parent.Items, ((RalraDorControl)parent).FullIDPath + "." + IDPath);

                    }
                    else
                        exs = (RalraDorControl)parent;
                    // On a retry the search also climbs through RalraDorControl ancestors of
                    // parent.
                    if (exs == null && late) {
                        if (parent != null) {
                            DependencyObject prt = parent.Parent;
                            while (prt is RalraDorControl) {
                                exs = DTOTreePanel._FindItemByIdPath(((RalraDorControl)prt).Items, IDPath);
                                if (exs != null) break;
                                prt = ((RalraDorControl)prt).Parent;
                            }
                        }
                        else
                            exs = dv.TreePanel.FindItemByIdPath(IDPath);

                    }
                    // A still-missing target under a RalraDorControl is queued and the entry
                    // skipped for now.
                    if (exs == null && parent is RalraDorControl) {
                        if (!load_late.Any(w => w.id == ID.Value && w.idpath == IDPath && w.parent == (RalraDorControl)parent))
                            load_late.Add(new LOAD_LATE { idpath = IDPath, id = ID.Value, parent = (RalraDorControl)parent, J = J });
                        return null;
                    }
                        
                }
            }

            // crt follows the CID segments of Path down from parent. At the first missing segment
            // it jumps to the item named by Parent_IDPath, or failing that Parent_ID, and stops
            // walking.
            if (!string.IsNullOrWhiteSpace(Path)) {
                string[] pths = Path.Split('.');
                foreach (string p in pths) {
                    bool found = false;
                    foreach (RalraDorControl i in crt.Items) {
                        if (i.CID.ToString() == p) {
                            crt = i;
                            found = true;
                            break;
                        }
                    }
                    if (!found) {
                        string prth= RalraDor.GetJString(J, "Parent_IDPath");
                        if (!string.IsNullOrWhiteSpace(prth)) {
                            RalraDorControl exs1 = dv.TreePanel.FindItemByIdPath(prth);
                            if (exs1 == null)
                                break;
                            else {
                                crt = exs1;
                                break;
                            }
                        } else {
                            Guid? prth1 = RalraDor.GetJGuid(J, "Parent_ID");
                            if (prth1 == null) break;
                            else {
                                var exs1 = dv.TreePanel.FindItemById((Guid)prth1);
                                if (exs1 == null)
                                    break;
                                else {
                                    crt = exs1;
                                    break;
                                }
                            }
                        }
                        
                    }
                }
            }

            RalraDorControl exsc = null;
            if (Added == true) {
                // Added entries need WPFClass, WPFClassFullName and Name; a missing one is
                // reported and the entry skipped.
                string WPFClass = RalraDor.GetJString(J, "WPFClass");
                if (String.IsNullOrWhiteSpace(WPFClass)) {
                    RalraDor.ShowJObjectError(J, "WPF Class not found in JSON");
                    return null;
                }
                string WPFClassAssemblyName = RalraDor.GetJString(J, "WPFClassAssemblyName");
                string WPFClassAssembly = RalraDor.GetJString(J, "WPFClassAssembly");
                string WPFClassAssemblyFile = RalraDor.GetJString(J, "WPFClassAssemblyFile");
                string WPFClassFullName = RalraDor.GetJString(J, "WPFClassFullName");
                if (string.IsNullOrWhiteSpace(WPFClassFullName)) {
                    RalraDor.ShowJObjectError(J, "WPF Class Full Name not found");
                    return null;
                }
                string Name = RalraDor.GetJString(J, "Name");
                if (String.IsNullOrWhiteSpace(Name)) {
                    RalraDor.ShowJObjectError(J, "Class Name not found. ID " + ID.ToString());
                    return null;
                }
                Guid? ClassID = RalraDor.GetJGuid(J, "ClassID");
                string Class = RalraDor.GetJString(J, "Class");
                string ClassLibrary = RalraDor.GetJString(J, "ClassLibrary");
                int? ord = RalraDor.GetJInt(J, "ChildOrder");
                // An empty ClassID means a plain type. The element is built by the type-name
                // constructor, gets the stored ID, and is attached under crt. At the root (crt is
                // the RalraDorTree) it goes into the preview area instead and keeps an empty
                // FullIDPath.
                if (RalraDor.IsGuidEmpty(ClassID)) {
                    if (dte == null) dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
                    if (dv == null) dv = RalraDor.GetParentOfType<RalraDor>(crt);
                    exsc = new RalraDorControl(WPFClass, WPFClassFullName, Name, WPFClassAssemblyName, WPFClassAssembly, WPFClassAssemblyFile, dte, dv) { Added = true };
                    if (exsc == null || exsc.Control == null) return null;
                    exsc.CID = (Guid)ID;
                    exsc.FullIDPath = (!(crt is RalraDorTree) ? (exsc.CID).ToString() : "");
                    exsc.ControlName = Name;
                    exsc.WPFClassToGenerate = RalraDor.GetJString(J, "WPFClassToGenerate");
                    exsc.Container = RalraDor.GetJGuid(J, "Container");
                    exsc.AddPathToName = RalraDor.GetJBool(J, "AddPathToName").GetValueOrDefault();
                    exsc.NameSpaceAlias = RalraDor.GetJString(J, "NameSpaceAlias") ?? "";
                    if (crt is RalraDorControl) {
                        RalraDorControl.AddChild((RalraDorControl)crt, exsc, pord);
                        exsc.AddedParent = ((RalraDorControl)crt).CID;

                    }
                    else {
                        ((RalraDorTree)crt).Items.Add(exsc);
                        if (dv == null) dv = RalraDor.GetParentOfType<RalraDor>(crt);
                        dv.Preview.Area.Children.Add(exsc.Control);
                    }

                    // A stored layout method name overrides the default only when non-blank.
                    string createLayoutMethodName = RalraDor.GetJString(J, "CreateLayoutMethodName");
                    if (!string.IsNullOrWhiteSpace(createLayoutMethodName))
                        exsc.CreateLayoutMethodName = createLayoutMethodName;
                }
                else {
                    // A library class reference: the loop finds the library file, reads it and
                    // looks the class up. If the class is missing, ClassLibrary is cleared, so the
                    // next pass goes straight to the file dialog. Cancelling the dialog returns
                    // null.
                    string ClassLibraryRelative = RalraDor.GetJString(J, "ClassLibraryRelative");
                    string ClassLibraryProjectRelative = RalraDor.GetJString(J, "ClassLibraryProjectRelative");
                    JObject bc = null;
                    while (bc == null) {
                        // A missing file is looked for relative to dv.ClassLib, then relative to
                        // its project, then by file name in each of RalraDor.LocateFolders.
                        if (!string.IsNullOrWhiteSpace(ClassLibrary) && !System.IO.File.Exists(ClassLibrary)) {
                            if (!string.IsNullOrWhiteSpace(ClassLibraryRelative)) {
                                if (dv == null)
                                    dv = RalraDor.GetParentOfType<RalraDor>(crt);
                                string relpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dv.ClassLib), Uri.UnescapeDataString(ClassLibraryRelative));
                                if (System.IO.File.Exists(relpath)) ClassLibrary = relpath;
                            }
                            if (!string.IsNullOrWhiteSpace(ClassLibrary) && !System.IO.File.Exists(ClassLibrary))
                                if (!string.IsNullOrWhiteSpace(ClassLibraryProjectRelative)) {
                                    if (dte == null) dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
                                    EnvDTE.ProjectItem pi = dte.Solution.FindProjectItem(ClassLibrary);
                                    if (pi != null)
                                        if (pi.ContainingProject != null)
                                            if (!string.IsNullOrWhiteSpace(pi.ContainingProject.FullName)) {
                                                string relpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pi.ContainingProject.FullName), Uri.UnescapeDataString(ClassLibraryProjectRelative));
                                                if (System.IO.File.Exists(relpath)) ClassLibrary = relpath;
                                            }
                                }
                            if (!string.IsNullOrWhiteSpace(ClassLibrary) && !System.IO.File.Exists(ClassLibrary))
                                if (RalraDor.LocateFolders != null) {
                                    string nm = System.IO.Path.GetFileName(ClassLibrary);
                                    foreach (string lf in RalraDor.LocateFolders) {
                                        string rpth = System.IO.Path.Combine(lf, nm);
                                        if (System.IO.File.Exists(rpth)) {
                                            ClassLibrary = rpth;
                                            break;
                                        }
                                    }
                                }
                        }
                        // Still missing: the user picks a file, whose folder is added to
                        // LocateFolders for later lookups; a blank ClassLibrary skips the
                        // not-found message.
                        if (string.IsNullOrWhiteSpace(ClassLibrary) || !System.IO.File.Exists(ClassLibrary)) {
                            if (!string.IsNullOrWhiteSpace(ClassLibrary))
                                MessageBox.Show("NorveLia Visual class library " + ClassLibrary + " not found!");
                            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog();
                            op.Filter = "NorveLia Class Lib Files (.dtovx)|*.dtovx|All Files (*.*)|*.*";
                            op.Title = "Select NorveLia visual class library file";
                            op.FilterIndex = 1;
                            op.Multiselect = false;
                            if (!string.IsNullOrWhiteSpace(ClassLibrary))
                                op.InitialDirectory = System.IO.Path.GetDirectoryName(ClassLibrary);
                            bool? rz = op.ShowDialog();
                            if (rz != true) return null;
                            ClassLibrary = op.FileName;
                            if (RalraDor.LocateFolders != null && !RalraDor.LocateFolders.Contains(System.IO.Path.GetDirectoryName(ClassLibrary)))
                                RalraDor.LocateFolders.Add(System.IO.Path.GetDirectoryName(ClassLibrary));
                        }
                        // Parsed libraries are cached per path when a cache is passed in.
                        var lbj = (libscache != null && (libscache.ContainsKey(ClassLibrary)) ? libscache[ClassLibrary] : null);
                        if (lbj == null)
                            lbj = RalraDor.ReadLib(ClassLibrary);
                        if (lbj == null) return null;
                        if (libscache != null) {
                            if (!libscache.ContainsKey(ClassLibrary)) libscache.Add(ClassLibrary, lbj);
                        }
                        bc = RalraDor.GetLibClass(lbj, (Guid)ClassID, ClassLibrary);
                        if (bc == null)
                            ClassLibrary = "";
                    }
                    // The class's RootControl is rebuilt first, through a recursive call that
                    // creates its whole subtree.
                    var bcch = bc["RootControl"];
                    if (bcch == null || !(bcch is JObject)) {
                        MessageBox.Show("\"RootControl\" property missing for class " + ((Guid)ClassID).ToString());
                        return null;
                    }

                    exsc = RalraDorControl.FromJSON((JObject)bcch, crt, libscache, inherit, dte, load_late, -1, false);
                    if (exsc == null) return null;
                    exsc.ClassLibraryProjectRelative = ClassLibraryProjectRelative;
                    exsc.ClassLibraryRelative = ClassLibraryRelative;

                    // The rebuilt root then takes this entry's identity (ID, name, class details)
                    // in place of the one stored in the library.
                    exsc.Added = true;
                    Guid cid = exsc.CID;
                    exsc.CID = (Guid)ID;
                    exsc.FullIDPath = (!(crt is RalraDorTree) ? (exsc.CID).ToString() : "");
                    exsc.ControlName = Name;
                    exsc.ClassID = ClassID;
                    exsc.Class = Class;
                    exsc.ClassLibrary = ClassLibrary;

                    // Added is true here, so the status icon is Inserted.png.
                    exsc.StatusImage.Source = new BitmapImage(new Uri((!exsc.Added ? "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Inherited.png" : "pack://application:,,,/" + RalraDor.asmnm + ";component/Resources/Inserted.png"), UriKind.Absolute));
                    RenderOptions.SetBitmapScalingMode(exsc.StatusImage, BitmapScalingMode.NearestNeighbor);

                    exsc.Container = RalraDor.GetJGuid(J, "Container");
                    exsc.AddPathToName = RalraDor.GetJBool(J, "AddPathToName").GetValueOrDefault();
                    exsc.NameSpaceAlias = RalraDor.GetJString(J, "NameSpaceAlias") ?? "";

                    // The root's descendants become inherited before this entry's own properties
                    // are read, so their later changes count as derived edits.
                    exsc.SetChildNotAdded(inherit, ClassLibrary, Class, ClassID.Value);

                    // The root's own library values are snapshotted like its children's, then
                    // cleared from PropertiesChanged.
                    foreach (string prop in exsc.PropertiesChanged) {
                        exsc.PropertiesInherited.Insert(0, new InheritedProperty() {
                            name = prop,
                            value = exsc.GetPropVal(prop)
                        });
                    }
                    if (!exsc.PropertiesInherited.Any(w => w.name == "Height"))
                        exsc.PropertiesInherited.Insert(0, new InheritedProperty() {
                            name = "Height",
                            value = exsc.GetPropVal("Height")
                        });
                    if (!exsc.PropertiesInherited.Any(w => w.name == "MinHeight"))
                        exsc.PropertiesInherited.Insert(0, new InheritedProperty() {
                            name = "MinHeight",
                            value = exsc.GetPropVal("MinHeight")
                        });
                    if (!exsc.PropertiesInherited.Any(w => w.name == "Width"))
                        exsc.PropertiesInherited.Insert(0, new InheritedProperty() {
                            name = "Width",
                            value = exsc.GetPropVal("Width")
                        });
                    if (!exsc.PropertiesInherited.Any(w => w.name == "MinWidth"))
                        exsc.PropertiesInherited.Insert(0, new InheritedProperty() {
                            name = "MinWidth",
                            value = exsc.GetPropVal("MinWidth")
                        });
                    exsc.PropertiesChanged.Clear();

                    // Prefixes the children's id paths with the new root path.
                    DTOTreePanel._AddIdPath(exsc.Items, exsc.FullIDPath);
                }

            }
            else {
                // Non-Added entries continue with the existing item found above.
                exsc = exs;
            }
            if (J["FullName"] != null)
                exsc.fullName = RalraDor.GetJString(J, "FullName");
            // Metadata is replaced, not merged; only each entry's value part is restored.
            exsc.PropertiesMetaData = new Dictionary<string, object> { };
            if (J["PropertiesMetaData"] != null) {
                JToken pmdt = J["PropertiesMetaData"];
                if (pmdt is JObject) {
                    foreach (var kpmd in ((JObject)pmdt).Properties()) {
                        if (kpmd.Value is JObject) {
                            JToken v = ((JObject)kpmd.Value)["value"];
                            if (v is JValue) {
                                exsc.PropertiesMetaData[kpmd.Name] = ((JValue)v).Value;
                            }
                        }
                    }
                }
            }

            // Applying properties also adds their names to PropertiesChanged, so they are saved
            // again.
            JObject jc = (JObject)J["Properties"];
            exsc.ReadJProperties(jc, exsc.controlName);

            // Children of an Added item go under it. Children of a non-Added item are resolved
            // against the same parent, since their paths already point into that subtree.
            jc = (JObject)J["ChildrenControls"];
            exsc.IsExpanded = true;
            if (jc != null) {
                foreach (JProperty pp in jc.Properties()) {
                    if (pp.Value is JObject) {
                        RalraDorControl.FromJSON((JObject)pp.Value, (bool)Added ? exsc : parent, libscache, inherit, dte, load_late);
                    }

                }
            }

            // Added Image elements are switched to high-quality scaling.
            if (exsc.Control is System.Windows.Controls.Image && (Added == true)) {
                RenderOptions.SetBitmapScalingMode((System.Windows.Controls.Image)exsc.Control, System.Windows.Media.BitmapScalingMode.HighQuality);
            }

            // The using and assembly lists are set before InitCode, because the InitCode setter
            // reads them when it runs a non-blank snippet.
            exsc.InitCodeUsing = RalraDor.GetJString(J, "InitCodeUsing") ?? "";
            exsc.InitCodeAssemblies = RalraDor.GetJString(J, "InitCodeAssemblies") ?? "";
            exsc.InitCode = RalraDor.GetJString(J, "InitCode") ?? "";
            // Retries queued entries whose owner or target now exists. A snapshot is iterated, and
            // Contains is checked because nested calls may already have handled an entry.
            if (load_late != null) {
                if (dv == null) dv = RalraDor.GetParentOfType<RalraDor>(crt);
                foreach (var ll in load_late.ToList()) {
                    if (load_late.Contains(ll)) {
                        if (!string.IsNullOrWhiteSpace(ll.memberof))
                            if (dv.TreePanel.FindItemByIdPath(ll.memberof) != null) {
                                load_late.Remove(ll);
                                RalraDorControl.FromJSON(ll.J, ll.parent, libscache, inherit, dte, load_late, -1, true);
                            }

                        if (dv.TreePanel.FindItemByIdPath(ll.idpath) != null || dv.TreePanel.FindItemById(ll.id) != null) {
                            load_late.Remove(ll);
                            RalraDorControl.FromJSON(ll.J, ll.parent, libscache, inherit, dte, load_late, -1, true);
                        }
                    }
                }
            }

            // Applies stored VisualTreeLocations of non-Added descendants after the whole subtree
            // exists. Parent paths are resolved relative to this item's container via rootidpath,
            // and each applied location is cleared.
            if (dv == null) dv = RalraDor.GetParentOfType<RalraDor>(crt);
            List<RalraDorControl> its = new List<RalraDorControl>();
            _treeitems_to_list(its, exsc);
            foreach (var i in its.Where(w => !w.Added && w.vtl_fromjson != null))
            {
                // The inherited entry stores the item itself as its value.
                i.PropertiesInherited.Add(new RalraDorControl.InheritedProperty() { name = "VisualTreeLocation", value = i });
                i.vtl_fromjson.rootidpath = exsc.FullIDPathOfContainer;
                i.VisualTreeLocation = i.vtl_fromjson;
                i.vtl_fromjson = null;
            }

            return exsc;

        }
        /// <summary>
        /// Flattens the subtree in pre-order; every child item must be a RalraDorControl.
        /// </summary>
        static void _treeitems_to_list(List<RalraDorControl> ilist, ItemsControl item)
        {
            foreach (ItemsControl it in item.Items)
            {
                ilist.Add((RalraDorControl)it);
                _treeitems_to_list(ilist, it);
            }
        }

        /// <summary>
        /// Properties are applied in name order, each in its own try, so one bad value reports a
        /// message and the rest still load. The order puts ColumnDefinitions before
        /// ColumnDefinitionsAdd (and RowDefinitions before RowDefinitionsAdd), so the clear happens
        /// before tagged definitions are appended.
        /// </summary>
        private void ReadJProperties(JObject j, string CName) {
            if (j != null) {
                foreach (JProperty jt in j.Properties().OrderBy(o => o.Name)) try { _ReadProperty(j, jt); } catch (Exception exi) {
                        MessageBox.Show("Unable to read property " + jt.Name + " of " + CName + "\r\n\r\n" + RalraDor.GetExceptionMessage(exi));
                    }
            }
        }
        /// <summary>
        /// Position record used by VisualTreeLocation; the string fields start empty, and
        /// rootidpath is only set by FromJSON.
        /// </summary>
        public class VISUALTREELOCATION {
            public Guid? parent { get; set; }
            public Guid? previous { get; set; }
            public string parent_idpath { get; set; } = "";
            public string previous_idpath { get; set; } = "";
            public string parent_name { get; set; } = "";
            public string previous_name { get; set; } = "";
            public string rootidpath { get; set; } = "";
        }

        /// <summary>
        /// Location read from JSON, waiting to be applied at the end of FromJSON.
        /// </summary>
        public VISUALTREELOCATION vtl_fromjson;


        /// <summary>
        /// Applies one stored property to Control. Special names mirror ToJSON's encodings; other
        /// names go through reflection on properties and then fields. The name is recorded in
        /// PropertiesChanged whatever happened.
        /// </summary>
        private void _ReadProperty(JObject j, JProperty jt) {
            switch (jt.Name) {
                // Grid positions accept 32- or 64-bit integers only; other values are ignored.
                case "Grid.Column":
                    if (jt.Value != null)
                        if (jt.Value is JValue)
                            if (((JValue)jt.Value).Value != null)
                                if (((JValue)jt.Value).Value is Int32 || ((JValue)jt.Value).Value is Int32? || ((JValue)jt.Value).Value is Int64 || ((JValue)jt.Value).Value is Int64?) {
                                    Grid.SetColumn(Control, Convert.ToInt32(((JValue)jt.Value).Value));
                                }
                    break;
                case "Grid.ColumnSpan":
                    if (jt.Value != null)
                        if (jt.Value is JValue)
                            if (((JValue)jt.Value).Value != null)
                                if (((JValue)jt.Value).Value is Int32 || ((JValue)jt.Value).Value is Int32? || ((JValue)jt.Value).Value is Int64 || ((JValue)jt.Value).Value is Int64?) {
                                    // Spans below 1 become 1, e.g. a stored 0 sets span 1.
                                    Grid.SetColumnSpan(Control, Convert.ToInt32(((JValue)jt.Value).Value) < 1 ? 1 : Convert.ToInt32(((JValue)jt.Value).Value));
                                }
                    break;
                case "Grid.Row":
                    if (jt.Value != null)
                        if (jt.Value is JValue)
                            if (((JValue)jt.Value).Value != null)
                                if (((JValue)jt.Value).Value is Int32 || ((JValue)jt.Value).Value is Int32? || ((JValue)jt.Value).Value is Int64 || ((JValue)jt.Value).Value is Int64?) {
                                    Grid.SetRow(Control, Convert.ToInt32(((JValue)jt.Value).Value));
                                }
                    break;
                case "Grid.RowSpan":
                    if (jt.Value != null)
                        if (jt.Value is JValue)
                            if (((JValue)jt.Value).Value != null)
                                if (((JValue)jt.Value).Value is Int32 || ((JValue)jt.Value).Value is Int32? || ((JValue)jt.Value).Value is Int64 || ((JValue)jt.Value).Value is Int64?) {
                                    Grid.SetRowSpan(Control, Convert.ToInt32(((JValue)jt.Value).Value) < 1 ? 1 : Convert.ToInt32(((JValue)jt.Value).Value));
                                }
                    break;

                // Replaces all column definitions. Type 1 gives Pixel, 2 gives Star, anything else
                // Auto, and a missing value becomes 100. Example: {type:2} gives a 100* column.
                case "ColumnDefinitions":

                    if (!(Control is Grid)) break;
                    if (jt.Value == null) break;
                    if (!(jt.Value is JArray)) break;
                    Grid gc = (Control as Grid);
                    JArray ja = (JArray)jt.Value;
                    gc.ColumnDefinitions.Clear();
                    foreach (JObject jo in ja) {
                        int? tp = RalraDor.GetJInt(jo, "type");
                        double? v = RalraDor.GetJDouble(jo, "value");
                        switch (tp) {
                            case 1:
                                gc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Pixel) });
                                break;
                            case 2:
                                gc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Star) });
                                break;
                            default:
                                gc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Auto) });
                                break;
                        }
                    }
                    break;

                // Appends definitions tagged "added" without clearing, so ToJSON can tell them
                // apart from untagged ones.
                case "ColumnDefinitionsAdd":

                    if (!(Control is Grid)) break;
                    if (jt.Value == null) break;
                    if (!(jt.Value is JArray)) break;
                    Grid ga = (Control as Grid);
                    foreach (JObject jo in ((JArray)jt.Value)) {
                        int? tp = RalraDor.GetJInt(jo, "type");
                        double? v = RalraDor.GetJDouble(jo, "value");
                        switch (tp) {
                            case 1:
                                ga.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Pixel), Tag = "added" });
                                break;
                            case 2:
                                ga.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Star), Tag = "added" });
                                break;
                            default:
                                ga.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength((double)(v == null ? 100 : v), GridUnitType.Auto), Tag = "added" });
                                break;
                        }

                    }
                    break;

                case "RowDefinitions":
                    if (!(Control is Grid)) break;
                    if (jt.Value == null) break;
                    if (!(jt.Value is JArray)) break;
                    Grid er = (Control as Grid);
                    JArray jar = (JArray)jt.Value;
                    er.RowDefinitions.Clear();
                    foreach (JObject jo in jar) {
                        int? tp = RalraDor.GetJInt(jo, "type");
                        double? v = RalraDor.GetJDouble(jo, "value");
                        switch (tp) {
                            case 1:
                                er.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Pixel) });
                                break;
                            case 2:
                                er.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Star) });
                                break;
                            default:
                                er.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Auto) });
                                break;
                        }
                    }
                    break;

                case "RowDefinitionsAdd":

                    if (!(Control is Grid)) break;
                    if (jt.Value == null) break;
                    if (!(jt.Value is JArray)) break;
                    Grid era = (Control as Grid);
                    foreach (JObject jo in ((JArray)jt.Value)) {
                        int? tp = RalraDor.GetJInt(jo, "type");
                        double? v = RalraDor.GetJDouble(jo, "value");
                        switch (tp) {
                            case 1:
                                era.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Pixel), Tag = "added" });
                                break;
                            case 2:
                                era.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Star), Tag = "added" });
                                break;
                            default:
                                era.RowDefinitions.Add(new RowDefinition() { Height = new GridLength((double)(v == null ? 100 : v), GridUnitType.Auto), Tag = "added" });
                                break;
                        }

                    }
                    break;
                // Needs an absolute URI string and an Image element.
                case "ImageSource":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    if (Control == null) break;
                    if (!(Control is Image)) break;
                    ((Image)Control).Source = new BitmapImage(new Uri(((JValue)jt.Value).Value<string>(), UriKind.Absolute));
                    break;

                // The font entries are only applied when the control has the matching property.
                case "FontName":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    PropertyInfo pft = Control.GetType().GetProperty("FontFamily");
                    if (pft == null) break;
                    pft.SetValue(Control, new FontFamily(((JValue)jt.Value).Value<string>()));
                    break;

                case "FontBold":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    PropertyInfo pfb = Control.GetType().GetProperty("FontWeight");
                    if (pfb == null) break;
                    pfb.SetValue(Control, ((JValue)jt.Value).Value<bool>() ? FontWeights.Bold : FontWeights.Normal);
                    break;

                case "FontItalic":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    PropertyInfo pfi = Control.GetType().GetProperty("FontStyle");
                    if (pfi == null) break;
                    pfi.SetValue(Control, ((JValue)jt.Value).Value<bool>() ? FontStyles.Italic : FontStyles.Normal);
                    break;

                case "FontUnderline":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    PropertyInfo pfu = Control.GetType().GetProperty("TextDecorations");
                    if (pfu == null) break;
                    // False clears the decorations (null) rather than setting an empty collection.
                    pfu.SetValue(Control, (((JValue)jt.Value).Value<bool>() ? TextDecorations.Underline : null));
                    break;

                // True collapses the element, false makes it Visible.
                case "Invisible":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    Control.Visibility = (((JValue)jt.Value).Value<bool>() ? Visibility.Collapsed : Visibility.Visible);
                    break;

                case "Enabled":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JValue)) break;
                    Control.IsEnabled = ((JValue)jt.Value).Value<bool>();
                    break;

                // Reuses an existing DropShadowEffect or creates one. Missing fields default to
                // depth 15, direction 315, blur 1 and channel 0, so a missing alpha gives a fully
                // transparent colour.
                case "Shadow":
                    if (jt.Value == null) break;
                    if (!(jt.Value is JObject)) break;
                    if (!(Control.Effect is DropShadowEffect)) Control.Effect = new DropShadowEffect();
                    DropShadowEffect eff = (DropShadowEffect)Control.Effect;
                    JObject jos = (JObject)jt.Value;
                    eff.ShadowDepth = RalraDor.GetJDouble(jos, "Depth") ?? 15;
                    eff.Direction = RalraDor.GetJDouble(jos, "Direction") ?? 315;
                    eff.BlurRadius = RalraDor.GetJDouble(jos, "BRadius") ?? 1;
                    byte a = (byte)(RalraDor.GetJInt(jos, "a") ?? 0);
                    byte r = (byte)(RalraDor.GetJInt(jos, "r") ?? 0);
                    byte g = (byte)(RalraDor.GetJInt(jos, "g") ?? 0);
                    byte b = (byte)(RalraDor.GetJInt(jos, "b") ?? 0);
                    eff.Color = Color.FromArgb(a, r, g, b);
                    break;

                // Only recorded here; moving the item needs the whole tree, so FromJSON applies it
                // after loading.
                case "VisualTreeLocation":
                    if (!(jt.Value is JObject)) break;
                    JObject vtl = (JObject)jt.Value;
                    vtl_fromjson = new VISUALTREELOCATION {
                        parent_idpath = RalraDor.GetJString(vtl, "parent_idpath"),
                        previous_idpath = RalraDor.GetJString(vtl, "previous_idpath"),
                        parent = RalraDor.GetJGuid(vtl, "parent"),
                        previous = RalraDor.GetJGuid(vtl, "previous"),
                        parent_name = RalraDor.GetJString(vtl, "parent_name"),
                        previous_name = RalraDor.GetJString(vtl, "previous_name"),
                    };
                    break;
                default:
                    {
                        // Brushes and Thicknesses need JSON objects, alignments and Orientation
                        // integers, and enums either {value} or a raw value. Doubles accept the
                        // NaN and Infinity markers. Other plain values are converted to the
                        // property type, or to its underlying type when nullable.
                        PropertyInfo pi = Control.GetType().GetProperty(jt.Name);
                        if (pi != null) {
                            if (pi.PropertyType == typeof(Brush) || pi.PropertyType.IsSubclassOf(typeof(Brush))) {
                                if (jt.Value is JObject) {
                                    DTOBrush dv = DTOBrushes.FromJSON((JObject)jt.Value);
                                    pi.SetValue(Control, dv.brush);
                                }
                            }
                            else if (pi.PropertyType == typeof(Thickness) || pi.PropertyType.IsSubclassOf(typeof(Thickness))) {
                                if (jt.Value is JObject) {
                                    pi.SetValue(Control, new Thickness((RalraDor.GetJDouble((JObject)jt.Value, "Left") ?? 0),
                                        (RalraDor.GetJDouble((JObject)jt.Value, "Top") ?? 0),
                                        (RalraDor.GetJDouble((JObject)jt.Value, "Right") ?? 0),
                                        (RalraDor.GetJDouble((JObject)jt.Value, "Bottom") ?? 0)));
                                }
                            }
                            else if (pi.PropertyType == typeof(System.Windows.HorizontalAlignment))
                                pi.SetValue(Control, new DTOTreePanel.HAlignmentToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.HorizontalAlignment), null, System.Globalization.CultureInfo.CurrentCulture));
                            else if (pi.PropertyType == typeof(System.Windows.VerticalAlignment))
                                pi.SetValue(Control, new DTOTreePanel.VAlignmentToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.VerticalAlignment), null, System.Globalization.CultureInfo.CurrentCulture));
                            else if (pi.PropertyType == typeof(System.Windows.Controls.Orientation))
                                pi.SetValue(Control, new DTOTreePanel.OrientationToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.Controls.Orientation), null, System.Globalization.CultureInfo.CurrentCulture));
                            else if (pi.PropertyType.IsEnum) {
                                if (jt.Value is JObject) {
                                    JObject jo = (JObject)jt.Value;
                                    if (jo["value"] != null)
                                        try {
                                            pi.SetValue(Control, Convert.ChangeType(jo["value"], pi.PropertyType));
                                        }
                                        catch (Exception sxi) {
                                            MessageBox.Show("Unable to recognize " + pi.Name + " property value of " + this.ControlName + " (" + sxi.Message + ")");
                                        }
                                }
                                else
                                    try {
                                        pi.SetValue(Control, Convert.ChangeType(jt.Value, pi.PropertyType));
                                    }
                                    catch (Exception sxi) {
                                        MessageBox.Show("Unable to recognize " + pi.Name + " property value of " + this.ControlName + " (" + sxi.Message + ")");
                                    }
                            }
                            else if (pi.PropertyType == typeof(double) || pi.PropertyType == typeof(double?)) {
                                // Example: "^^^double.NaN" or "NaN" sets NaN, "^^^double.Infinity"
                                // or "Infinity" sets positive infinity, and any other string is
                                // ignored.
                                if (jt.Value is JValue) {
                                    if (((JValue)jt.Value).Value is string) {
                                        if (((JValue)jt.Value).Value.ToString() == "NaN" || ((JValue)jt.Value).Value.ToString() == "^^^double.NaN")
                                            pi.SetValue(Control, double.NaN);
                                        else if (((JValue)jt.Value).Value.ToString() == "Infinity" || ((JValue)jt.Value).Value.ToString() == "^^^double.Infinity")
                                            pi.SetValue(Control, double.PositiveInfinity);

                                    }
                                    else
                                        pi.SetValue(Control, ((JValue)jt.Value).Value);
                                }
                            }
                            else if (jt.Value is JValue)
                                pi.SetValue(Control, Convert.ChangeType(((JValue)jt.Value).Value, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType));
                            // When the value differs from the default, a matching editor row
                            // (bool, brush, enum or string) is added to the enclosing
                            // DTOTreePanel's Properties panel.
                            if (DTOTreePanel.PropertyNotDefault(Control, jt.Name)) {
                                DTOTreePanel dtp = (DTOTreePanel)RalraDor.GetParentOfType(this, typeof(DTOTreePanel));
                                if (dtp != null) {
                                    if (pi.PropertyType == typeof(bool) || pi.PropertyType == typeof(bool?)) {

                                        DTOTreePanel.SPPropAddBoolProp sp = new DTOTreePanel.SPPropAddBoolProp(jt.Name, this);
                                        dtp.Properties.Children.Add(sp);
                                    }
                                    else if (pi.PropertyType == typeof(Brush) || pi.PropertyType.IsSubclassOf(typeof(Brush))) {
                                        DTOTreePanel.SPPropAddBrushProp sp = new DTOTreePanel.SPPropAddBrushProp(jt.Name, this);
                                        dtp.Properties.Children.Add(sp);
                                    }
                                    else if (pi.PropertyType.IsEnum) {
                                        DTOTreePanel.SPPropAddEnum sp = new DTOTreePanel.SPPropAddEnum(jt.Name, this);
                                        dtp.Properties.Children.Add(sp);
                                    }
                                    else {
                                        DTOTreePanel.SPPropAddStringProp sp = new DTOTreePanel.SPPropAddStringProp(jt.Name, this);
                                        dtp.Properties.Children.Add(sp);
                                    }
                                }
                            }
                        }
                        else {
                            // Public fields are tried only when no property has the name, with the
                            // same encodings; a plain field value is assigned without conversion.
                            FieldInfo fi = Control.GetType().GetField(jt.Name);
                            if (fi != null) {
                                if (fi.FieldType == typeof(Brush) || fi.FieldType.IsSubclassOf(typeof(Brush))) {
                                    if (jt.Value is JObject) {
                                        DTOBrush dv = DTOBrushes.FromJSON((JObject)jt.Value);
                                        fi.SetValue(Control, dv.brush);
                                    }
                                }
                                else if (fi.FieldType == typeof(Thickness) || fi.FieldType.IsSubclassOf(typeof(Thickness))) {
                                    if (jt.Value is JObject) {
                                        fi.SetValue(Control, new Thickness((RalraDor.GetJDouble((JObject)jt.Value, "Left") ?? 0),
                                            (RalraDor.GetJDouble((JObject)jt.Value, "Top") ?? 0),
                                            (RalraDor.GetJDouble((JObject)jt.Value, "Right") ?? 0),
                                            (RalraDor.GetJDouble((JObject)jt.Value, "Bottom") ?? 0)));
                                    }
                                }
                                else if (fi.FieldType == typeof(System.Windows.HorizontalAlignment))
                                    fi.SetValue(Control, new DTOTreePanel.HAlignmentToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.HorizontalAlignment), null, System.Globalization.CultureInfo.CurrentCulture));
                                else if (fi.FieldType == typeof(System.Windows.VerticalAlignment))
                                    fi.SetValue(Control, new DTOTreePanel.VAlignmentToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.VerticalAlignment), null, System.Globalization.CultureInfo.CurrentCulture));
                                else if (fi.FieldType == typeof(System.Windows.Controls.Orientation))
                                    fi.SetValue(Control, new DTOTreePanel.OrientationToIntConverter().ConvertBack(System.Convert.ToInt32(((JValue)jt.Value).Value), typeof(System.Windows.Controls.Orientation), null, System.Globalization.CultureInfo.CurrentCulture));
                                else if (fi.FieldType.IsEnum) {
                                    try {
                                        fi.SetValue(Control, Convert.ChangeType(jt.Value, fi.FieldType));
                                    }
                                    catch (Exception sxi) {
                                        MessageBox.Show("Unable to recognize " + fi.Name + " field value of " + this.ControlName + " (" + sxi.Message + ")");
                                    }
                                }
                                else if (jt.Value is JValue)
                                    fi.SetValue(Control, ((JValue)jt.Value).Value);
                                if (DTOTreePanel.PropertyNotDefault(Control, jt.Name)) {
                                    DTOTreePanel dtp = (DTOTreePanel)RalraDor.GetParentOfType(this, typeof(DTOTreePanel));
                                    if (dtp != null) {
                                        if (fi.FieldType == typeof(bool) || fi.FieldType == typeof(bool?)) {

                                            DTOTreePanel.SPPropAddBoolProp sp = new DTOTreePanel.SPPropAddBoolProp(jt.Name, this);
                                            dtp.Properties.Children.Add(sp);
                                        }
                                        else if (fi.FieldType == typeof(Brush) || fi.FieldType.IsSubclassOf(typeof(Brush))) {
                                            DTOTreePanel.SPPropAddBrushProp sp = new DTOTreePanel.SPPropAddBrushProp(jt.Name, this);
                                            dtp.Properties.Children.Add(sp);
                                        }
                                        else if (fi.FieldType.IsEnum) {
                                            DTOTreePanel.SPPropAddEnum sp = new DTOTreePanel.SPPropAddEnum(jt.Name, this);
                                            dtp.Properties.Children.Add(sp);
                                        }
                                        else {
                                            DTOTreePanel.SPPropAddStringProp sp = new DTOTreePanel.SPPropAddStringProp(jt.Name, this);
                                            dtp.Properties.Children.Add(sp);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
            // The name is recorded even if it matched nothing, so ToJSON will try to write it
            // again.
            if (!PropertiesChanged.Contains(jt.Name)) PropertiesChanged.Add(jt.Name);
        }

        /// <summary>
        /// Returns the live value for a property name, in the shapes used elsewhere. Grid
        /// definitions come back as JArrays like ToJSON writes them, font entries as strings or
        /// flags, and others as the raw reflected value. Unknown names or a null Control give null.
        /// </summary>
        public object GetPropVal(string prop) {
            if (this.Control == null) return null;
            switch (prop) {
                case "Grid.Column":
                    return Grid.GetColumn(Control);
                case "Grid.ColumnSpan":
                    return Grid.GetColumnSpan(Control);
                case "Grid.Row":
                    return Grid.GetRow(Control);
                case "Grid.RowSpan":
                    return Grid.GetRowSpan(Control);
                case "ColumnDefinitions":
                    if (this.Control is Grid) {
                        Grid gc = (this.Control as Grid);
                        JArray ctlcl = new JArray();
                        foreach (var cl in gc.ColumnDefinitions.Where(w => w.Tag == null))
                        {
                            JObject op = new JObject();
                            op.Add("type", (cl.Width.GridUnitType == GridUnitType.Pixel ? 1 : cl.Width.GridUnitType == GridUnitType.Star ? 2 : 0));
                            op.Add("value", cl.Width.Value);
                            ctlcl.Add(op);
                        }
                        return ctlcl;
                    }
                    break;
                case "ColumnDefinitionsAdd":
                    if (this.Control is Grid) {
                        Grid gca = (this.Control as Grid);
                        JArray ctlca = new JArray();
                        foreach (var cl in gca.ColumnDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"))
                        {
                            JObject op = new JObject();
                            op.Add("type", (cl.Width.GridUnitType == GridUnitType.Pixel ? 1 : cl.Width.GridUnitType == GridUnitType.Star ? 2 : 0));
                            op.Add("value", cl.Width.Value);
                            ctlca.Add(op);
                        }
                        return ctlca;
                    }
                    break;
                case "RowDefinitions":
                    if (this.Control is Grid) {
                        Grid gc = (this.Control as Grid);
                        JArray ctlrl = new JArray();
                        foreach (var cl in gc.RowDefinitions.Where(w => w.Tag == null))
                        {
                            JObject op = new JObject();
                            op.Add("type", (cl.Height.GridUnitType == GridUnitType.Pixel ? 1 : cl.Height.GridUnitType == GridUnitType.Star ? 2 : 0));
                            op.Add("value", cl.Height.Value);
                            ctlrl.Add(op);
                        }
                        return ctlrl;
                    }
                    break;
                case "RowDefinitionsAdd":
                    if (this.Control is Grid) {
                        Grid gc = (this.Control as Grid);
                        JArray ctlra = new JArray();
                        foreach (var cl in gc.RowDefinitions.Where(w => w.Tag != null && w.Tag.ToString() == "added"))
                        {
                            JObject op = new JObject();
                            op.Add("type", (cl.Height.GridUnitType == GridUnitType.Pixel ? 1 : cl.Height.GridUnitType == GridUnitType.Star ? 2 : 0));
                            op.Add("value", cl.Height.Value);
                            ctlra.Add(op);
                        }
                        return ctlra;
                    }
                    break;
                // Computed from the current tree position, not from vtl_fromjson.
                case "VisualTreeLocation":
                    return VisualTreeLocation;
                case "FontName":
                    PropertyInfo pif = this.Control.GetType().GetProperty("FontFamily");
                    return pif == null ? null : ((FontFamily)pif.GetValue(this.Control)).Source;
                case "FontBold":
                    PropertyInfo pib = this.Control.GetType().GetProperty("FontWeight");
                    return pib == null ? null : (object)((FontWeight)pib.GetValue(this.Control) == FontWeights.Bold);
                case "FontItalic":
                    PropertyInfo pii = this.Control.GetType().GetProperty("FontStyle");
                    return pii == null ? null : (object)((FontStyle)pii.GetValue(this.Control) == FontStyles.Italic);
                case "FontUnderline":
                    PropertyInfo piu = this.Control.GetType().GetProperty("TextDecorations");
                    return piu == null ? null : (object)((TextDecorationCollection)piu.GetValue(this.Control) == TextDecorations.Underline);
                case "Invisible":
                    return this.Control.Visibility == Visibility.Collapsed;
                case "Enabled":
                    return this.Control.IsEnabled;
                // A clone of the effect, so later edits of the live effect do not change the
                // snapshot.
                case "Shadow":
                    return (this.Control.Effect as DropShadowEffect)?.Clone();
                case "ImageSource":
                    // Returns the ImageSource itself, unlike ToJSON, which writes its URI string.
                    return (this.Control as Image)?.Source;
                default:
                    {

                        PropertyInfo pi = this.Control.GetType().GetProperty(prop);
                        if (pi != null) {
                            object val = pi.GetValue(this.Control);
                            return val;
                        }
                        break;
                    }
            }
            return null;
        }

        /// <summary>
        /// Lets the user pick a member of Control whose value is a FrameworkElement: a dependency
        /// property, a public property or a public field. The member's element is then shown in the
        /// tree as a non-Added item with MemberOf set. If the element is already in the tree, that
        /// item is selected instead.
        /// </summary>
        private void ExtractMember() {
            List<DTOTreePanel.AddProp> props = new List<DTOTreePanel.AddProp> { };
            foreach (PropertyDescriptor pdt in TypeDescriptor.GetProperties(this.Control, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) })) {
                DependencyPropertyDescriptor dp = DependencyPropertyDescriptor.FromProperty(pdt);
                if (dp != null)
                    if (dp.PropertyType.IsSubclassOf(typeof(FrameworkElement)))
                        props.Add(new DTOTreePanel.AddProp() { dp = dp });
            }
            foreach (PropertyInfo pi in this.Control.GetType().GetProperties()) {
                if (pi.PropertyType.IsSubclassOf(typeof(FrameworkElement)))
                    props.Add(new DTOTreePanel.AddProp() { pi = pi });
            }
            foreach (FieldInfo fi in this.Control.GetType().GetFields()) {
                if (fi.FieldType.IsSubclassOf(typeof(FrameworkElement)))
                    props.Add(new DTOTreePanel.AddProp() { fi = fi });
            }

            if (props.Count > 0) {
                // Candidates are listed by Name; one member can appear more than once when it is
                // both a dependency property and a CLR property.
                props = new List<DTOTreePanel.AddProp>(props.OrderBy(o => o.Name));
                DTOTreePanel.AddProp ssel = null;

                // Buttons use row and column index 10, past the two defined rows and columns, so
                // Grid places them in the last row and column.
                Grid grr = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(3) };
                grr.RowDefinitions.Add(new RowDefinition());
                grr.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(27) });
                grr.ColumnDefinitions.Add(new ColumnDefinition());
                grr.ColumnDefinitions.Add(new ColumnDefinition());
                ListBox lsb = new ListBox() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ItemsSource = props, DisplayMemberPath = "Name" };
                grr.Children.Add(lsb);
                lsb.SelectedItem = ssel;
                if (ssel != null) lsb.ScrollIntoView(ssel);
                Grid.SetColumnSpan(lsb, 10);

                dtovButton cmOk = new dtovButton() { Content = "Ok", Width = 70, HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
                grr.Children.Add(cmOk);
                Grid.SetRow(cmOk, 10);
                dtovButton cmCancel = new dtovButton() { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center, Width = 70, IsCancel = true };
                grr.Children.Add(cmCancel);
                Grid.SetRow(cmCancel, 10);
                Grid.SetColumn(cmCancel, 10);
                Window wnd = new Window() { WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "Select Member" };
                wnd.Content = grr;

                bool Ok = false;
                // OK needs a selection; double-clicking the list acts as OK.
                cmOk.Click += (ss, aa) => {
                    if (lsb.SelectedItem == null) { MessageBox.Show("Select Member in list!"); return; }
                    Ok = true;
                    wnd.Close();
                };
                lsb.MouseDoubleClick += (ss, aa) => {
                    cmOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                };
                wnd.Owner = RalraDor.GetActiveWindow();
                wnd.ShowDialog();

                if (!Ok) return;
                DTOTreePanel.AddProp sel = (DTOTreePanel.AddProp)lsb.SelectedItem;

                // The value is read through whichever accessor produced the entry.
                FrameworkElement fr = (FrameworkElement)(sel.dp != null ? sel.dp.GetValue(this.Control) : (sel.pi != null ? sel.pi.GetValue(this.Control) : sel.fi.GetValue(this.Control)));
                if (fr == null) return;
                // Only elements with a FrameworkElement parent can be placed, because the new item
                // is attached under the item that wraps that parent.
                if (fr.Parent == null || !(fr.Parent is FrameworkElement)) return;
                DTOTreePanel dtp = RalraDor.GetParentOfType<DTOTreePanel>(this);
                if (dtp == null) return;
                // An element already wrapped by an item is selected and brought into view instead
                // of being added again.
                RalraDorControl itm = dtp.FindItemByControl(fr);
                if (itm != null) {
                    if (itm.Control == fr) {
                        dtp.SelectedItem = itm;
                        itm.BringIntoView();
                        return;
                    }
                }
                itm = dtp.FindItemByControl((FrameworkElement)fr.Parent);
                if (itm == null) return;
                // The new item points back at this item through MemberOf and uses its own CID as
                // FullIDPath, the same form FromJSON expects for member entries.
                RalraDorControl ctr = new RalraDorControl(fr, null, "", "", sel.Name) { Added = false, MemberOf = this.FullIDPath };
                ctr.FullIDPath = ctr.CID.ToString();
                itm.Items.Add(ctr);
                ctr.IsExpanded = true;
                dtp.SelectedItem = ctr;
                ctr.BringIntoView();
                RalraDor dv = RalraDor.GetParentOfType<RalraDor>(this);
                if (dv != null) dv.HasChanges = true;
            }
        }
    }
}
