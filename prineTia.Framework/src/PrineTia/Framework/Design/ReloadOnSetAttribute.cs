using System;

namespace PrineTia.Framework.Design
{
    /// <summary>
    /// Marks a property whose change requires its content to be reloaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReloadOnSetAttribute : Attribute
    {
    }
}
