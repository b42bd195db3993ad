using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Reads tags: the tags in StartDate..EndDate, or the tag rows of SqlString.
    /// </summary>
    public class TagQueryDto : DataTransferObject
    {
        public TagQueryDto()
        {
            Name = "";
        }

        public string Name { get; set; }

        public string SqlString { get; set; }

        public long StartDate { get; set; }

        public long EndDate { get; set; }

        public List<string> ReturnedTags { get; set; }

        public List<TagsTableRow> ReturnedRows { get; set; }
    }
}
