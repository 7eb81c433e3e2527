/*
 * Checks csharp.EvalMethod with init-style code run against a StringBuilder. Code that compiles
 * runs on the passed object and yields null with an empty ErrorMessage. Code that fails to compile
 * yields null with the compiler diagnostic in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RalraDor;
using Xunit;

namespace TalnoRia.Tests
{
    // "C# init ...": RalraDorControl.InitCode wraps the user's code in an instance method InitProp taking the control
    public class CSharpEvalTests
    {
        [Fact]
        public void EvalMethodRunsTheInitCodeOnTheArgument()
        {
            var control = new StringBuilder("btn1");
            string code = "public void InitProp(System.Text.StringBuilder btn1) {btn1.Append(string.Join(\",\", new List<int> { 1, 2 }));}";

            // The namespace list makes List<int> resolve inside the snippet.
            object result = csharp.EvalMethod("InitProp", false, new object[] { control }, new Type[] { control.GetType() }, code, new List<string> { "System.Collections.Generic" }, new List<string>());

            // InitProp returns void, so there is no result object.
            Assert.Null(result);
            Assert.Equal("", csharp.ErrorMessage);
            // string.Join gives "1,2", appended to the starting "btn1", which makes "btn11,2".
            Assert.Equal("btn11,2", control.ToString());
        }

        [Fact]
        public void EvalMethodGivesNullAndTheCompilerErrorWhenTheCodeDoesNotCompile()
        {
            var control = new StringBuilder();
            // StringBuilder has no Width member, so compiling fails with error CS1061.
            string code = "public void InitProp(System.Text.StringBuilder btn1) {btn1.Width = 50;}";

            object result = csharp.EvalMethod("InitProp", false, new object[] { control }, new Type[] { control.GetType() }, code, new List<string>(), new List<string>());

            Assert.Null(result);
            Assert.Contains("CS1061", csharp.ErrorMessage);
            Assert.Contains("Width", csharp.ErrorMessage);
        }
    }
}
