/*
 * Makes a plugin both a message handler and a client.
 */
using System;

namespace prineTia.Framework
{
    public interface xIPlugin : xIMessageQueHandler, xIMessageQueClient
    {
        Guid    ModuleUid          { get; }
        string  ModuleName         { get; }
        /// <summary>
        /// The parent handler arrives here, not through a constructor.
        /// </summary>
        void    Initialize(xIMessageQueHandler parent_);
        void    Destroy();
    }
}
