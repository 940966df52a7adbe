/*
 * Wraps an IDictionary as an ICustomTypeDescriptor so that data binding sees one property per key,
 * each a DictPropDescriptor built from the dictionary and that key. The property list is rebuilt
 * on every request, so keys added later appear the next time it is asked for. Every other
 * descriptor query defers to TypeDescriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace prineTia.Framework
{
    /// <summary>
    /// IDictionary adapter to bind dictionaries to datagrids
    /// </summary>
    public class DictionaryAdapter : ICustomTypeDescriptor
    {
        private IDictionary m_dict;
        public DictionaryAdapter(IDictionary dict_)
        {
            m_dict = dict_;
        }

        public string GetComponentName()
        {
            // Passing true tells TypeDescriptor to ignore custom type descriptors, so it describes
            // this class directly instead of calling back into this adapter.
            return TypeDescriptor.GetComponentName(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attrs_)
        {
            return TypeDescriptor.GetEvents(this, attrs_, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public object GetPropertyOwner(PropertyDescriptor pd_)
        {
            // The dictionary is returned as the owner of every property, whichever descriptor is
            // passed.
            return m_dict;
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public object GetEditor(Type editorBaseType_)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType_, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            // No property is marked as the default.
            return null;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            // Forwards to the filtered overload with an empty attribute array.
            return ((ICustomTypeDescriptor)this).GetProperties(new Attribute[0]);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attrs_)
        {
            var props = new List<PropertyDescriptor>();
            // Builds one descriptor per key, in the order Keys enumerates them.
            foreach (object key in m_dict.Keys)
                props.Add(new DictPropDescriptor(m_dict, key));
            var p = props.ToArray();
            var pdc = new PropertyDescriptorCollection(p);
            return pdc;
        }
    }
}
