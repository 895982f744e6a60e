using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MelleTec.Models;

/// <summary>账户类型。</summary>
public enum AccountType
{
    Offline,
    Microsoft
}

/// <summary>一个已保存的玩家账户（离线或 Microsoft），保存在 accounts.json。</summary>
public class Account : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isCurrent;

    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AccountType Type { get; set; }
    public string PlayerName { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string Xuid { get; set; } = "";

    /// <summary>卡片上显示的账户类型。</summary>
    [JsonIgnore]
    public string TypeDisplay => Type == AccountType.Microsoft ? "Microsoft 账户" : "离线账户";

    /// <summary>账户页中被选中的卡片（不保存）。</summary>
    [JsonIgnore]
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>是否为当前账户（不保存）。</summary>
    [JsonIgnore]
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
