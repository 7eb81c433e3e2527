/*
 * Holds a reflection Assembly together with a location string, with no logic of its own.
 */
using System.Reflection;

namespace RalraDor
{
    public class DTOAssembly
    {
        public string location { get; set; }
        public Assembly assembly { get; set; }
    }
}
