/*
 * Signs the user in through an embedded web browser. On arrival, a stored auth token sends the
 * user straight to the main page; otherwise the login web page is loaded with the device id,
 * assembly version and a time stamp. The login button checks the network and the input, locks the
 * form and calls the page's login script. Each browser navigation then tries to parse the page
 * text as a login result. The private state object tracks whether the page has loaded and counts
 * navigations, so two navigations without success reload the page and unlock the form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Obritia.Common;
using Obritia.Database.DataContext;
using Obritia.Models.Adapter;
using Obritia.Models.NetworkModels;
using Obritia.Utilities;
using Microsoft.Phone.Controls;

namespace Obritia.BelnoVio
{
    public partial class LoginPage : PhoneApplicationPage
    {
        /// <summary>
        /// 显示当前登录页的状态
        /// </summary>
        private class CurPageState
        {
            /// <summary>
            /// Set by the first navigation to an absolute URI and cleared on every reload; the
            /// login button only calls the script while it is true.
            /// </summary>
            public bool IsWebLoaded { get; set; }

            /// <summary>
            /// Counts browser navigations since the last login click or reload; reaching 2 without
            /// LoginSuccess triggers a reload of the login page.
            /// </summary>
            public int NavigatedCount { get; set; }

            /// <summary>
            /// Format string with three placeholders, filled in order with device unique id,
            /// assembly version and current file time.
            /// </summary>
            public string LoginPageUrl { get; set; }

            /// <summary>
            /// Set once a result parses and never cleared here, so the failure branch in
            /// LoginBrowserNavigated stops firing after success.
            /// </summary>
            public bool LoginSuccess { get; set; }
        }


        private readonly CurPageState _curPageState = new CurPageState(); 
        /// <summary>
        /// Shared singleton whose ConfigsData holds the token, user id and login passport read and
        /// written below.
        /// </summary>
        private readonly ObritiaUserConfigs _obritiaConfigs = ObritiaUserConfigs.Instance;

        // 构造函数
        public LoginPage()
        {
            InitializeComponent();
            _curPageState.LoginPageUrl = "https://sync.note.example/account/windowsphone/login?machine={0}&version={1}&time={2}";
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // 如果当前页是被主页跳转过来的，则需要移除返回项
            if (NavigationContext.QueryString.ContainsKey("From"))
            {
                var fromPageName = NavigationContext.QueryString["From"];
                // Other sources keep their back entry, so pressing Back from login only skips
                // these two pages.
                if (fromPageName == "MainPage" || fromPageName == "NoteEditPage")
                {
                    // 移除返回项
                    NavigationService.RemoveBackEntry();
                }
            }

            // Length is read directly, so this requires AuthToken to be non-null; a non-empty
            // token means an earlier session was kept.
            if (_obritiaConfigs.ConfigsData.AuthToken.Length != 0)
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml?From=LoginPage", UriKind.Relative));
            }
            else
            {
                _curPageState.IsWebLoaded = false;
                // ToFileTime changes the query on every load, so each login URL differs from the
                // previous one.
                var loginUrl = String.Format(_curPageState.LoginPageUrl,
                    DeviceInformation.GetDeviceUniqueId(), ObritiaAssemblyHelper.GetAssemblyVersion(), DateTime.Now.ToFileTime());
                LoginBrowser.Navigate(new Uri(loginUrl));

                // 移除用户登录的配置
                _obritiaConfigs.ClearUserConfigs();
                UserNameTextBlock.Text = _obritiaConfigs.ConfigsData.UserLoginPassport;
            }
        }

        /// <summary>
        /// 登录按钮的点击事件
        /// </summary>
        private void LoginButtonClick(object sender, RoutedEventArgs e)
        {
            // 检测网络可用性
            if (!NetworkHelper.IsNetworkAvailable())
            {
                MessageBox.Show("当前网络连接不可用，请稍后重试", "记事本", MessageBoxButton.OK);
                return;
            }

            // The placeholder text counts as an empty user name.
            if (UserNameTextBlock.Text == "（手机、邮箱、个性帐号）" || UserNameTextBlock.Text.Length == 0 || PasswordInputBox.Password.Length == 0)
            {
                MessageBox.Show("请输入正确的用户名和密码", "记事本", MessageBoxButton.OK);
            }
            else
            {
                // Until the first absolute-URI navigation has marked the page loaded, a click does
                // nothing and shows no message.
                if (_curPageState.IsWebLoaded)
                {
                    // Reset so the failure check counts only navigations caused by this attempt.
                    _curPageState.NavigatedCount = 0;
                    var userName = UserNameTextBlock.Text == "（手机、邮箱、个性帐号）" ? "" : UserNameTextBlock.Text;
                    var password = PasswordInputBox.Password;

                    // 禁用登录相关的控件
                    UserNameTextBlock.IsEnabled = false;
                    PasswordInputBox.IsEnabled = false;
                    LoginButton.IsEnabled = false;
                    KeepLoginCheckBox.IsEnabled = false;

                    // 显示提示信息
                    LoginTipPanel.Visibility = Visibility.Visible;
                    LoginTipTextBlock.Text = "正在登录";
                    LoginTipProgressBar.Visibility = Visibility.Visible;

                    _obritiaConfigs.ConfigsData.UserLoginPassport = userName;
                    // Credentials go to the page's JavaScript login function; the outcome arrives
                    // through later Navigated events, not a return value.
                    LoginBrowser.InvokeScript("login", new[] { userName, password });
                }
            }
        }

        private void LoginBrowserNavigated(object sender, NavigationEventArgs e)
        {
            _curPageState.NavigatedCount++;

            // The initial page load makes the count 1 and sets IsWebLoaded; its text fails to
            // parse and the count is below 2, so nothing is reloaded.
            if (e.Uri.IsAbsoluteUri && !_curPageState.IsWebLoaded)
            {
                _curPageState.IsWebLoaded = true;
            }

            // Page text with HTML tags stripped, expected to be the JSON of the user login model.
            var loginResult = TextHelper.RemoveHtmlTag(LoginBrowser.SaveToString());
            try
            {
                var loginUserModel = ObritiaJsonDataAdapter.ConvertDataToEntity<GetUserLoginMetadataModel>(loginResult);
                // A parsed result signs the user in. If keep-login is unchecked, the preferences
                // with the token are not saved, so the next start shows the form again.
                if (loginUserModel != null)
                {
                    _obritiaConfigs.ConfigsData.AuthToken = loginUserModel.Token;
                    _obritiaConfigs.ConfigsData.CurrentUserId = loginUserModel.Id;
                    // The static ids let other code, such as the note data context, work with this
                    // user's data.
                    ObritiaUserConfigs.CurUserId = loginUserModel.Id;
                    ObritiaNoteDataContext.UserId = _obritiaConfigs.ConfigsData.CurrentUserId;

                    if (KeepLoginCheckBox.IsChecked == true)
                        _obritiaConfigs.SaveUserConfigs();
                    _curPageState.LoginSuccess = true;
                    NavigationService.Navigate(new Uri("/MainPage.xaml?From=LoginPage", UriKind.Relative));
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
            finally
            {
                // 如果进行了两次导航间隔，且没有登录成功，则表示有异常出现，需要重新进行登录
                if (_curPageState.NavigatedCount >= 2 && !_curPageState.LoginSuccess)
                {
                    // Example: after a click the count is 0; a response page that does not parse
                    // makes it 1, a second makes it 2, which lands here.
                    _curPageState.NavigatedCount = 0;
                    _curPageState.IsWebLoaded = false;
                    var loginUrl = String.Format(_curPageState.LoginPageUrl,
                        DeviceInformation.GetDeviceUniqueId(), ObritiaAssemblyHelper.GetAssemblyVersion(), DateTime.Now.ToFileTime());
                    LoginBrowser.Navigate(new Uri(loginUrl));

                    // 启用登录相关的控件
                    UserNameTextBlock.IsEnabled = true;
                    PasswordInputBox.IsEnabled = true;
                    LoginButton.IsEnabled = true;
                    KeepLoginCheckBox.IsEnabled = true;

                    LoginTipProgressBar.Visibility = Visibility.Collapsed;
                    LoginTipTextBlock.Text = "登录失败";
                }
            }
        }

        /// <summary>
        /// 当登录名文本框获得焦点后，清除初始化值
        /// </summary>
        private void UserNameTextBlockGotFocus(object sender, RoutedEventArgs e)
        {
            if (UserNameTextBlock.Text == "（手机、邮箱、个性帐号）")
            {
                UserNameTextBlock.Text = "";
            }
        }

        /// <summary>
        /// 当登录名文本框失去焦点后，且没有输入值时，显示初始化值
        /// </summary>
        private void UserNameTextBlockLostFocus(object sender, RoutedEventArgs e)
        {
            if (UserNameTextBlock.Text.Length == 0)
            {
                UserNameTextBlock.Text = "（手机、邮箱、个性帐号）";
            }
        }
    }
}
