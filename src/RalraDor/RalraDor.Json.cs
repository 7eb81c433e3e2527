using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Window = System.Windows.Window;

namespace RalraDor
{
    /// <summary>
    /// Main control of visual DTO class constructor
    /// </summary>
    public partial class RalraDor : Grid, INotifyPropertyChanged
    {
        /// <summary>
        /// Window owner of visual DTO class constructor control. Used to place class constructor window as window in VS or as separated window
        /// </summary>
        public Microsoft.VisualStudio.Shell.ToolWindowPane toolWindowPane { get; set; }
        /// <summary>
        /// ParentClassLib relative path to current project
        /// </summary>
        public string ParentClassLibProjectRelative { get; set; }
        /// <summary>
        /// Location where base class lib does not exists (relative to project)
        /// </summary>
        public static List<string> LocateFolders { get; set; }

        /// <summary>
        /// Is string value convertible to double
        /// </summary>
        /// <param name="sval">string value</param>
        /// <param name="dval">double value</param>
        /// <returns>true if convertible</returns>
        public static bool dTP(string sval, out double dval)
        {
            System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            // Commas are turned into points so either separator works, e.g. " -3,25 " gives -3.25.
            // Only a leading sign and one decimal point are allowed, so thousands separators and
            // exponents fail. "1,000.5" becomes "1.000.5" and fails. A null sval throws.
            return double.TryParse(sval.Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, nfi, out dval);
        }

