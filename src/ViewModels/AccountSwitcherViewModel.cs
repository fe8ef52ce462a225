/*
 * Lists the locally saved accounts for switching, most recent login first, and turns the user's
 * choices into events or store calls. The constructor reads the signed-in username from AuthStore
 * and starts loading from SessionStore without awaiting, so the list fills in later.
 * SelectedAccount drives both command guards: logging in needs a stored password and an account
 * other than the current one, and removing needs a stored password and a different username.
 * Logging in raises LoginRequested with a copy of the entry and re-saves remembered accounts with
 * the current time, while removal asks for confirmation first.
 */
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using System.Collections.ObjectModel;
using System.Windows;

namespace SecurityChat.Client.ViewModels;

public sealed class AccountSwitcherViewModel : ViewModelBase
{
    private readonly SessionStore _sessionStore;
    private readonly AuthStore _authStore;
    /// <summary>
    /// Only decides the text of the back button.
    /// </summary>
    private readonly bool _fromWorkspace;
    private AccountListItem? _selectedAccount;
    /// <summary>
    /// Read once at construction; each loaded entry is compared with it to mark the current account
    /// and to block its removal.
    /// </summary>
    private string _currentUsername = string.Empty;

    public AccountSwitcherViewModel(SessionStore sessionStore, AuthStore authStore, bool fromWorkspace = false)
    {
        _sessionStore = sessionStore;
        _authStore = authStore;
        _fromWorkspace = fromWorkspace;
        _currentUsername = authStore.CurrentSession?.Username ?? string.Empty;

        Accounts = new ObservableCollection<AccountListItem>();

        // This guard repeats CanLogin's condition, so the two must change together; it reads only
        // SelectedAccount, which is why its setter raises CanExecuteChanged.
        LoginSelectedCommand = new AsyncRelayCommand(LoginSelectedAsync, () => SelectedAccount != null && SelectedAccount.HasPassword && !SelectedAccount.IsCurrentAccount);
        AddNewAccountCommand = new RelayCommand(() => AddNewAccountRequested?.Invoke());
        RemoveAccountCommand = new AsyncRelayCommand(RemoveAccountAsync, () => SelectedAccount != null && SelectedAccount.Username != _currentUsername && SelectedAccount.HasPassword);
        BackCommand = new RelayCommand(() => BackRequested?.Invoke());

        // The task is discarded, so the constructor returns with Accounts still empty, and
        // SelectedAccount is set once loading completes.
        _ = LoadAccountsAsync();
    }

    public ObservableCollection<AccountListItem> Accounts { get; }
    public string BackButtonText => _fromWorkspace ? "返回" : "返回登录";

    public AccountListItem? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Dependent properties and command guards are refreshed only when SetProperty reports
            // that the selection changed.
            if (SetProperty(ref _selectedAccount, value))
            {
                OnPropertyChanged(nameof(CanLogin));
                OnPropertyChanged(nameof(CanRemove));
                LoginSelectedCommand.RaiseCanExecuteChanged();
                RemoveAccountCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanLogin => SelectedAccount != null && SelectedAccount.HasPassword && !SelectedAccount.IsCurrentAccount;
    public bool CanRemove => SelectedAccount != null && SelectedAccount.Username != _currentUsername && SelectedAccount.HasPassword;

    public AsyncRelayCommand LoginSelectedCommand { get; }
    public RelayCommand AddNewAccountCommand { get; }
    public AsyncRelayCommand RemoveAccountCommand { get; }
    public RelayCommand BackCommand { get; }

    public event Action<AccountInfo>? LoginRequested;
    public event Action? AddNewAccountRequested;
    public event Action? BackRequested;

    private async Task LoadAccountsAsync()
    {
        var accounts = await _sessionStore.LoadAccountsAsync();
        Accounts.Clear();
        // For example, entries last used at 09:00 and 10:00 are listed 10:00 first.
        foreach (var account in accounts.OrderByDescending(a => a.LastLoginAt))
        {
            Accounts.Add(new AccountListItem
            {
                Username = account.Username,
                UserId = account.UserId,
                EncryptedPassword = account.EncryptedPassword,
                RememberPassword = account.RememberPassword,
                LastLoginAt = account.LastLoginAt,
                HasPassword = !string.IsNullOrEmpty(account.EncryptedPassword),
                IsCurrentAccount = account.Username == _currentUsername
            });
        }

        // The fallback picks another account with a password, then any account with a password
        // (possibly the current one), then the first entry, and null when the list is empty.
        SelectedAccount = Accounts.FirstOrDefault(x => !x.IsCurrentAccount && x.HasPassword)
                          ?? Accounts.FirstOrDefault(x => x.HasPassword)
                          ?? Accounts.FirstOrDefault();
        OnPropertyChanged(nameof(CanLogin));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(BackButtonText));
    }

    private async Task LoginSelectedAsync()
    {
        if (SelectedAccount == null) return;
        var accountInfo = new AccountInfo
        {
            Username = SelectedAccount.Username,
            UserId = SelectedAccount.UserId,
            EncryptedPassword = SelectedAccount.EncryptedPassword,
            RememberPassword = SelectedAccount.RememberPassword,
            LastLoginAt = SelectedAccount.LastLoginAt
        };
        // Listeners get a new AccountInfo rather than the list item itself.
        LoginRequested?.Invoke(accountInfo);
        // Only remembered accounts are saved again, stamped with DateTime.Now, so the next load
        // lists them first.
        if (SelectedAccount.RememberPassword)
        {
            await _sessionStore.SaveAccountAsync(new SessionInfo
            {
                Username = SelectedAccount.Username,
                UserId = SelectedAccount.UserId,
                EncryptedPassword = SelectedAccount.EncryptedPassword,
                RememberPassword = SelectedAccount.RememberPassword,
                LastLoginAt = DateTime.Now
            });
        }
    }

    private async Task RemoveAccountAsync()
    {
        if (SelectedAccount == null) return;
        if (!ConfirmDialog.Ask($"确认删除本地保存的账号“{SelectedAccount.Username}”吗？\n这只会删除本地记住密码记录，不影响服务端账号。", "删除账号"))
        {
            return;
        }

        // Kept in a local so the item deleted from the store is also the one removed from the
        // collection after the await.
        var account = SelectedAccount;
        await _sessionStore.RemoveAccountAsync(account.Username);
        Accounts.Remove(account);
        // With no selection, both commands stay disabled until the user picks another entry.
        SelectedAccount = null;
        OnPropertyChanged(nameof(CanLogin));
        OnPropertyChanged(nameof(CanRemove));
    }
}

/// <summary>
/// One row per saved account; HasPassword and IsCurrentAccount are computed at load time and not
/// updated afterwards.
/// </summary>
public sealed class AccountListItem
{
    public string Username { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? EncryptedPassword { get; set; }
    public bool RememberPassword { get; set; }
    public DateTime LastLoginAt { get; set; }
    public bool HasPassword { get; set; }
    public bool IsCurrentAccount { get; set; }
}
