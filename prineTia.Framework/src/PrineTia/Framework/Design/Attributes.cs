/*
 * Declares ProcessorAttribute, which tags a class with a processor name that
 * DesignHelper.GetObjectProcessorName reads (inherited attributes included), and
 * NotNullableAttribute, a marker for properties that carries no data.
 */
using System;

namespace PrineTia.Framework.Design
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessorAttribute : Attribute
    {
        private string _processorName;

        public string ProcessorName
        {
            get
            {
                return _processorName;
            }
        }

        public ProcessorAttribute(string processorName)
        {
            _processorName = processorName;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NotNullableAttribute : Attribute
    {
        public NotNullableAttribute()
        { }
    }
}
