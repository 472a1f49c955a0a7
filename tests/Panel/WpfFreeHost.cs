using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Brimeto.Tests.Panel
{
    /// <summary>
    /// The panel's handlers keep a WPF Dispatcher to post their results to the panel. The tests leave
    /// it unset, so none is ever made, but compiling a handler's Execute at run time still loads the
    /// Dispatcher type, and WPF is not in this test host. The WPF assembly that names it is answered
    /// here with one made on the spot that holds an empty Dispatcher type and nothing else: any code
    /// that really used WPF would still fail.
    /// </summary>
    internal static class WpfFreeHost
    {
        [ModuleInitializer]
        internal static void AnswerWindowsBase() =>
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "WindowsBase" && name.Version?.Major > 4 ? s_windowsBase.Value : null;

        private static readonly Lazy<Assembly> s_windowsBase = new(() =>
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName("WindowsBase") { Version = new Version(8, 0, 0, 0) }, typeof(object).Assembly);
            ModuleBuilder module = builder.DefineDynamicModule("WindowsBase");
            module.DefineType("System.Windows.Threading.Dispatcher", TypeAttributes.Public | TypeAttributes.Sealed).CreateType();
            using var image = new MemoryStream();
            builder.Save(image);
            image.Position = 0;
            return new AssemblyLoadContext("WindowsBase stand-in").LoadFromStream(image);
        });
    }
}
