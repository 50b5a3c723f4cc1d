using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Welvidor.Utils
{
    /// <summary>
    /// Version and folder of the plug-in. All of its assemblies share one version and are
    /// installed in one folder.
    /// </summary>
    public class InstallationInfo
    {
        private static readonly InstallationInfo instance = new InstallationInfo();

        private readonly Assembly assembly = typeof(InstallationInfo).Assembly;

        public static InstallationInfo GetInstance()
        {
            return instance;
        }

        public Version GetApplicationVersion()
        {
            return assembly.GetName().Version;
        }

        public string GetInstallationDirectory()
        {
            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// The process's entry assembly. Inside AutoCAD the entry is native, so the assembly that
        /// calls this method stands in for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Assembly GetEntryAssembly()
        {
            return Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
        }
    }
}
