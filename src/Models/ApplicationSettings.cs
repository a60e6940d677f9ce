/*
 * Supplies the product name and a version string read from the executing assembly's informational
 * version attribute on each get, falling back to a fixed value when the attribute is absent.
 */
using System.Reflection;

namespace DrareTia.Models
{
    public class ApplicationSettings
    {
        public string Version
        {
            get => GetAssemblyVersion();
            set { }
        }

        public static string GetAssemblyVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            string version = attribute?.InformationalVersion ?? "1000";

            // Build metadata after '+' is cut, so "2.1.0+abc" yields "2.1.0"; a '+' at index 0 is
            // kept.
            int plusIndex = version.IndexOf('+');
            if (plusIndex > 0)
            {
                version = version.Substring(0, plusIndex);
            }
            return version;
        }

        public string ProductName { get; set; } = "Fenrario Interactive Board";
    }
}
