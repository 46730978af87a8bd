namespace Obritia.Models.ConfigurationModels
{
    /// <summary>
    /// Represents the view mode for the content field of a note.
    /// </summary>
    public enum NoteContentViewMode
    {
        WebBrowserViewMode = 0,
        SimpleTextViewMode = 1,
        /// <summary>
        /// Alias with the same value 0, so it cannot be told apart from WebBrowserViewMode.
        /// </summary>
        DefaultViewMode = WebBrowserViewMode
    }
}
