using System.Collections.Generic;

namespace OfficeCommon.Models
{
    /// <summary>
    /// Plain public fields. TagsInfo stays null until assigned.
    /// </summary>
    public class CategoryTagsResponse
    {
        public List<KeyValuePair<string, string>> TagsInfo;

        public string CategoryId;

        public string ParentCategory;

        public bool IsPrivate;

        public string Group;

        public bool IsSuccess;
    }
}
