/*
 * Declares the interface table for XamlMetaDataProvider, and the provider itself, which answers
 * XAML type queries by Type or by full name. Both GetXamlType overloads go to one
 * XamlTypeInfoProvider, created on first use and kept in a private field. GetXmlnsDefinitions
 * returns an empty array rather than null, so no XML namespace is mapped to a CLR namespace here.
 * The table lists only IXamlMetadataProvider, which matches the runtime class name in the
 * provider's attributes. The App class passes its own metadata queries to an instance of this
 * provider.
 */
using global::System;
using global::Microsoft.UI.Xaml.Markup;
using global::System.CodeDom.Compiler;
using global::Windows.ApplicationModel.Activation;
using global::Microsoft.UI.Xaml;
using global::ABI.Microsoft.UI.Xaml.Markup;
using global::System.Runtime.InteropServices;
using global::WinRT;
using global::MelleTec.MelleTec_XamlTypeInfo;
namespace WinRT.MelleTecVtableClasses
{
    /// <summary>
    /// Named by XamlMetaDataProvider's WinRTExposedType attribute. It gives the single interface
    /// entry through which WinRT code calls the provider.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("WinRT.Interop.Generator", "3.0.8.0")]
    internal sealed class MelleTec_MelleTec_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                }
            };
        }
    }
}
namespace MelleTec.MelleTec_XamlTypeInfo
{
    /// <summary>
    /// 提供有关应用程序可能会使用的 XAML 类型的信息。
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2604")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.MelleTecVtableClasses.MelleTec_MelleTec_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Filled by the Provider getter on first access and reused afterwards.
        /// </summary>
        private XamlTypeInfoProvider _provider;
        private XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider is null)
                {
                    _provider = new XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        /// <summary>
        /// 检索指定类型的相应 <see cref="global::Microsoft.UI.Xaml.Markup.IXamlType"/>。
        /// </summary>
        /// <param name="type">实现 <see cref="global::System.Type"/>。</param>
        /// <returns>尝试表示具有指定类型的元数据的 <see cref="global::Microsoft.UI.Xaml.Markup.IXamlType"/>。</returns>
        [Windows.Foundation.Metadata.DefaultOverload]

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // The DefaultOverload attribute above marks this Type version as the one WinRT uses
            // for the two same-named GetXamlType methods.
            return Provider.GetXamlTypeByType(type);
        }

        /// <summary>
        /// 检索具有指定全名的相应 <see cref="global::Microsoft.UI.Xaml.Markup.IXamlType"/>。
        /// </summary>
        /// <param name="fullName">类型的全名。</param>
        /// <returns>尝试表示具有指定全名的元数据的 <see cref="global::Microsoft.UI.Xaml.Markup.IXamlType"/>。</returns>
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        /// <summary>
        /// 返回 XML 命名空间定义的表以定义 XML 命名空间和 CLR 命名空间之间的对应关系。
        /// </summary>
        /// <returns>XML 命名空间映射定义。</returns>
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // A zero-length array, so callers can loop over it without checking for null.
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
