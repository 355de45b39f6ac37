/*
 * Reads an assembly's version number and its AssemblyDescription text, giving empty strings for a
 * null assembly.
 */
using System.Reflection;

namespace Agilent.SA.Utils
{
    /// <summary>Version and description of an assembly; "" when there is no assembly.</summary>
    public static class AssemblyUtil
    {
        public static string GetVersion(Assembly assembly)
        {
            return assembly == null ? string.Empty : assembly.GetName().Version.ToString();
        }

        public static string GetDescription(Assembly assembly)
        {
            var description = assembly == null ? null
                : (AssemblyDescriptionAttribute)assembly.GetCustomAttribute(typeof(AssemblyDescriptionAttribute));
            // An assembly without the description attribute also gives an empty string.
            return description == null ? string.Empty : description.Description;
        }
    }
}
