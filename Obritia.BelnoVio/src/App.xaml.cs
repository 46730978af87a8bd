using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Navigation;
using Obritia.Models.NetworkModels;
using Obritia.Network;
using Obritia.Network.NetworkCommunicator;
using Obritia.Sync;
using Obritia.Common;
using Obritia.Utilities;
using Obritia.Models.Adapter;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Obritia.BelnoVio
{
    public partial class App
    {
        private bool phoneApplicationInitialized;

        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        public static PhoneApplicationService CurState= PhoneApplicationService.Current;

        /// <summary>
        /// 构造函数
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            // 显示当前的屏幕渲染频率
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.，以免在调试的时候导致应用程序被锁定
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            ObritiaUserConfigs obritiaConfigs = ObritiaUserConfigs.Instance;

            // 首次运行时上报安装信息
            if (obritiaConfigs.ConfigsData.IsFirstRun && !string.IsNullOrEmpty(obritiaConfigs.ConfigsData.AuthToken))
            {
                // File time in UTC counts 100-nanosecond ticks since 1601 and is put into the
                // report URL.
                string timeStamp = DateTime.Now.ToFileTimeUtc().ToString();
                string userAgent = string.Format("inote_mobile_WindowsPhone/{0}/{1}", ObritiaAssemblyHelper.GetAssemblyVersion(), DeviceInformation.GetDeviceUniqueId());
                // The finished URL, timestamp included, is also passed to the encryption call
                // below, so it must be built first.
                string reportUrl = string.Format(ObritiaUrl.ObritiaReportDataUrl, timeStamp);

                var reportModel = new CreateReportModel();
                reportModel.Type = "Install";
                reportModel.Data = "Success";
                // This is local time in the current culture's format, unlike the UTC timestamp in
                // the URL.
                reportModel.Date = DateTime.Now.ToString();

                byte[] reportData = System.Text.Encoding.UTF8.GetBytes(ObritiaEncryptionHelper.Aes(ObritiaJsonDataAdapter.ConvertEntityToJsonString(reportModel), reportUrl));

                var uploadCommunicator = new ObritiaDataUploadCommunicator(obritiaConfigs.ConfigsData.AuthToken, reportUrl);
                uploadCommunicator.Headers[HttpRequestHeader.UserAgent] = userAgent;
                uploadCommunicator.Data = reportData;
                uploadCommunicator.NetworkCommunicationCompletedEvent +=
                    (sender, e) =>
                    {
                        // After a failed upload IsFirstRun stays true, so the install report is
                        // retried on the next start.
                        if (!e.Success)
                            return;

                        obritiaConfigs.ConfigsData.IsFirstRun = false;
                        obritiaConfigs.SaveUserConfigs();
                    };
                uploadCommunicator.BeginCommunication();
            }

            // 更新账户信息
            ObritiaAccountSyncController obritiaAccountSyncController = ObritiaAccountSyncController.Instance;
            // Unlike the settings page, this does not load the saved account data first; it only
            // sets the token before the update.
            obritiaAccountSyncController.AuthToken = obritiaConfigs.ConfigsData.AuthToken;
            obritiaAccountSyncController.AccountUpdatedEvent +=
                (sender, args) =>
                {
                    if (args.Success)
                    {
                        obritiaAccountSyncController.AccountMetadata = args.AccountMetadata;
                        obritiaAccountSyncController.SaveAccountData();
                    }
                };
            // This runs on every start, and the settings page constructor starts another update.
            obritiaAccountSyncController.BeginUpdateAccount();
        }

        // Code to execute when the application is launching (eg, from Start)
		// This code will not execute when the application is reactivated
        // 应用程序的启动事件，这是应用程序每次启动后，首次激活操作之前所需要执行的事务
		private void Application_Launching(object sender, LaunchingEventArgs e)
        {

        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        // 应用程序的恢复运行事件，这是当应用程序被挂起（比如主菜单等操作）之后，系统执行相关程序现场保护后，重新程序的操作
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        // 应用程序的挂起事件，这是当应用程序挂起（系统进行现场保护）之前所进行执行的操作
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        // 应用程序关闭事件，这是当应用程序在被清除之前，所需要执行的相关操作
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        // 应用程序的页面导航异常处理事件
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }

            // Marking the exception handled keeps the app running, so it can show ExceptionPage
            // instead of closing.
            e.Handled = true;

            // FileMode.Create overwrites the log, so only the latest exception is kept.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile("exception.log", FileMode.Create))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(e.ExceptionObject.ToString());
            }

            // The exception is stored before navigating so ExceptionPage can read it when it
            // loads. RootFrame is used because RootVisual is set only after the first navigation.
            ExceptionPage.Exception = e.ExceptionObject;
            RootFrame.Source = new Uri("/ExceptionPage.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Initializes the root frame.
        /// </summary>
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // RootVisual is only set on the first navigation, which keeps the splash screen
            // visible until then.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Handles the navigation event of the root frame.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
    }
}
