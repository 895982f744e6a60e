/*
 * Tells the WinRT ComWrappers layer which COM interfaces to expose when NetworkPage's binding
 * object is handed to native XAML. GetExposedInterfaces builds a new array on every call. The
 * array pairs each interface IID with the vtable that routes native calls back into the managed
 * object.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;
using global::WinRT;

namespace WinRT.MelleTecVtableClasses
{

    [global::System.CodeDom.Compiler.GeneratedCode("WinRT.Interop.Generator", "3.0.8.0")]
    internal sealed class MelleTec_Views_NetworkPage_NetworkPage_obj1_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes NetworkPage's x:Bind bindings object to WinRT as IComponentConnector and
        /// IDataTemplateComponent, the two interfaces XAML calls it through.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // The IID and the vtable come from the same ABI methods class. A mismatched
                    // pair would send native calls for one interface through another interface's
                    // method slots.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
                }
            };
        }
    }
}
