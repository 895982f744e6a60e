using MelleTec.Views;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace MelleTec.MelleTec_XamlTypeInfo;

/// <summary>
/// 为 XAML 框架提供本程序页面的类型信息（Frame 导航时据此创建页面），其余类型交给 WinUI 控件库的提供程序。
/// </summary>
internal partial class XamlTypeInfoProvider
{
    private static readonly PageXamlType PageBase = new(typeof(Page), null, null);

    private readonly Dictionary<string, IXamlType> _pages = new IXamlType[]
    {
        UserPage<MainPage>(), UserPage<AccountPage>(), UserPage<SelectVersionPage>(),
        UserPage<VersionDownloadPage>(), UserPage<VersionManagePage>(), UserPage<NetworkPage>(),
        UserPage<SettingsPage>(), UserPage<LogPage>(), UserPage<AboutPage>(),
    }.ToDictionary(t => t.FullName);

    private IXamlMetadataProvider? _controlsProvider;

    private IXamlMetadataProvider ControlsProvider =>
        _controlsProvider ??= new Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();

    public IXamlType GetXamlTypeByType(Type type)
    {
        if (type?.FullName is null) return null;
        return _pages.GetValueOrDefault(type.FullName) ?? ControlsProvider.GetXamlType(type);
    }

    public IXamlType GetXamlTypeByName(string typeName)
    {
        if (string.IsNullOrEmpty(typeName)) return null;
        return _pages.GetValueOrDefault(typeName) ?? ControlsProvider.GetXamlType(typeName);
    }

    private static PageXamlType UserPage<T>() where T : Page, new() => new(typeof(T), PageBase, () => new T());
}

/// <summary>
/// 页面类型（及其基类 Page）的 XAML 类型信息：只会创建实例，没有可供 XAML 查询的成员。
/// </summary>
internal sealed class PageXamlType(Type type, IXamlType? baseType, Func<object>? activator) : IXamlType
{
    public Type UnderlyingType => type;
    public string FullName => type.FullName!;
    public IXamlType BaseType => baseType;
    public bool IsConstructible => activator is not null;
    public object ActivateInstance() => activator?.Invoke();

    public IXamlType BoxedType => null;
    public IXamlMember ContentProperty => null;
    public IXamlType ItemType => null;
    public IXamlType KeyType => null;
    public bool IsArray => false;
    public bool IsBindable => false;
    public bool IsCollection => false;
    public bool IsDictionary => false;
    public bool IsMarkupExtension => false;
    public IXamlMember GetMember(string name) => null;
    public object CreateFromString(string value) => null;
    public void AddToMap(object instance, object key, object value) { }
    public void AddToVector(object instance, object value) { }
    public void RunInitializer() { }
}
