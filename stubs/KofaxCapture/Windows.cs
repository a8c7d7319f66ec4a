// Stand-ins for Windows' registry and COM release, which throw PlatformNotSupportedException off Windows.
// They are in namespace CEConnectorKC, so that ExportWrapper's own lines resolve to them unchanged.
// The registry is the folder Registry/HKEY_LOCAL_MACHINE in KOFAX_STANDIN_DIR: a key is a folder, a value a file.
using System;
using System.IO;

namespace CEConnectorKC
{
    public static class Registry
    {
        public static RegistryKey LocalMachine => new RegistryKey(Path.Combine(Environment.GetEnvironmentVariable("KOFAX_STANDIN_DIR") ?? "", "Registry", "HKEY_LOCAL_MACHINE"));
    }

    public class RegistryKey
    {
        private readonly string path;

        internal RegistryKey(string path)
        {
            this.path = path;
        }

        /// <returns>The subkey, or null where it does not exist</returns>
        public RegistryKey OpenSubKey(string name)
        {
            string subKey = Path.Combine(path, name.Replace('\\', '/'));
            return Directory.Exists(subKey) ? new RegistryKey(subKey) : null;
        }

        /// <returns>The value, or null where it does not exist</returns>
        public object GetValue(string name)
        {
            string value = Path.Combine(path, name);
            return File.Exists(value) ? File.ReadAllText(value).Trim() : null;
        }
    }

    public static class Marshal
    {
        /// <summary>
        /// Stand-in objects hold no COM references: there is nothing to release
        /// </summary>
        public static int FinalReleaseComObject(object o)
        {
            return 0;
        }
    }
}
