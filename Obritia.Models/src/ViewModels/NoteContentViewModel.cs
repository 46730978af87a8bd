/*
 * Display form of a whole note. Content is one string rather than stored chunks, Tags is a list
 * rather than the stored JSON text, and Attachments holds the database NoteAttachment entities
 * themselves. The category name and access level are carried alongside the category id.
 */
using System;
using System.Collections.Generic;
using Obritia.Models.DatabaseModels;

namespace Obritia.Models.ViewModels
{
    public class NoteContentViewModel
    {
        public string Id { get; set; }

        public string CategoryId { get; set; }

        public string CategoryName { get; set; }

        public string CategoryAccessLevel { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public string Password { get; set; }

        public bool Encrypted { get; set; }

        public List<string> Tags { get; set; }

        public List<NoteAttachment> Attachments { get; set; }
        

        public bool Deleted { get; set; }

        public string CreateTime { get; set; }

        public string SourceUrl { get; set; }

        public string PasswordHint { get; set; }

        public string Version { get; set; }

        public string Importance { get; set; }

        public string UpdateTime { get; set; }

        public string UserId { get; set; }
    }
}
