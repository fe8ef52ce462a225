using System.Windows;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;
using SecurityChat.Client.Views;

namespace SecurityChat.Client.Services.Local;

/// <summary>
/// Opens the profile cards of other users and the own-profile window, owned by the main window.
/// Cards load the user from the server first; a failed load shows the error banner and no window.
/// </summary>
public sealed class ProfileWindowService
{
    private readonly AuthStore _authStore;
    private readonly SessionStore _sessionStore;
    private readonly UserApiClient _userApiClient;
    private readonly ErrorBannerModel _errorBanner;
    private readonly LogService _logService = new();

    public ProfileWindowService(
        AuthStore authStore,
        SessionStore sessionStore,
        UserApiClient userApiClient,
        ErrorBannerModel errorBanner)
    {
        _authStore = authStore;
        _sessionStore = sessionStore;
        _userApiClient = userApiClient;
        _errorBanner = errorBanner;
    }

    public async Task ShowFriendDetailWindowAsync(Window owner, string userId)
    {
        var data = await LoadUserDetailAsync(userId);
        if (data is null)
        {
            return;
        }

        new FriendDetailWindow
        {
            Owner = owner,
            DataContext = new FriendDetailViewModel(data)
        }.ShowDialog();
    }

    /// <summary>
    /// The member card uses the same window as the friend card; its role and display name rows
    /// come from the member row.
    /// </summary>
    public async Task ShowGroupMemberDetailWindowAsync(Window owner, GroupMemberItemModel member)
    {
        var data = await LoadUserDetailAsync(member.UserId);
        if (data is null)
        {
            return;
        }

        new FriendDetailWindow
        {
            Owner = owner,
            DataContext = new GroupMemberDetailViewModel(data, member)
        }.ShowDialog();
    }

    /// <summary>
    /// The view model loads the own profile itself, so the window opens at once.
    /// </summary>
    public void ShowUserProfileWindow(Window owner)
    {
        new UserProfileWindow
        {
            Owner = owner,
            DataContext = new UserProfileViewModel(_authStore, _userApiClient, _sessionStore)
        }.ShowDialog();
    }

    private async Task<CurrentUserResponseData?> LoadUserDetailAsync(string userId)
    {
        try
        {
            var response = await _userApiClient.GetUserDetailAsync(
                userId,
                _authStore.CurrentSession?.AccessToken ?? string.Empty);
            if (response?.Code == "OK" && response.Data is not null)
            {
                return response.Data;
            }

            ShowError(string.IsNullOrWhiteSpace(response?.Message) ? "获取用户资料失败" : response.Message);
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "PROFILE", $"Load user detail failed, userId={userId}", ex);
            ShowError($"获取用户资料失败：{ex.Message}");
        }

        return null;
    }

    private void ShowError(string message)
    {
        _errorBanner.Message = message;
        _errorBanner.IsVisible = true;
    }
}
