/*
 * Wraps one stored token as a list row, turning presence changes into status text, a status brush,
 * a masked token and a rebuilt server collection. Update is the only method that changes state: it
 * stores the new state and reason, refills Servers from the change's snapshot, then raises
 * PropertyChanged for each computed property. Those properties read only the private fields and
 * Servers, so bound views see new values only after Update runs.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using SydeVex.Core;
using SydeVex.Client.ViewModels;

namespace SydeVex.Client.Services;

/// <summary>
/// Grupuje stan tokena i deklarowane serwery dla pojedynczego wizualnego wiersza listy.
/// </summary>
public sealed class TokenViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// CreateBrush freezes each brush, which makes it read-only in WPF and usable from any thread,
    /// so every row can share these static instances.
    /// </summary>
    internal static readonly Brush SuccessBrush = CreateBrush(34, 197, 94);
    internal static readonly Brush WarningBrush = CreateBrush(245, 158, 11);
    internal static readonly Brush ErrorBrush = CreateBrush(239, 68, 68);
    internal static readonly Brush MutedBrush = CreateBrush(148, 163, 184);

    private PresenceState _state;
    private bool _hasAuthoritativeServerList;
    private string _reason = string.Empty;

    public ObservableCollection<ServerViewModel> Servers { get; } = new();

    public TokenViewModel(StoredToken token)
    {
        Id = token.Id;
        Token = token.Value;
    }

    public Guid Id { get; }

    public string Token { get; }

    /// <summary>
    /// Skrócony odcisk zapobiega przypadkowemu ujawnieniu pełnego tokena na ekranie.
    /// </summary>
    public string MaskedToken => Token.Length <= 10
        ? new string('•', Token.Length)
        : Token.Substring(0, 6) + "..." + Token.Substring(Token.Length - 4);

    public string StateText => _state switch
    {
        PresenceState.Online => "Подключено",
        PresenceState.Connecting => "Подключение",
        PresenceState.Rejected => "Токен отклонён",
        PresenceState.InvalidIdentity => "Ошибка идентификации устройства",
        PresenceState.Offline => "Нет связи",
        _ => "Не настроен"
    };

    public Brush StateBrush => _state switch
    {
        PresenceState.Online => SuccessBrush,
        PresenceState.Connecting => WarningBrush,
        PresenceState.Rejected => ErrorBrush,
        PresenceState.InvalidIdentity => ErrorBrush,
        PresenceState.Offline => WarningBrush,
        _ => MutedBrush
    };

    /// <summary>
    /// States other than Connecting and Online show the reason from the last Update, or a waiting
    /// message when that reason is null, empty or whitespace.
    /// </summary>
    public string DetailText => _state switch
    {
        PresenceState.Connecting => "Соединяемся с access.portal.example",
        PresenceState.Online => "Связь с access.portal.example установлена",
        _ => string.IsNullOrWhiteSpace(_reason) ? "Ожидание подключения" : _reason
    };

    /// <summary>
    /// True only for an Online token with no servers, so a token that is still connecting is not
    /// shown as having an empty list.
    /// </summary>
    public bool HasNoServers => _state == PresenceState.Online && Servers.Count == 0;

    /// <summary>
    /// Odróżnia prawdziwie pustą listę serwerów od tokena, dla którego lista nie została jeszcze otrzymana.
    /// </summary>
    public bool HasAuthoritativeServerList => _hasAuthoritativeServerList;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(PresenceChangedEventArgs change)
    {
        _state = change.Current;
        _reason = change.Reason;
        // The flag is never reset to false, so after a snapshot or a rejection, later Offline or
        // Connecting changes keep it true.
        if ((change.Current == PresenceState.Online && change.Snapshot is not null) ||
            change.Current == PresenceState.Rejected)
        {
            _hasAuthoritativeServerList = true;
        }
        // Clearing on every update means a change without a snapshot empties the list, and
        // Rejected or InvalidIdentity leave it empty even when a snapshot is present.
        Servers.Clear();

        if (change.Snapshot is not null &&
            change.Current is not PresenceState.Rejected and not PresenceState.InvalidIdentity)
        {
            foreach (var server in change.Snapshot.Servers)
            {
                Servers.Add(new ServerViewModel(server));
            }
        }

        // Raised only after all fields and Servers are updated, so handlers read consistent
        // values.
        Notify(nameof(StateText));
        Notify(nameof(StateBrush));
        Notify(nameof(DetailText));
        Notify(nameof(HasNoServers));
        Notify(nameof(HasAuthoritativeServerList));
    }

    public PresenceState State => _state;

    private void Notify(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private static Brush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
