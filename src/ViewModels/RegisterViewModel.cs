/*
 * Collects a username, password and nickname and sends them to RegisterApiClient when
 * RegisterCommand runs. An "OK" response code raises RegisterSucceeded. Any other response, a null
 * response or an exception fills ErrorMessage instead. IsLoading is set for the length of the
 * request, and its setter refreshes the command's can-execute state so registration stays disabled
 * while a request is running. BackToLoginCommand only raises BackToLoginRequested and leaves
 * navigation to whoever subscribes.
 */
using System;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.ViewModels
{
    /// <summary>
    /// 注册页面 ViewModel，用于创建账号。
    /// </summary>
    public sealed class RegisterViewModel : ViewModelBase
    {
        private readonly RegisterApiClient _registerApiClient;

        /// <summary>
        /// 初始化注册页面 ViewModel。
        /// </summary>
        /// <param name="registerApiClient">注册接口客户端。</param>
        public RegisterViewModel(RegisterApiClient registerApiClient)
        {
            _registerApiClient = registerApiClient;
            // The can-execute check reads IsLoading, and the IsLoading setter calls
            // RaiseCanExecuteChanged, so the command's enabled state follows each request.
            RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => !IsLoading);
            // Completes synchronously and only raises the event; with no subscribers it does
            // nothing.
            BackToLoginCommand = new AsyncRelayCommand(() =>
            {
                BackToLoginRequested?.Invoke();
                return Task.CompletedTask;
            });
        }

        private bool _isLoading;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _nickname = string.Empty;
        private string _errorMessage = string.Empty;

        /// <summary>
        /// 获取或设置用户名。
        /// </summary>
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        /// <summary>
        /// 获取或设置密码。
        /// </summary>
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        /// <summary>
        /// 获取或设置昵称。
        /// </summary>
        public string Nickname
        {
            get => _nickname;
            set => SetProperty(ref _nickname, value);
        }

        /// <summary>
        /// 获取或设置是否正在请求接口。
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // SetProperty returns false when the value is unchanged, so the command is
                // re-evaluated only on a real change.
                if (SetProperty(ref _isLoading, value))
                {
                    RegisterCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 获取或设置注册相关错误提示。
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// 获取注册命令。
        /// </summary>
        public AsyncRelayCommand RegisterCommand { get; }

        /// <summary>
        /// 获取返回登录命令。
        /// </summary>
        public AsyncRelayCommand BackToLoginCommand { get; }

        /// <summary>
        /// 注册成功后通知界面返回登录页。
        /// </summary>
        public event Action? RegisterSucceeded;

        /// <summary>
        /// 用户点击返回登录时通知界面。
        /// </summary>
        public event Action? BackToLoginRequested;

        /// <summary>
        /// 执行注册请求。
        /// </summary>
        private async Task RegisterAsync()
        {
            // Clears the error from the previous attempt before the new request starts.
            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                var response = await _registerApiClient.RegisterAsync(new RegisterRequest
                {
                    Username = Username,
                    Password = Password,
                    Nickname = Nickname
                });

                // A null response also lands here, because a null Code is not "OK"; a missing
                // message falls back to the fixed text.
                if (response?.Code != "OK")
                {
                    ErrorMessage = response?.Message ?? "注册失败";
                    return;
                }

                RegisterSucceeded?.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions from the client become the shown error instead of propagating out of
                // the command.
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs after success, after the early return for a failed response and after
                // exceptions, so RegisterCommand is always re-enabled.
                IsLoading = false;
            }
        }
    }
}
