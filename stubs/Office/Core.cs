// Plain stand-in for the Office host: the shared Office types (ribbon, tri-state, document properties) the add-ins use.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }

    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeString = 4
    }

    /// <summary>A presentation's custom properties: keeps what is added, by name; an absent name throws.</summary>
    public class DocumentProperties
    {
        internal readonly Dictionary<string, DocumentProperty> items = new Dictionary<string, DocumentProperty>();

        public DocumentProperty this[string name]
        {
            get
            {
                DocumentProperty property;
                if (!items.TryGetValue(name, out property))
                    throw new ArgumentException("No document property named " + name);
                return property;
            }
        }

        public DocumentProperty Add(string Name, bool LinkToContent, MsoDocProperties Type, object Value)
        {
            if (items.ContainsKey(Name))
                throw new ArgumentException("A document property named " + Name + " exists");
            DocumentProperty property = new DocumentProperty { Value = Value, owner = this, name = Name };
            items.Add(Name, property);
            return property;
        }
    }

    public class DocumentProperty
    {
        internal DocumentProperties owner;
        internal string name;

        public object Value { get; set; }

        public void Delete()
        {
            owner.items.Remove(name);
        }
    }
}
