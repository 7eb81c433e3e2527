/*
 * Compiles C# source at run time with CSharpCodeProvider and runs it through reflection. Eval uses
 * a statement body as the body of a static, object-returning method Eval in class scharpcode.Code.
 * EvalMethod wraps complete member declarations into that same class and calls the named method,
 * either statically or on a new instance. Both first clear the shared static ErrorMessage; on
 * failure they fill it with one line per compiler error and return null. A caller must therefore
 * check ErrorMessage to tell a failed compile from code that returned null.
 */
using Microsoft.VisualStudio;
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;

namespace RalraDor
{
    public static class csharp
    {
        public static string ErrorMessage = "";
        public static string LastCode = "";
        /// <summary>
        /// The body must return a value on every path, because it becomes a method returning
        /// object; for example, "return 1 + 2;" yields a boxed 3. NameSpaces become extra using
        /// directives, and Assemblies are passed to the compiler as references.
        /// </summary>
        public static object Eval(string code, List<string> NameSpaces = null, List<string> Assemblies = null)
        {
            ErrorMessage = "";
            string nscode = "using System;";
            if (NameSpaces != null)
                foreach (string ns in NameSpaces)
                    nscode += "using " + ns + ";";

            nscode += "namespace " + "scharpcode" + "\r\n{" + "\r\n" + "    public class Code\r\n" +
                      "    {\r\n" + "        public static object Eval()\r\n        {\r\n" + code + "\r\n" + "        }\r\n" + "    }\r\n" + "}";

            Microsoft.CSharp.CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters options = new CompilerParameters();
            if (Assemblies != null)
            {
                foreach (string anasm in Assemblies)
                    options.ReferencedAssemblies.Add(anasm);
            }

            options.GenerateInMemory = true;
            CompilerResults results = provider.CompileAssemblyFromSource(options, nscode);
            provider.Dispose();

            if (results.Errors.HasErrors)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (CompilerError error in results.Errors)
                {
                    sb.AppendLine(String.Format("Error ({0}): {1}", error.ErrorNumber, error.ErrorText));
                }

                ErrorMessage = sb.ToString();
                return null;
            }
            System.Reflection.Assembly assembly = results.CompiledAssembly;
            Type scodeType = assembly.GetType("scharpcode.Code");
            // Exceptions thrown by the evaluated code reach the caller wrapped in a
            // TargetInvocationException.
            return scodeType.GetMethod("Eval").Invoke(null, null);
        }

        /// <summary>
        /// methodcode holds complete member declarations. parmtypes picks the overload by exact
        /// parameter types, and parms supplies the arguments. LastCode keeps the generated source.
        /// </summary>
        public static object EvalMethod(string methodname, bool isStatic, object[] parms, Type[] parmtypes, string methodcode, List<string> NameSpaces = null, List<string> Assemblies = null)
        {
            ErrorMessage = "";
            string pcode = "using System;\r\n";
            pcode += "using System.Reflection;\r\n ";
            if (NameSpaces != null)
                foreach (string ns in NameSpaces)
                    pcode += "using " + ns + ";\r\n ";

            pcode += "namespace " + "scharpcode" + "\r\n{";
            pcode += "    public class Code\r\n";
            pcode += "    {\r\n";
            pcode += methodcode + "\r\n";
            pcode += "    }\r\n";
            pcode += "}";

            LastCode = pcode;
            Microsoft.CSharp.CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters options = new CompilerParameters();
            if (Assemblies != null)
            {
                foreach (string anasm in Assemblies)
                    options.ReferencedAssemblies.Add(anasm);
            }

            options.GenerateInMemory = false;
            CompilerResults results = provider.CompileAssemblyFromSource(options, pcode);
            provider.Dispose();

            if (results.Errors.HasErrors)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (CompilerError error in results.Errors)
                {
                    sb.AppendLine(String.Format("Error ({0}): {1}", error.ErrorNumber, error.ErrorText));
                }

                ErrorMessage = sb.ToString();
                return null;
            }
            System.Reflection.Assembly assembly = results.CompiledAssembly;
            Type scodeType = assembly.GetType("scharpcode.Code");
            // If no method matches methodname and parmtypes, GetMethod returns null and the call
            // throws. The instance path needs a public parameterless constructor on Code, which
            // exists only if methodcode declares no other constructor.
            if (isStatic)
                return scodeType.GetMethod(methodname, parmtypes).Invoke(null, parms);
            else
            {
                object obj = assembly.CreateInstance("scharpcode.Code");
                return scodeType.GetMethod(methodname, parmtypes).Invoke(obj, parms);
            }
        }
    }
}
