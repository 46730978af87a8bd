/*
 * Lets the user type a note's title and text and saves it through ObritiaNoteWriter. On arrival it
 * sends a signed-out user to the login page. Otherwise, on a forward navigation carrying NoteId,
 * it reads that note, turns its HTML into plain lines for the text box and keeps its image tags
 * aside. Saving rebuilds HTML from the lines and updates the loaded note or creates a new one. It
 * then sets ReloadNotes in the application state and leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Obritia.Common;
using Obritia.DataViewer;
using Obritia.Models;
using Obritia.Models.ViewModels;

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

        // 正在编辑的笔记的图片标签，保存时写回
        private string _editNoteImages = string.Empty;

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
                // The query carries From=NoteEditPage, and the method returns at once, so no note
                // is read while signed out.
                NavigationService.Navigate(new Uri("/LoginPage.xaml?From=NoteEditPage", UriKind.Relative));
                return;
            }

            // Returning to the page keeps what is being typed.
            if (e.NavigationMode == NavigationMode.Back || !NavigationContext.QueryString.ContainsKey("NoteId"))
            {
                // Without NoteId, _editNoteId stays null and saving creates a new note instead of
                // updating one.
                return;
            }

            _editNoteId = NavigationContext.QueryString["NoteId"];
            NoteContentViewModel note;
            // The NoteContentViewModel type of the out argument selects the reader overload that
            // builds a view model rather than returning the raw row.
            new ObritiaNoteReader(_editNoteId).ReadNote(out note);
            if (note != null)
            {
                // The content shows as plain text: each parsed block gives its trimmed, non-empty
                // lines, joined with "\r", and blocks holding only images add no line.
                TitleTextBox.Text = note.Title;
                // 每段一行，实体已解码
                ContentTextBox.Text = string.Join("\r", ObritiaSimpleTextViewModeParser.ParseHtmlToSimpleViewMode(note.Content).SelectMany(block => block.ContentCollection));
                // Every img tag is kept in order and appended after the text on save, so images
                // move to the end. Example: "<p>a<img src=x></p><p>b</p>" shows "a" and "b" and
                // saves as "<p>a</p><p>b</p><img src=x>".
                _editNoteImages = string.Concat(Regex.Matches(note.Content ?? string.Empty, @"<img\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().Select(image => image.Value));
            }
        }

        private void AppBarSaveNoteClick(object sender, EventArgs e)
        {
            // Example: the lines "a&b" and "c" become "<p>a&amp;b</p><p>c</p>", followed by any
            // kept image tags. An empty box gives "<p></p>".
            var writer = new ObritiaNoteWriter();
            // 每行一段，文字经HTML编码；编辑时原有图片写在文字之后
            var content = string.Concat(ContentTextBox.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                                                           .Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>")) + _editNoteImages;
            if (_editNoteId != null)
            {
                writer.UpdateNote(new NoteContentViewModel { Id = _editNoteId, Title = TitleTextBox.Text, Content = content });
            }
            else
            {
                string categoryId;
                // categoryId stays null when the query has no CategoryId.
                NavigationContext.QueryString.TryGetValue("CategoryId", out categoryId);
                writer.CreateNote(new NoteContentViewModel { CategoryId = categoryId, Title = TitleTextBox.Text, Content = content, Tags = new List<string>() });
            }

            PhoneApplicationService.Current.State["ReloadNotes"] = true;

            string from;
            // A page opened from the CreateNoteTile tile goes forward to MainPage instead of back.
            // With neither that nor a back entry, the page stays where it is.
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
