/*
 * Settings page that shows account info, the note reading mode, the app version, free storage
 * space and whether a "create note" Start tile is pinned, and lets the user save the mode, pin or
 * unpin that tile and clear the cache. The constructor loads stored account data, subscribes to
 * the shared account controller, starts an update and binds the page to the shared user configs.
 * OnNavigatedTo fills the remaining controls once per page instance. A mode change is kept only
 * when the app-bar save button is pressed.
 */
using System;
using System.Linq;
using System.Windows;
using Obritia.Common;
using Obritia.Sync;
using Obritia.Utilities;
using Obritia.Models.ConfigurationModels;
using Obritia.Models.ViewModels;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Obritia.BelnoVio
{
    public partial class ConfigsCenter
    {
        // 当前页面状态类，用于保存和判断当前页面的相关状态
        private class CurPageState
        {
            /// <summary>
            /// Set on the first OnNavigatedTo; without it, a return to this page would append the
            /// version and space text to the text blocks a second time.
            /// </summary>
            public bool IsLoaded { get; set; }
        }

        private readonly CurPageState _curPageState = new CurPageState();
        private readonly ObritiaUserConfigs _obritiaConfigs = ObritiaUserConfigs.Instance;
        /// <summary>
        /// Shared singleton that the App constructor also subscribes to, so it outlives this page
        /// and may have other listeners on its event.
        /// </summary>
        private readonly ObritiaAccountSyncController _obritiaAccountSyncController = ObritiaAccountSyncController.Instance;
        // The handler this page adds to the account controller singleton, removed when the page
        // leaves the back stack.
        private readonly EventHandler<UpdateAccountEventArgs> _accountUpdatedHandler;

        public ConfigsCenter()
        {
            InitializeComponent();

            // 读取已有的账户信息
            _obritiaAccountSyncController.LoadAccountData();
            // The token must be set before BeginUpdateAccount below, which uses the controller's
            // current state.
            _obritiaAccountSyncController.AuthToken = _obritiaConfigs.ConfigsData.AuthToken;

            // 注册同步账户数据的更行完成事件
            _accountUpdatedHandler =
                (sender, args) =>
                {
                    if (args.Success)
                    {
                        _obritiaAccountSyncController.AccountMetadata = args.AccountMetadata;
                        _obritiaAccountSyncController.SaveAccountData();
                        // The bound property is assigned through the Dispatcher so the
                        // data-binding change runs on the UI thread, whatever thread raises the
                        // event.
                        Dispatcher.BeginInvoke(() =>
                        {
                            _obritiaConfigs.ObritiaAccountInfo = args.AccountMetadata;
                        });
                    }
                };
            _obritiaAccountSyncController.AccountUpdatedEvent += _accountUpdatedHandler;

            _obritiaAccountSyncController.BeginUpdateAccount();

            // Shows the stored metadata at once while the update runs; the handler above replaces
            // it if the update succeeds.
            if (_obritiaAccountSyncController.AccountMetadata != null)
            {
                _obritiaConfigs.ObritiaAccountInfo = _obritiaAccountSyncController.AccountMetadata;
            }

            DataContext = _obritiaConfigs;

            // Item order is relied on: index 0 is browser mode and index 1 is simple text mode,
            // matching the selection made in OnNavigatedTo.
            ViewModeSelector.Items.Add
                (
                    new NoteViewModeModel()
                    {
                        ModeTitle = "浏览器阅读模式",
                        ViewMode = NoteContentViewMode.WebBrowserViewMode
                    }
                );

            ViewModeSelector.Items.Add
                (
                    new NoteViewModeModel()
                    {
                        ModeTitle = "简单文本阅读模式",
                        ViewMode = NoteContentViewMode.SimpleTextViewMode
                    }
                );
        }

        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);

            // The page is gone for good, so it stops listening to the account controller.
            _obritiaAccountSyncController.AccountUpdatedEvent -= _accountUpdatedHandler;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // 判断当前页面是否是第一次打开，如果不是，则无需执行任何读取操作
            if (_curPageState.IsLoaded)
                return;

            _curPageState.IsLoaded = true;

            // Any mode other than WebBrowserViewMode selects index 1.
            if (_obritiaConfigs.ConfigsData.ViewMode == NoteContentViewMode.WebBrowserViewMode)
                ViewModeSelector.SelectedIndex = 0;
            else
                ViewModeSelector.SelectedIndex = 1;

            // Appends to the label text already set in the markup, which is why the IsLoaded guard
            // matters.
            AppVersionTextBlock.Text += ObritiaAssemblyHelper.GetAssemblyVersion();

            long availableSpaceSize = DeviceInformation.GetDeviceAvailableSpace();
            var availableSpaceStringBuilder = new System.Text.StringBuilder(AvailableSpaceTextBlock.Text);
            // The F2 format rounds to two decimals, so a value of 12.3456 is shown as "12.35 GB".
            availableSpaceStringBuilder.Append(string.Format("{0:F2}", ObritiaFileUnitsHelper.BytesToGBytes(availableSpaceSize)));
            availableSpaceStringBuilder.Append(" GB");

            AvailableSpaceTextBlock.Text = availableSpaceStringBuilder.ToString();

            // The tile is recognised by a substring of its navigation URI; this must stay in step
            // with the URI used when the tile is created below.
            ShellTile obritiaNoteTile = ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri.ToString().Contains("NoteEditPage.xaml?From=CreateNoteTile"));
            CreateNoteTileCheckBox.IsChecked = obritiaNoteTile != null;
        }

        private void AppBarSaveConfigsClick(object sender, EventArgs e)
        {
            // If nothing is selected the previous mode is kept, but the configs are still saved.
            var selectedItem = ViewModeSelector.SelectedItem as NoteViewModeModel;

            if (selectedItem != null)
            {
                _obritiaConfigs.ConfigsData.ViewMode = selectedItem.ViewMode;
            }

            _obritiaConfigs.SaveUserConfigs();
        }

        private void CreateNoteTileCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; when it is null neither branch acts.
            if (CreateNoteTileCheckBox.IsChecked != null && CreateNoteTileCheckBox.IsChecked.Value)
            {
                ShellTile noteTile =
                    ShellTile.ActiveTiles.FirstOrDefault(
                        t => t.NavigationUri.ToString().Contains("NoteEditPage.xaml?From=CreateNoteTile"));

                // Returns early so a second identical tile is never created.
                if (noteTile != null)
                {
                    return;
                }

                var newNoteTileData = new StandardTileData()
                {
                    Title = "创建笔记 - 云笺",
                    BackgroundImage = new Uri("Images/AppElements/NewNoteTile.png", UriKind.Relative),
                };

                ShellTile.Create(new Uri("/NoteEditPage.xaml?From=CreateNoteTile", UriKind.Relative), newNoteTileData);
            }
            else
            {
                if (CreateNoteTileCheckBox.IsChecked != null && !CreateNoteTileCheckBox.IsChecked.Value)
                {
                    ShellTile noteTile =
                     ShellTile.ActiveTiles.FirstOrDefault(
                         t => t.NavigationUri.ToString().Contains("NoteEditPage.xaml?From=CreateNoteTile"));

                    if (noteTile == null)
                    {
                        return;
                    }

                    // Deleting the tile leaves the checkbox unchecked, matching what OnNavigatedTo
                    // would show.
                    noteTile.Delete();
                }
            }
        }

        private void ClearCacheButtonClick(object sender, RoutedEventArgs e)
        {
            ObritiaIsolatedFilesHelper.ClearCacheAsync();
        }
    }
}
