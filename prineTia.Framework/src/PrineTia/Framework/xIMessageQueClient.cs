/*
 * Lets a component reach its parent handler and post messages up to it.
 */
namespace prineTia.Framework
{
    public interface xIMessageQueClient
    {
        xIMessageQueHandler ParentHandler { get; }
        void PostToParent(xmIMessage xm_);
    }
}
