/*
 * Two field-only types: a Tag with its category, parent category, privacy and group, and a
 * TagCategory with id, name and group.
 */
namespace OfficeCommon.Models
{
    public class Tag
    {
        public string Id;
        public string Name;
        public string CategoryId;
        public string ParentCategory;
        public bool IsPrivate;
        public string Group;
    }

    public class TagCategory
    {
        public string Id;
        public string Name;
        public string Group;
    }
}
