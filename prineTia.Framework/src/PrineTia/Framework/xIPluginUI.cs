/*
 * Lets a UI plugin describe itself and its minimum size, and take part in switching between views.
 */
using System;
using System.Drawing;
using System.Threading;

namespace prineTia.Framework
{
    public interface xIPluginUI
    {
        Guid    ModuleUid          { get; }
        string  ModuleName         { get; }
        string  ModuleDisplayName  { get; }
        string  ModuleDescription  { get; }
        Size    MinDimensions      { get; }

        /// <summary>
        /// The SynchronizationContext gives the plugin a way to marshal work onto the UI thread.
        /// </summary>
        void   Initialize(xIMessageQueHandler parent, SynchronizationContext synCtx);
        void   Destroy();
        void   Activated();
        /// <summary>
        /// Returning false lets a plugin refuse the switch before Deactivated runs.
        /// </summary>
        bool   CanDeactivate();
        void   Deactivated();
    }
}
