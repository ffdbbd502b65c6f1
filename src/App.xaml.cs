/*
 * Supplies dependent assemblies the runtime cannot find by loading them from resources embedded in
 * this executable. The handler is hooked in the constructor so that it is in place before later
 * code needs those assemblies.
 */
using System;
using System.Windows;
using System.Reflection;

namespace Updater
{
    public partial class App : System.Windows.Application
    {
        private App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// достает нужную библиотеку из ресурсов.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(args.Name);
            // For example, a request for Foo.resources with culture ru maps to
            // ru\Updater.Resources.Foo.dll, while an invariant-culture request uses the bare
            // resource name.
            var path = "Updater.Resources." + assemblyName.Name.Replace(".resources", "") + ".dll";
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = $"{assemblyName.CultureInfo}\\{path}";
            }

            using (var stream = executingAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    return null;
                }
                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
    }
}
