using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Brimeto.Tests.Cloud
{
    /// <summary>
    /// The 3D Warehouse material request tells the user the outcome with a WPF MessageBox, and WPF
    /// is not in this test host. The WPF assembly that holds MessageBox is answered here with one made
    /// on the spot that holds only MessageBox.Show(text, caption, button, image) and its three enums:
    /// Show records the message in <see cref="Shown"/> and returns the empty answer. Any code that
    /// used WPF for more (a window) would still fail.
    /// </summary>
    public static class MessageBoxes
    {
        public static List<(string Caption, string Text)> Shown { get; } = new();

        public static void Record(string text, string caption)
        {
            lock (Shown)
                Shown.Add((caption, text));
        }

        [ModuleInitializer]
        internal static void AnswerPresentationFramework() =>
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "PresentationFramework" && name.Version?.Major > 4 ? s_presentationFramework.Value : null;

        private static readonly Lazy<Assembly> s_presentationFramework = new(() =>
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName("PresentationFramework") { Version = new Version(8, 0, 0, 0) }, typeof(object).Assembly);
            ModuleBuilder module = builder.DefineDynamicModule("PresentationFramework");
            Type Enum(string name) => module.DefineEnum("System.Windows." + name, TypeAttributes.Public, typeof(int)).CreateType();
            Type button = Enum("MessageBoxButton"), image = Enum("MessageBoxImage"), result = Enum("MessageBoxResult");
            TypeBuilder messageBox = module.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Abstract);
            MethodBuilder show = messageBox.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, result,
                new[] { typeof(string), typeof(string), button, image });
            ILGenerator il = show.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, typeof(MessageBoxes).GetMethod(nameof(Record)));
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            messageBox.CreateType();
            using var assembly = new MemoryStream();
            builder.Save(assembly);
            assembly.Position = 0;
            return new AssemblyLoadContext("PresentationFramework stand-in").LoadFromStream(assembly);
        });
    }
}
