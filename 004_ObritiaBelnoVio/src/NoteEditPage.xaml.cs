using System;
using System.Collections.Generic;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Obritia.Common;
using Obritia.DataViewer;
using Obritia.Models.ViewModels;
using Obritia.Utilities;

namespace Obritia.BelnoVio
{
    /// <summary>
    /// Creates a note (From=MainPage, CategoryNotesPage or CreateNoteTile, with an optional
    /// CategoryId) or edits one (Mode=EditNote&amp;NoteId=…). The note is stored locally and
    /// uploaded by the next sync.
    /// </summary>
    public partial class NoteEditPage : PhoneApplicationPage
    {
        private readonly ObritiaUserConfigs _obritiaConfigs = ObritiaUserConfigs.Instance;

        // 正在编辑的笔记；新建时为null
        private string _editNoteId;

        public NoteEditPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // 未登录时先去登录页
            if (_obritiaConfigs.ConfigsData.AuthToken.Length == 0)
            {
                NavigationService.Navigate(new Uri("/LoginPage.xaml?From=NoteEditPage", UriKind.Relative));
                return;
            }

            // Returning to the page keeps what is being typed.
            if (e.NavigationMode == NavigationMode.Back || !NavigationContext.QueryString.ContainsKey("NoteId"))
            {
                return;
            }

            _editNoteId = NavigationContext.QueryString["NoteId"];
            NoteContentViewModel note;
            new ObritiaNoteReader(_editNoteId).ReadNote(out note);
            if (note != null)
            {
                TitleTextBox.Text = note.Title;
                ContentTextBox.Text = note.Content.RemoveHtmlTag();
            }
        }

        private void AppBarSaveNoteClick(object sender, EventArgs e)
        {
            var writer = new ObritiaNoteWriter();
            if (_editNoteId != null)
            {
                writer.UpdateNote(new NoteContentViewModel { Id = _editNoteId, Title = TitleTextBox.Text, Content = ContentTextBox.Text });
            }
            else
            {
                string categoryId;
                NavigationContext.QueryString.TryGetValue("CategoryId", out categoryId);
                writer.CreateNote(new NoteContentViewModel { CategoryId = categoryId, Title = TitleTextBox.Text, Content = ContentTextBox.Text, Tags = new List<string>() });
            }

            PhoneApplicationService.Current.State["ReloadNotes"] = true;

            string from;
            if (NavigationContext.QueryString.TryGetValue("From", out from) && from == "CreateNoteTile")
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml?From=NoteEditPageFromTile", UriKind.Relative));
            }
            else if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
