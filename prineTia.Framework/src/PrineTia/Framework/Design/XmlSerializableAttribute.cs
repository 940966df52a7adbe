using System;

namespace PrineTia.Framework.Design
{
    /// <summary>
    /// Marks a type that can be serialized to XML.
    /// </summary>
    public class XmlSerializableAttribute : Attribute
    {
    }
}
