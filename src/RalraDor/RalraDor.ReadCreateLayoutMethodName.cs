/*
 * Finds the name of the layout-creation method for a class by loading JSON class libraries and
 * following parent-class links until it reaches a class with a RootControl. Parsed libraries are
 * cached in the caller's dictionary, and each visited library's namespace is added to the caller's
 * list. Errors are shown in a message box and return an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Newtonsoft.Json.Linq;

namespace RalraDor
{
    public partial class RalraDor : Grid, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Recurses once per parent link, and each step may load the library file named by
        /// ParentClassLib.
        /// </summary>
        private static string ReadCreateLayoutMethodName(Guid ClassID, string lib, Dictionary<string, JObject> libcache, List<string> namespaces)
        {
            JObject jobj = null;
            // A file that fails to parse is not cached, so a later call tries to read it again and
            // shows the message again.
            if (!libcache.ContainsKey(lib))
            {
                try
                {
                    jobj = JObject.Parse(File.ReadAllText(lib));
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + " (" + lib + ")");
                    return "";
                }
                libcache.Add(lib, jobj);
            }
            else
            {
                jobj = libcache[lib];
            }
            var Classes = jobj["Classes"];
            if (Classes == null)
            {
                MessageBox.Show("Class library " + lib + " is broken (\"Classes\" object not found)");
                return "";
            }
            var libnamespace = GetJString(jobj, "libnamespace");
            if (!string.IsNullOrEmpty(libnamespace))
            {
                // Duplicates are skipped, so namespaces appear in the order first visited, from
                // child class to root class.
                if (!namespaces.Contains(libnamespace))
                    namespaces.Add(libnamespace);
            }
            // The first class entry whose ClassID matches is used.
            foreach (var obj in ((JObject)Classes).Properties())
            {
                var c = Classes[obj.Name];
                if (GetJGuid(c, "ClassID") == ClassID)
                {
                    var pcid = GetJGuid(c, "ParentClassID");
                    if (!IsGuidEmpty(pcid))
                    {
                        return ReadCreateLayoutMethodName(pcid.Value, GetJString(c, "ParentClassLib"), libcache, namespaces);
                    }
                    else
                    {
                        var rootc = (JObject)c["RootControl"];
                        if (rootc == null)
                        {
                            MessageBox.Show("RootControl not found");
                            return "";                            
                        }
                        else
                            return GetJString(rootc, "CreateLayoutMethodName");
                    }
                }
            }
            // Reached when no class in this library has the ID, which gives the default name
            // rather than an error.
            return "CreateLayout";
        }
    }
}
