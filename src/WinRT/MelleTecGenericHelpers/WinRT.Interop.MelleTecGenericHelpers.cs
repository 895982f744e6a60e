/*
 * Registers two lookups with the WinRT ComWrappers support when the module loads, so that
 * instances of three .NET types can be passed to WinRT code. Both lookups switch on the type's
 * name. The first returns the COM interface entries, each an IID paired with a vtable pointer. The
 * second returns the WinRT runtime class name reported for the type. SingleItemReadOnlyList and
 * ReadOnlyList appear as bindable vectors backed by the IList and IEnumerable entries, and
 * MemoryStream appears as IClosable backed by the IDisposable entry. Any other type gets null from
 * both lookups, so these lookups supply nothing for it.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;
using global::System.Collections;
using global::Windows.Foundation;
using global::Windows.Foundation.Collections;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls.Primitives;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Interop;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Media.Animation;
using global::Microsoft.UI.Xaml.Navigation;
using global::System.Collections.Specialized;
using global::WinRT;

namespace WinRT.MelleTecGenericHelpers
{
    [global::System.CodeDom.Compiler.GeneratedCode("WinRT.SourceGenerator", "3.0.8.0")]
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// As a module initializer this runs once, before other code in the module is used, so both
        /// lookups are registered before any of these objects are marshalled.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // Matches on type.ToString(), which for these non-generic types is the
            // namespace-qualified name. A type whose name differs, even in namespace, falls to the
            // null arm.
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup((type) => type.ToString() switch
{
    "System.Collections.Specialized.SingleItemReadOnlyList" => [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry()
                    {
                        IID = global::ABI.System.Collections.IListMethods.IID,
                        Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                    },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry()
                    {
                        IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                        Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                    }],
    "System.Collections.Specialized.ReadOnlyList" => [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry()
                    {
                        IID = global::ABI.System.Collections.IListMethods.IID,
                        Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                    },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry()
                    {
                        IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                        Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                    }],
    "System.IO.MemoryStream" => [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry()
                    {
                        IID = global::ABI.System.IDisposableMethods.IID,
                        Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                    }],
    _ => null,
});
            // Each class name here should agree with the interface entries above it:
            // IBindableVector for the two list types, which expose IList and IEnumerable, and
            // IClosable for MemoryStream, which exposes IDisposable.
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup((type) => type.ToString() switch
{
    "System.Collections.Specialized.SingleItemReadOnlyList" => "Microsoft.UI.Xaml.Interop.IBindableVector",
    "System.Collections.Specialized.ReadOnlyList" => "Microsoft.UI.Xaml.Interop.IBindableVector",
    "System.IO.MemoryStream" => "Windows.Foundation.IClosable",
    _ => null,
});
        }
    }
}
#pragma warning restore
