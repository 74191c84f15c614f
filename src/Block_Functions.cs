using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Block_Functions
{
    public static class Attribute_Handler
    {
        /// <summary>
        /// Reads the text of the block reference's attribute whose tag matches, ignoring case. False
        /// when the id is no block reference or holds no such attribute.
        /// </summary>
        public static bool TryGetAttribute(ObjectId id, string tag, out string value)
        {
            value = null;
            BlockReference br = id == ObjectId.Null ? null : id.GetObject(OpenMode.ForRead) as BlockReference;
            if (br == null)
                return false;

            foreach (ObjectId attId in br.AttributeCollection)
            {
                AttributeReference att = attId.GetObject(OpenMode.ForRead) as AttributeReference;
                if (att != null && string.Equals(att.Tag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    value = att.TextString;
                    return true;
                }
            }
            return false;
        }
    }
}
