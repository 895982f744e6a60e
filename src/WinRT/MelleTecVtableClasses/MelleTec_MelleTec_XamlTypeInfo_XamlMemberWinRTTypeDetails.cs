/*
 * Declares the interface table that lets XamlMember objects be exposed to WinRT. It has a single
 * entry, which pairs the IXamlMember IID with the vtable that turns WinRT calls into calls on the
 * .NET object.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.InteropServices;
using global::WinRT;
using global::MelleTec.MelleTec_XamlTypeInfo;

namespace WinRT.MelleTecVtableClasses
{

    [global::System.CodeDom.Compiler.GeneratedCode("WinRT.Interop.Generator", "3.0.8.0")]
    internal sealed class MelleTec_MelleTec_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Builds a new one-element array on each call.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                }
            };
        }
    }
}
#pragma warning restore