        /// <summary>
        /// Formats <paramref name="Str"/> using <paramref name="Mask"/> (for display)
        /// </summary>
        /// <param name="Mask">mask. </param>
        /// <param name="Str">string for format</param>
        /// <returns>formatted result</returns>
        public static string FormatString(string Mask, string Str)
        {
            // Each letter or digit in Mask takes the next character of Str, and '!' takes it
            // upper-cased. Any other mask character is copied as a literal. A null Str gives "",
            // but a null Mask throws.
            if (Str == null)
            {
                return "";
            }
            string Res = "";
            int j = 0;
            if (Str == null)
            {
                Str = "";
            }
            foreach (char c in Mask)
            {
                // Output stops as soon as Str runs out, so literals after the last consumed
                // character are dropped. Str characters beyond the mask are ignored. With mask
                // "999-99", "12345" gives "123-45" and "123" gives "123".
                if (j >= Str.Length)
                {
                    break;
                }
                if (!char.IsLetterOrDigit(c))
                {
                    if (c == '!')
                    {
                        Res = Res + char.ToUpper(Str[j]).ToString();
                        j++;
                    }
                    else
                    {
                        Res = Res + c.ToString();
                    }
                }
                else
                {
                    Res = Res + Str[j].ToString();
                    j++;
                }
            }
            return Res;
        }
        /// <summary>
        /// gets property by key
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key name</param>
        /// <returns>raw property value</returns>
        public static object GetJVal(Newtonsoft.Json.Linq.JToken J, string key)
        {
            // A missing key, a JSON null and an object or array value all give null; only
            // primitive tokens are unwrapped.
            Newtonsoft.Json.Linq.JToken j = J[key];
            if (j == null || !(j is Newtonsoft.Json.Linq.JValue))
            {
                return null;
            }
            return ((Newtonsoft.Json.Linq.JValue)j).Value;
        }
        /// <summary>
        /// Gets property by key nad convers to requested type <paramref name="tp"/>
        /// </summary>
        /// <param name="tp">type to convert to</param>
        /// <param name="J">json object</param>
        /// <param name="key">property name</param>
        /// <returns>property value converted to <paramref name="tp"/> (if not possible - default value of <paramref name="tp"/>)</returns>
        public static object GetJValTyped(Type tp, Newtonsoft.Json.Linq.JToken J, string key)
        {
            // Nullable targets get the same non-null fallback as their plain type (Guid? gives
            // Guid.Empty, int? gives 0), so the listed types never come back as null.
            if (tp.Equals(typeof(Guid)) || tp.Equals(typeof(Guid?)))
            {
                return GetJGuid(J, key) ?? Guid.Empty;
            }
            if (tp.Equals(typeof(string)))
            {
                return GetJString(J, key) ?? "";
            }
            if (tp.Equals(typeof(decimal)) || tp.Equals(typeof(decimal?)))
            {
                return GetJDecimal(J, key).GetValueOrDefault();
            }
            if (tp.Equals(typeof(double)) || tp.Equals(typeof(double?)))
            {
                return GetJDouble(J, key).GetValueOrDefault();
            }
            if (tp.Equals(typeof(int)) || tp.Equals(typeof(int?)))
            {
                return GetJInt(J, key).GetValueOrDefault();
            }
            if (tp.Equals(typeof(DateTime)) || tp.Equals(typeof(DateTime?)))
            {
                return GetJDateTime(J, key).GetValueOrDefault();
            }
            if (tp.Equals(typeof(bool)) || tp.Equals(typeof(bool?)))
            {
                return GetJBool(J, key).GetValueOrDefault();
            }
            // Any other type gets the raw value unconverted, so the result's runtime type is
            // whatever the JSON token held (long for integers, double for fractions).
            return GetJVal(J, key);
        }
        /// <summary>
        /// Converts object to <see cref="DateTime"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="DateTime"/>, <see cref="DateTime"/>? of string</param>
        /// <returns>object value converted to <see cref="DateTime"/>? (if not possible - <see cref="DateTime"/>.MinValue)</returns>
        private static DateTime? GetODateTime(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is DateTime || val is DateTime?)
            {
                return (DateTime?)val;
            }
            else
            {
                string s = val.ToString();
                // A string with no '/' or '-' is taken as packed digits. More than 8 characters
                // get the date-and-time mask, so 14 digits yyyyMMddHHmmss become "yyyy-MM-dd
                // HH:mm:ss". Otherwise the date mask applies, so 8 digits yyyyMMdd become
                // "yyyy-MM-dd".
                if (!s.Contains("/") && !s.Contains("-"))
                {
                    if (s.Length > 8)
                    {
                        s = FormatString("9999-99-99 99:99:99", s);
                    }
                    else
                    {
                        s = FormatString("9999-99-99", s);
                    }
                }
                DateTime d = DateTime.MinValue;
                // Parsing uses the current culture. A failed parse leaves DateTime.MinValue, so
                // only a missing or null value gives null; a bad string gives MinValue.
                DateTime.TryParse(s, out d);
                return d;
            }
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="DateTime"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="DateTime"/>? (if not possible - <see cref="DateTime"/>.MinValue)</returns>
        public static DateTime? GetJDateTime(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetODateTime(GetJVal(J, key));
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to string
        /// </summary>
        /// <param name="J">json oject</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to string</returns>
        public static string GetJString(Newtonsoft.Json.Linq.JToken J, string key)
        {
            object val = GetJVal(J, key);
            if (val == null)
            {
                return null;
            }
            else
            {
                return val.ToString();
            }
        }

        /// <summary>
        /// Converts object to <see cref="int"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="int"/>, <see cref="int"/>? of string</param>
        /// <returns>object value converted to <see cref="int"/>? (if not possible - 0)</returns>
        private static int? GetOInt(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is int || val is int?)
            {
                return (int?)val;
            }
            else
            {
                string s = val.ToString();
                int i = 0;
                // JSON integers are boxed as long, not int, so they come through this string path
                // too. A value outside the int range, or one with a fraction such as "3.5", fails
                // to parse and gives 0, not null.
                int.TryParse(s, out i);
                return i;
            }
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="int"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="int"/>? (if not possible - 0)</returns>
        public static int? GetJInt(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetOInt(GetJVal(J, key));
        }
        /// <summary>
        /// Converts object to <see cref="decimal"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="decimal"/>, <see cref="decimal"/>? of string</param>
        /// <returns>object value converted to <see cref="decimal"/>? (if not possible - 0)</returns>
        private static decimal? GetODecimal(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is decimal || val is decimal?)
            {
                return (decimal?)val;
            }
            else
            {
                string s = val.ToString();
                decimal d = 0;
                // Fractional JSON numbers are boxed as double, not decimal, so they reach this
                // string path. double.ToString uses the current culture and may emit a comma,
                // which the Replace turns back into a point before the fixed en-US parse.
                // NumberStyles.Number allows no exponent, so a value printed as "1E-05" fails and
                // gives 0. "1,000.5" becomes "1.000.5" and fails the same way.
                decimal.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out d);
                return d;
            }

        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="decimal"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="decimal"/>? (if not possible - 0)</returns>
        public static decimal? GetJDecimal(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetODecimal(GetJVal(J, key));
        }
        /// <summary>
        /// Converts object to <see cref="double"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="double"/>, <see cref="double"/>? of string</param>
        /// <returns>object value converted to <see cref="double"/>? (if not possible - 0)</returns>
        private static double? GetODouble(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is double || val is double?)
            {
                return (double?)val;
            }
            else
            {
                string s = val.ToString();
                double d = 0;
                // Fractional JSON numbers return above; strings and integers come here. Commas
                // become points and en-US is fixed, so "1,5" and "1.5" both give 1.5. "1,000.5"
                // turns into "1.000.5", and exponent forms are not allowed; both fail and give 0,
                // not null.
                double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), out d);
                return d;
            }
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="double"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="double"/>? (if not possible - 0)</returns>
        public static double? GetJDouble(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetODouble(GetJVal(J, key));
        }

        /// <summary>
        /// Converts object to <see cref="bool"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="bool"/>, <see cref="bool"/>? of string</param>
        /// <returns>object value converted to <see cref="bool"/>? (if not possible - false)</returns>
        private static Nullable<bool> GetOBool(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is bool || val is bool?)
            {
                return (bool?)val;
            }
            else
            {
                string s = val.ToString();
                bool b = false;
                bool.TryParse(s, out b);
                // bool.TryParse accepts only "true" or "false" in any case, with surrounding
                // spaces. "1", "yes" and other strings give false, not null.
                return b;
            }
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="bool"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="bool"/>? (if not possible - false)</returns>
        public static Nullable<bool> GetJBool(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetOBool(GetJVal(J, key));
        }
        /// <summary>
        /// Converts object to <see cref="Guid"/>
        /// </summary>
        /// <param name="val">object - can be <see cref="Guid"/>, <see cref="Guid"/>? of string</param>
        /// <returns>object value converted to <see cref="Guid"/>? (if not possible - <see cref="Guid.Empty"/>)</returns>
        private static Nullable<Guid> GetOGuid(object val)
        {
            if (val == null)
            {
                return null;
            }
            if (val is Guid || val is Guid?)
            {
                return (Nullable<Guid>)val;
            }
            string s = val.ToString();
            Guid o = Guid.Empty;
            // A Guid held in a JSON string arrives as a string and is parsed here. An unparseable
            // one gives Guid.Empty, not null.
            Guid.TryParse(s, out o);
            return o;
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to <see cref="Guid"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to <see cref="Guid"/>? (if not possible - <see cref="Guid.Empty"/>)</returns>
        public static Nullable<Guid> GetJGuid(Newtonsoft.Json.Linq.JToken J, string key)
        {
            return GetOGuid(GetJVal(J, key));
        }
        /// <summary>
        /// get property value by key (in json object <paramref name="J"/>) and converts to type defined by <paramref name="T"/>
        /// </summary>
        /// <param name="J">json object</param>
        /// <param name="key">key key - value to get from <paramref name="J"/></param>
        /// <returns>key value converted to type of <paramref name="T"/> (if not possible - default value of type <paramref name="T"/>)</returns>
        public static T GetJValue<T>(Newtonsoft.Json.Linq.JToken J, string key)
        {
            // The cast throws when T differs from the boxed runtime type, e.g. T float against a
            // JSON number boxed as double. A missing value cast to a non-nullable T not listed
            // above throws too.
            return (T)GetJValTyped(typeof(T), J, key);
        }

        /// <summary>
        /// Gets active window
        /// </summary>
        /// <returns>Gets active Window (if none is active - main window)</returns>
        public static Window GetActiveWindow()
        {
            // Windows are scanned from last to first and the first active one wins. With a single
            // window, or none active, MainWindow is returned even if inactive. It can be null,
            // which Save checks.
            if (Application.Current.Windows.Count > 1)
            {
                for (int i = Application.Current.Windows.Count - 1; i >= 0; i--)
                {
                    if (Application.Current.Windows[i].IsActive)
                    {
                        return Application.Current.Windows[i];
                    }
                }
                return Application.Current.MainWindow;
            }
            else
            {
                return Application.Current.MainWindow;
            }
        }
        /// <summary>
        /// Shows JObject error if error in JSON
        /// </summary>
        /// <param name="j">Json object contains error</param>
        /// <param name="msg">Message to show</param>
        public static void ShowJObjectError(Newtonsoft.Json.Linq.JObject j, string msg)
        {
            // A null j shows only msg. A long dump is cut to 1000 characters followed by " ...".
            string j_string = "";
            if (j != null)
            {
                j_string = j.ToString();
            }
            if (j_string.Length > 1000)
            {
                j_string = j_string.Substring(0, 1000) + " ...";
            }
            MessageBox.Show(msg + (string.IsNullOrWhiteSpace(j_string) ? "" : "\r\n\r\n" + j_string));
        }

        /// <summary>
        /// Finds control with name <paramref name="name"/> in tree (and in all it's subtrees) if found - return true
        /// </summary>
        /// <param name="items">tree (item collection)</param>
        /// <param name="name">name to find</param>
        /// <returns>true if name found</returns>
        private bool _FindNameInTreeItems(ItemCollection items, string name)
        {
            // The search is depth-first and returns on the first match. It descends only into
            // TreeViewItem children; other item types are skipped.
            foreach (object o in items)
            {
                if ((o is RalraDorControl) && ((RalraDorControl)o).ControlName == name)
                {
                    return true;
                }
                if ((o is TreeViewItem) && ((TreeViewItem)o).Items != null)
                {
                    if (_FindNameInTreeItems(((TreeViewItem)o).Items, name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes control
        /// </summary>
        /// <returns>did control deleted ?</returns>
        public virtual bool DeleteControl()
        {
            // The base implementation deletes nothing and reports false.
            return false;
        }
        /// <summary>
        /// Gets json object contains whole control tree. Used to save class to file
        /// </summary>
        /// <returns>json objec contains class</returns>
        public Newtonsoft.Json.Linq.JObject ToJSON()
        {

            // An empty tree serializes to null; the root control is always Items[0].
            if (TreePanel.Tree.Items.Count == 0)
            {
                return null;
            }
            Newtonsoft.Json.Linq.JObject J = new Newtonsoft.Json.Linq.JObject();
            J.Add("ClassID", ID);
            J.Add("ClassName", ClassName);
            J.Add("ParentClassID", ParentClassID);
            J.Add("ParentClass", ParentClass);
            J.Add("ParentClassLib", ParentClassLib);
            EnvDTE.DTE dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
            if (!string.IsNullOrWhiteSpace(ParentClassLib))
            {
                EnvDTE.ProjectItem cpi = dte.Solution.FindProjectItem(ParentClassLib);
                if (cpi != null && cpi.ContainingProject != null && !string.IsNullOrWhiteSpace(cpi.ContainingProject.FullName))
                {
                    // The path is made relative to the project file's URI, i.e. to the project's
                    // folder. FromJSON rebuilds it from the same folder. Example: project
                    // C:\a\p\p.csproj and lib C:\a\lib\x.dtovx give "..\lib\x.dtovx". new Uri
                    // needs ParentClassLib to be an absolute path.
                    Uri targetUri = new Uri(ParentClassLib);
                    Uri projectUri = new Uri(cpi.ContainingProject.FullName);
                    ParentClassLibProjectRelative = projectUri.MakeRelative(targetUri).Replace("/", "\\");
                    J.Add("ParentClassLibProjectRelative", ParentClassLibProjectRelative);

                }
            }
            // NaN or infinite sizes are stored as -1 because JSON has no literal for them.
            if (!double.IsNaN(TreePanel.DesignHeight) && !double.IsInfinity(TreePanel.DesignHeight))
            {
                J.Add("DesignHeight", TreePanel.DesignHeight);
            }
            else
            {
                J.Add("DesignHeight", -1);
            }
            if (!double.IsNaN(TreePanel.DesignWidth) && !double.IsInfinity(TreePanel.DesignWidth))
            {
                J.Add("DesignWidth", TreePanel.DesignWidth);
            }
            else
            {
                J.Add("DesignWidth", -1);
            }
            RalraDorControl rootControl = (RalraDorControl)TreePanel.Tree.Items[0];
            // The layout method is looked up by name on the root's control type, defaulting to
            // "CreateLayout". The flags are written only when the method exists, and its return
            // type name only when it is not void. An overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo cl = rootControl.Control.GetType().GetMethod(string.IsNullOrWhiteSpace(rootControl.CreateLayoutMethodName) ? "CreateLayout" : rootControl.CreateLayoutMethodName);
            if (cl != null)
            {
                J.Add("OverrideCreateLayout", true);
                if (cl.ReturnType != typeof(void))
                {
                    J.Add("OverrideCreateLayoutType", cl.ReturnType.Name);
                }
            }
            // root control - is only first control in tree. All other controls are childs. 
            Newtonsoft.Json.Linq.JObject Jc = ((RalraDorControl)TreePanel.Tree.Items[0]).ToJSON(dte);
            J.Add("RootControl", Jc);
            return J;
        }
        /// <summary>
        /// Fill visual class designer from <paramref name="J"/> json object
        /// </summary>
        /// <param name="J">Json object - class</param>
        /// <param name="libscache">Cache of class libraries</param>
        /// <returns></returns>
        public bool FromJSON(Newtonsoft.Json.Linq.JObject J, Dictionary<string, Newtonsoft.Json.Linq.JObject> libscache = null)
        {
            // A missing or unparseable ClassID becomes Guid.Empty and rejects the file before any
            // designer state is changed.
            Guid lib_id = GetJGuid(J, "ClassID") ?? Guid.Empty;
            if (lib_id == Guid.Empty)
            {
                ShowJObjectError(J, "Wrong Class ID");
                DisplayControls();
                return false;
            }
            ID = lib_id;
            this.NotifyPropertyChanged("GenCreateLayout");
            // Falls back to the "Class" key when "ClassName" is absent or null.
            ClassName = GetJString(J, "ClassName") ?? GetJString(J, "Class");
            if (libscache == null)
            {
                libscache = new Dictionary<string, Newtonsoft.Json.Linq.JObject>();
            }
            // LocateFolders is static, so each load resets it for every instance.
            LocateFolders = new List<string>();

            ParentClassID = GetJGuid(J, "ParentClassID");
            ParentClass = GetJString(J, "ParentClass");
            ParentClassLib = GetJString(J, "ParentClassLib");
            EnvDTE.DTE dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));

            // Relocation runs only when the stored absolute path no longer exists. The project
            // item is still looked up by the old path. When the rebuilt path exists,
            // ParentClassLib switches to it and the item's FullPath property is rewritten.
            if (!string.IsNullOrWhiteSpace(ParentClassLib) && !System.IO.File.Exists(ParentClassLib))
            {
                //trying to locate ParentClassLib using "ParentClassLibProjectRelative" (if projects moved in different folders)
                ParentClassLibProjectRelative = GetJString(J, "ParentClassLibProjectRelative");
                if (!string.IsNullOrWhiteSpace(ParentClassLibProjectRelative))
                {
                    EnvDTE.ProjectItem cpi = dte.Solution.FindProjectItem(ParentClassLib);
                    if (cpi != null && cpi.ContainingProject != null && !string.IsNullOrWhiteSpace(cpi.ContainingProject.FullName))
                    {
                        String newpath = Path.Combine(Path.GetDirectoryName(cpi.ContainingProject.FullName) ?? "", ParentClassLibProjectRelative);
                        if (File.Exists(newpath))
                        {
                            ParentClassLib = newpath;
                            foreach (EnvDTE.Property p in cpi.Properties)
                            {
                                if (p.Name == "FullPath")
                                {
                                    p.Value = newpath;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            Newtonsoft.Json.Linq.JToken C = J["RootControl"];
            if (C == null || !(C is Newtonsoft.Json.Linq.JObject))
            {
                MessageBox.Show("\"RootControl\" property missing for class " + ID.ToString());
                DisplayControls();
                return false;
            }
            // clear previous properties
            List<DTOTreePanel.SPPropAddProp> removeprops = new List<DTOTreePanel.SPPropAddProp>();
            // Removals are collected first because changing Children while enumerating it throws
            // InvalidOperationException.
            foreach (object c in TreePanel.Properties.Children)
            {
                if (c is DTOTreePanel.SPPropAddProp)
                {
                    removeprops.Add((DTOTreePanel.SPPropAddProp)c);
                }
            }
            foreach (DTOTreePanel.SPPropAddProp p in removeprops)
            {
                TreePanel.Properties.Children.Remove(p);
            }
            // after here - we break and just return false if error. Changes in UI//TreePanel lost
            RalraDorControl r = RalraDorControl.FromJSON((Newtonsoft.Json.Linq.JObject)C, TreePanel.Tree, libscache, false, dte, null, -1, false);
            if (r == null)
            {
                return false;
            }
            r.Added = true;
            // The 500 fallback applies only when the key is absent; a stored -1 is read back as
            // -1.
            TreePanel.DesignHeight = GetJDouble(J, "DesignHeight").GetValueOrDefault(500);
            TreePanel.DesignWidth = GetJDouble(J, "DesignWidth").GetValueOrDefault(500);
            if (TreePanel.Tree.Items.Count > 0)
            {
                ((RalraDorControl)TreePanel.Tree.Items[0]).IsSelected = true;
            }
            DisplayControls();
            return true;
        }
        /// <summary>
        /// Show SaveFileDialog to select where to save class
        /// </summary>
        /// <returns>file and path to save class. If cancelled - empty string</returns>
        private string SaveFileDialog()
        {
            Microsoft.Win32.SaveFileDialog sFileDialog = new Microsoft.Win32.SaveFileDialog();
            sFileDialog.Filter = "NorveLia Class Lib Files (.dtovx)|*.dtovx|All Files (*.*)|*.*";
            sFileDialog.Title = "Select NorveLia visual class library file";
            sFileDialog.FilterIndex = 1;
            // OverwritePrompt is off because Save merges into an existing library instead of
            // replacing it. CheckFileExists off lets a new file name be chosen.
            sFileDialog.CheckFileExists = false;
            sFileDialog.OverwritePrompt = false;
            sFileDialog.CheckFileExists = false;
            if (sFileDialog.ShowDialog() == true)
            {
                return sFileDialog.FileName;
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Saves current class to class library file
        /// </summary>
        /// <returns>true if saved</returns>
        public bool Save()
        {
            // When ClassLib is empty, the path is chosen here and stored in ClassLib before the
            // file is written. Namespace, duplicate-name and write failures put it back to "".
            string _ClassLib = ClassLib;
            bool ClassLibEmpty = false;
            bool libnamespaceEmpty = false;
            if (string.IsNullOrWhiteSpace(_ClassLib))
            {
                ClassLibEmpty = true;
                if (VSselection == null)
                {
                    _ClassLib = SaveFileDialog();
                    if (string.IsNullOrWhiteSpace(_ClassLib))
                    {
                        return false;
                    }
                }
                else
                {
                    string folder = "";
                    if (VSselection.Object is EnvDTE.Solution)
                    {
                        folder = Path.GetDirectoryName(((Solution)VSselection.Object).FullName);
                    }
                    else if (VSselection.Object is Project)
                    {
                        // GetDirectoryName of a path ending in a separator returns that folder
                        // itself, otherwise its parent. The project file's folder is used when no
                        // FullPath property gives one.
                        foreach (Property p in ((Project)VSselection.Object).Properties)
                        {
                            if (p.Name == "FullPath")
                            {
                                folder = Path.GetDirectoryName(p.Value.ToString());
                                break;
                            }
                        }
                        if (folder == "")
                        {
                            folder = Path.GetDirectoryName(((Project)VSselection.Object).FullName);
                        }
                    }
                    else if (VSselection.Object is EnvDTE.ProjectItem && ((ProjectItem)VSselection.Object).Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
                    {
                        //file
                        foreach (Property p in ((EnvDTE.ProjectItem)VSselection.Object).Properties)
                        {
                            if (p.Name == "FullPath")
                            {
                                folder = Path.GetDirectoryName(p.Value.ToString());
                                // If FullPath ends with a separator, GetDirectoryName already gave
                                // the folder, and File.Exists is false for a directory, so the
                                // loop stops with it.
                                if (!File.Exists(folder))
                                {
                                    break;
                                }
                                folder = Path.GetDirectoryName(folder);
                                break;
                            }
                        }
                    }
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        _ClassLib = SaveFileDialog();
                        if (string.IsNullOrWhiteSpace(_ClassLib))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Window owner = GetActiveWindow();
                        if (owner == null)
                        {
                            return false;
                        }
                        Point p = Mouse.GetPosition(owner);
                        Window dlg = new Window() { Width = 370, Height = 130, WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "NorveLia Class Library Name" };
                        Grid g_dlg = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                        g_dlg.RowDefinitions.Add(new RowDefinition());
                        g_dlg.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(33) });
                        g_dlg.ColumnDefinitions.Add(new ColumnDefinition());
                        g_dlg.ColumnDefinitions.Add(new ColumnDefinition());
                        dtovTextBox txClassLibName = new dtovTextBox() { Margin = new Thickness(10) };
                        g_dlg.Children.Add(txClassLibName);
                        Grid.SetColumnSpan(txClassLibName, 10);
                        dtovButton bSave = new dtovButton() { Width = 70, HorizontalAlignment = HorizontalAlignment.Center, Content = "Save", IsDefault = true };
                        g_dlg.Children.Add(bSave);
                        Grid.SetRow(bSave, 1);
                        dtovButton bCancel = new dtovButton() { Width = 70, HorizontalAlignment = HorizontalAlignment.Center, Content = "Cancel", IsCancel = true };
                        g_dlg.Children.Add(bCancel);
                        Grid.SetRow(bCancel, 1);
                        Grid.SetColumn(bCancel, 1);
                        bCancel.Click += (s, a) =>
                        {
                            dlg.DialogResult = false;
                            dlg.Close();
                        };
                        bSave.Click += (s, a) =>
                        {
                            if (string.IsNullOrWhiteSpace(txClassLibName.Text))
                            {
                                MessageBox.Show("Enter Class Library File Name!");
                                return;
                            }
                            string chckName = txClassLibName.Text.Trim();
                            var invalidNameChars = Path.GetInvalidFileNameChars();
                            for (int i = 0; i < chckName.Length; i++)
                            {
                                if (invalidNameChars.Contains(chckName[i]))
                                {
                                    // The reported position is zero-based in the trimmed name.
                                    MessageBox.Show("Illegal character at " + i.ToString() + " position!");
                                    return;
                                }
                            }
                            dlg.DialogResult = true;
                            dlg.Close();
                        };
                        dlg.Content = g_dlg;
                        dlg.Owner = owner;
                        dlg.ShowDialog();
                        if (dlg.DialogResult != true) {
                            return false;
                        }
                        string libName = txClassLibName.Text.Trim();
                        // ".dtovx" is appended unless the name already has that extension in any
                        // case: "Models" gives "Models.dtovx", and "A.DTOVX" is kept.
                        _ClassLib = Path.Combine( folder, Path.GetExtension(libName).ToLower() == ".dtovx" ? libName : libName + ".dtovx");
                    }
                }
                ClassLib = _ClassLib;
            }
            Newtonsoft.Json.Linq.JObject j = new Newtonsoft.Json.Linq.JObject();
            string libnamespace = "";
            // An existing library is read and the class merged into it, keeping its other classes
            // and namespace. An unreadable file aborts the save.
            if (System.IO.File.Exists(_ClassLib))
            {
                j = ReadLib(_ClassLib);
                if (j != null)
                {
                    libnamespace = GetJString(j, "libnamespace");
                }
                else return false;
            }
            if (j == null)
            {
                j = new Newtonsoft.Json.Linq.JObject();
            }
            // The namespace is asked for only when the library has none; cancelling aborts the
            // save.
            if (string.IsNullOrWhiteSpace(libnamespace))
            {
                libnamespaceEmpty = true;
                libnamespace = EnterLibNameSpace(libnamespace);
                if (string.IsNullOrWhiteSpace(libnamespace))
                {
                    if (ClassLibEmpty)
                    {
                        ClassLib = "";
                    }
                    return false;
                }
            }
            j["libnamespace"] = libnamespace;
            Newtonsoft.Json.Linq.JToken cls = j["Classes"];
            if (cls == null || !(cls is Newtonsoft.Json.Linq.JObject))
            {
                cls = new Newtonsoft.Json.Linq.JObject();
                j.Add("Classes", cls);
            }

            // Class names must be unique per library. Another ID with the same ClassName
            // (case-sensitive) blocks the save. The class's own entry is allowed, so re-saving
            // updates it.
            foreach (Newtonsoft.Json.Linq.JProperty p in ((Newtonsoft.Json.Linq.JObject)cls).Properties())
            {
                if (p.Value is Newtonsoft.Json.Linq.JObject)
                {
                    if (GetJString((Newtonsoft.Json.Linq.JObject)p.Value, "ClassName") == ClassName)
                    {
                        if (p.Name != ID.ToString())
                        {
                            MessageBox.Show("Class with name " + ClassName + " already exists in the class lib " + _ClassLib);
                            if (ClassLibEmpty)
                            {
                                ClassLib = "";
                            }
                            if (libnamespaceEmpty)
                                j["libnamespace"] = "";
                            return false;
                        }
                    }
                }
            }
            // Classes are keyed by ID.ToString(), the hyphenated lower-case form, so one class
            // always maps to one entry.
            Newtonsoft.Json.Linq.JToken cl = cls[ID.ToString()];
            if (cl != null)
            {
                cl.Replace(this.ToJSON());
            }
            else
            {
                ((Newtonsoft.Json.Linq.JObject)cls).Add(ID.ToString(), this.ToJSON());
            }
            try
            {
                // The whole library is rewritten as indented JSON in a single call.
                File.WriteAllText(_ClassLib, j.ToString() );
            }
            catch (Exception ex)
            {
                if (ClassLibEmpty)
                {
                    ClassLib = "";
                }
                if (libnamespaceEmpty)
                    j["libnamespace"] = "";

                MessageBox.Show("Unable to save changes!\r\n" + ex.Message);
                return false;
            }
            // With HasChanges cleared, DisplayControls enables Gen, disables Save and strips the
            // '*'. The caption is then rebuilt as "ClassName(file)".
            HasChanges = false;
            DisplayControls();
            if (toolWindowPane != null)
            {
                toolWindowPane.Caption = ClassName + "(" + Path.GetFileName(ClassLib) + ")";
            }
            if (VSselection != null)
            {
                EnvDTE.DTE dte = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE));
                ProjectItem projitem = dte.Solution.FindProjectItem(_ClassLib);
                // The library is added to the selected solution, project or folder only when the
                // solution does not already contain it.
                if (projitem == null)
                {
                    if(VSselection.Object is Solution)
                    {
                        ((Solution)VSselection.Object).AddFromFile(_ClassLib, false);
                    }
                    else if(VSselection.Object is Project)
                    {
                        ((Project)VSselection.Object).ProjectItems.AddFromFile(_ClassLib);
                    }
                    else if(VSselection.Object is ProjectItem)
                    {
                        ((ProjectItem)VSselection.Object).Collection.AddFromFile(_ClassLib);
                    }
                }
            }


            return true;
        }
        /// <summary>
        /// Enter namespace of class
        /// </summary>
        /// <param name="libnamespace"></param>
        /// <returns></returns>
        public string EnterLibNameSpace(string libnamespace)
        {
            // Returns "" when cancelled or closed, because Ok is set only by a valid Ok click. The
            // given libnamespace prefills the box.
            Window dlg1 = new Window() { WindowStartupLocation = WindowStartupLocation.CenterScreen, Width = 500, Height = 150, Title = "Enter Namespace" };
            Grid g_dlg = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            g_dlg.RowDefinitions.Add(new RowDefinition());
            g_dlg.RowDefinitions.Add(new RowDefinition());
            g_dlg.ColumnDefinitions.Add(new ColumnDefinition());
            g_dlg.ColumnDefinitions.Add(new ColumnDefinition());
            dlg1.Content = g_dlg;
            g_dlg.Children.Add(new Label() { HorizontalAlignment = HorizontalAlignment.Right, Content = "Namespace", VerticalAlignment = VerticalAlignment.Center });
            dtovTextBox txNS = new dtovTextBox() { Width = 200, Text = libnamespace };
            g_dlg.Children.Add(txNS);
            Grid.SetColumn(txNS, 1);
            dtovButton bNSOk = new dtovButton() { Width = 70, Content = "Ok", HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
            g_dlg.Children.Add(bNSOk);
            Grid.SetRow(bNSOk, 1);
            dtovButton bNSCancel = new dtovButton() { Width = 70, Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center, IsCancel = true };
            g_dlg.Children.Add(bNSCancel);
            Grid.SetRow(bNSCancel, 1);
            Grid.SetColumn(bNSCancel, 1);
            bNSCancel.Click += (s, a) =>
            {
                dlg1.Close();
            };
            bool Ok = false;
            bNSOk.Click += (s, a) =>
            {
                if (string.IsNullOrWhiteSpace(txNS.Text))
                {
                    MessageBox.Show("Enter Namespace !");
                    return;
                }
                string s1 = txNS.Text.Trim();
                for (int i = 0; i < s1.Length; i++)
                {
                    char c = s1[i];
                    // Allowed characters are letters, digits, '_' and '.'; the first other
                    // character is reported.
                    if (!char.IsLetter(c) && !char.IsDigit(c) && c != '_' && c != '.')
                    {
                        MessageBox.Show("Illegal symbol '" + c.ToString() +"'");
                        return;
                    }
                }
                libnamespace = txNS.Text.Trim();
                Ok = true;
                dlg1.Close();
            };
            dlg1.Owner = GetActiveWindow();
            dlg1.ShowDialog();
            if (!Ok)
            {
                return "";
            }
            return libnamespace;
        }

        /// <summary>
        /// Display status of controls: save menu
        /// </summary>
        public void DisplayControls()
        {
            if (TreePanel != null)
            {
                // The layout method name is editable only when the root has no ClassID (null or
                // empty). The class name is editable only while it is still empty.
                TreePanel.txCreateLayoutMethodName.IsEnabled = TreePanel.Tree.Items.Count >= 1 && (((RalraDorControl)TreePanel.Tree.Items[0]).ClassID ?? Guid.Empty) == Guid.Empty;
                TreePanel.txClassName.IsEnabled = string.IsNullOrWhiteSpace(TreePanel.txClassName.Text);
            }
            CMSave.IsEnabled = this.HasChanges;
            // Generation is offered only when there are no unsaved changes.
            CMGen.IsEnabled = !this.HasChanges;
            if (this.toolWindowPane != null)
            {
                if (this.HasChanges)
                {
                    if (!this.toolWindowPane.Caption.EndsWith("*"))
                        this.toolWindowPane.Caption = this.toolWindowPane.Caption + "*";
                }
                else
                {
                    // Replace removes every '*' in the caption, not only the trailing one.
                    if (this.toolWindowPane.Caption.EndsWith("*"))
                        this.toolWindowPane.Caption = this.toolWindowPane.Caption.Replace("*", "");
                }
            }
        }

        /// <summary>
        /// read class lib from the <paramref name="lib"/> file
        /// </summary>
        /// <param name="lib">full path to class lib (.dtovx)</param>
        /// <returns>json object contains class</returns>
        public static Newtonsoft.Json.Linq.JObject ReadLib(string lib)
        {
            if (!System.IO.File.Exists(lib))
            {
                MessageBox.Show("File " + lib + " not exist");
                return null;
            }
            Newtonsoft.Json.Linq.JObject j = null;
            try
            {
                // A missing or unparseable file shows a message and returns null, so callers must
                // check. A file whose root is not a JSON object also fails here.
                j = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(lib));
            }
            catch (Exception ex)
            {
                MessageBox.Show( ex.Message + " (" + lib + ")");
                return null;
            }
            return j;
        }

        /// <summary>
        /// Gets class from class libraray (json object) 
        /// </summary>
        /// <param name="JLib">class library (json object)</param>
        /// <param name="id">class ID</param>
        /// <param name="libfile"></param>
        /// <returns>json object contains class</returns>
        public static Newtonsoft.Json.Linq.JObject GetLibClass(Newtonsoft.Json.Linq.JObject JLib, Guid id, string libfile = "")
        {
            // Each failed check shows its own message and returns null. A missing class ID fails
            // the last check, since a null token is not a JObject.
            Newtonsoft.Json.Linq.JToken cls = JLib["Classes"];
            if (cls == null)
            {
                MessageBox.Show("Class library " + (string.IsNullOrWhiteSpace(libfile) ? "" : " " + libfile) + "is broken (\"Classes\" object not found)");
                return null;
            }
            if (!(cls is Newtonsoft.Json.Linq.JObject))
            {
                MessageBox.Show("Class library " + (string.IsNullOrWhiteSpace(libfile) ? "" : " " + libfile) + "is broken");
                return null;
            }
            Newtonsoft.Json.Linq.JToken cl = ((Newtonsoft.Json.Linq.JObject)cls)[id.ToString()];
            if (!(cl is Newtonsoft.Json.Linq.JObject))
            {
                MessageBox.Show("Class library " + (string.IsNullOrWhiteSpace(libfile) ? "" : " " + libfile) + "is broken. Class " + id.ToString());
                return null;
            }
            return (Newtonsoft.Json.Linq.JObject)cl;

        }
    }
}
