/*
 * Pairs the category list with the note metadata list; there is no constructor, so both stay null
 * until assigned.
 */
using System.Collections.Generic;

namespace Obritia.Models.NetworkModels
{
    public class GetNotesMetadataCategoriesModel
    {
        public List<GetCategoryModel> Categories { get; set; }

        public List<GetNoteMetadataModel> Metadata { get; set; }
    }
}
