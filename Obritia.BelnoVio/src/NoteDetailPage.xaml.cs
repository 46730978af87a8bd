/*
 * Shows one note chosen by the NoteId query value: it reads the note, reformats both timestamps
 * through DateTime.Parse and ToString under the current culture, and turns the JSON tag array into
 * a space-separated string before binding the note as the page's DataContext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Navigation;
using Obritia.DataViewer;
using Obritia.Models.Adapter;
using Obritia.Models.DatabaseModels;
using Microsoft.Phone.Controls;

namespace Obritia.BelnoVio
{
    public partial class NoteDetailPage : PhoneApplicationPage
    {
        public NoteDetailPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Without NoteId the page is left with no DataContext.
            if (!NavigationContext.QueryString.ContainsKey("NoteId"))
            {
                return;
            }

            var noteId = NavigationContext.QueryString["NoteId"];
            var noteReader = new ObritiaNoteReader(noteId);
            NoteItem curNoteItem;
            noteReader.ReadNote(out curNoteItem);
            
            curNoteItem.UpdateTime = DateTime.Parse(curNoteItem.UpdateTime).ToString();
            curNoteItem.CreateTime = DateTime.Parse(curNoteItem.CreateTime).ToString();

            // An empty JSON array becomes an empty string; otherwise each tag gets a trailing
            // space, so ["a","b"] becomes "a b ".
            if (curNoteItem.Tags == "[]")
            {
                curNoteItem.Tags = "";
            }
            else
            {
                var tagItems = ObritiaJsonDataAdapter.ConvertDataToEntity<List<string>>(curNoteItem.Tags);
                var sbTags = new StringBuilder();
                foreach(var tagItem in tagItems)
                {
                    sbTags.Append(tagItem);
                    sbTags.Append(" ");
                }
                curNoteItem.Tags = sbTags.ToString();
            }

            DataContext = curNoteItem;
        }
    }
}
