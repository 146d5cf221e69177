using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Dordator.Tests;

/// <summary>
/// The Windows desktop assemblies (WindowsBase, PresentationFramework, ...) are not on Linux. The
/// client names their types in signatures and generic constraints that the runtime resolves when it
/// loads a class (Localization.L's WithText&lt;T&gt; where T : DependencyObject), although the paths under
/// test never use them. Each such load is answered with an empty shell of the same identity that
/// declares the same public top-level types, read from the reference pack; nothing in it runs.
/// </summary>
internal static class DesktopAssemblies
{
    private static readonly string? Pack = typeof(DesktopAssemblies).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DesktopReferencePack")?.Value;
    private static readonly ConcurrentDictionary<string, Assembly?> Shells = new();

    [ModuleInitializer]
    internal static void Register() => AssemblyLoadContext.Default.Resolving += (_, name) =>
        Pack is null || name.Name is null ? null : Shells.GetOrAdd(name.Name, Load);

    private static Assembly? Load(string name)
    {
        var path = Path.Combine(Pack!, name + ".dll");
        if (!File.Exists(path)) return null;
        var identity = AssemblyName.GetAssemblyName(path);
        var builder = new PersistedAssemblyBuilder(identity, typeof(object).Assembly);
        var module = builder.DefineDynamicModule(name);
        using (var pe = new PEReader(File.OpenRead(path)))
        {
            var metadata = pe.GetMetadataReader();
            foreach (var handle in metadata.TypeDefinitions)
            {
                var type = metadata.GetTypeDefinition(handle);
                if (!type.GetDeclaringType().IsNil || (type.Attributes & TypeAttributes.VisibilityMask) != TypeAttributes.Public) continue;
                var fullName = metadata.GetString(type.Namespace) + "." + metadata.GetString(type.Name);
                var baseName = type.BaseType.Kind == HandleKind.TypeReference
                    ? metadata.GetString(metadata.GetTypeReference((TypeReferenceHandle)type.BaseType).Name) : "";
                if ((type.Attributes & TypeAttributes.Interface) != 0)
                    module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract).CreateType();
                else if (baseName == "Enum")
                    module.DefineEnum(fullName, TypeAttributes.Public, typeof(int)).CreateType();
                else if (baseName == "ValueType")
                    module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType)).CreateType();
                else
                {
                    var shell = module.DefineType(fullName, TypeAttributes.Public | TypeAttributes.Class);
                    var arity = type.GetGenericParameters().Count;
                    if (arity > 0) shell.DefineGenericParameters([.. Enumerable.Range(0, arity).Select(i => "T" + i)]);
                    shell.CreateType();
                }
            }
        }
        var image = new MemoryStream();
        builder.Save(image);
        image.Position = 0;
        // The default context already lists the framework's own WindowsBase facade, so the shells
        // live in a context of their own.
        return new AssemblyLoadContext("desktop shells").LoadFromStream(image);
    }
}
