/*
 * Holds a list of CustomProperty items that starts empty; the field has no modifier, so it is
 * private.
 */
using System.Collections.Generic;

namespace OfficeCommon.Models
{
    public  class CustomPropertyWrapper
    {
        List<CustomProperty> CustomPropertyList = new List<CustomProperty>();
    }
}
