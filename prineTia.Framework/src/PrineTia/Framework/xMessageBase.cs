/*
 * Defines the message classes the framework passes around. Each carries the Guid of its source and
 * a parameter dictionary, and the resource-scoped kinds add the Guid of the resource they concern.
 * Copying runs through a chain of protected copy constructors, each copying its own fields and
 * calling its base, and each concrete Clone calls its own class's copy constructor. Routed
 * messages add a recipient Guid and can wrap a wire message, an xmData message or a PacketBuffer,
 * which their copies clone as well.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// A subclass implements Clone as a call to its own protected copy constructor, which chains
    /// down to the one here.
    /// </summary>
    public abstract class xMessageBase : xmIMessage
    {
        public abstract object Clone();

        #region members
        public Guid SourceUid { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a message built without parameters, or copied from one
        /// whose Params is null, still has an empty Params to use.
        /// </summary>
        public xParamDictionary Params = new xParamDictionary();
        #endregion

        #region construction
        public xMessageBase(Guid source_)
        {
            SourceUid = source_;
        }
        /// <summary>
        /// A null params_ leaves the empty default dictionary in place; otherwise a clone of
        /// params_ is stored instead of the caller's reference.
        /// </summary>
        public xMessageBase(Guid source_, xParamDictionary params_)
        {
            SourceUid = source_;
            if (params_ != null)
                Params = params_.Clone();
        }
        /// <summary>
        /// Every derived copy constructor ends here, taking SourceUid and a clone of the source's
        /// parameters.
        /// </summary>
        protected xMessageBase(xMessageBase other_)
        {
            SourceUid = other_.SourceUid;
            if (other_.Params != null)
                Params = other_.Params.Clone();
        }
        #endregion
    }
    /// <summary>
    /// Base for messages about one resource; ResourceUid is set in construction and copied on
    /// Clone, since its setter is private.
    /// </summary>
    public abstract class xResourceContextBase : xMessageBase
    {
        #region construction
        public xResourceContextBase(Guid source_, Guid resourceUid_) : base(source_)
        {
            ResourceUid = resourceUid_;
        }
        public xResourceContextBase(Guid source_, Guid resourceUid_, xParamDictionary params_) : base(source_, params_)
        {
            ResourceUid = resourceUid_;
        }
        protected xResourceContextBase(xResourceContextBase other_) : base(other_)
        {
            ResourceUid = other_.ResourceUid;
        }
        #endregion

        public Guid ResourceUid { get; private set; }
    }
    /// <summary>
    /// Has no fields of its own: like xmRun, xmQuit and xmTopology it carries only the source Guid
    /// and parameters.
    /// </summary>
    public class xmAllModulesInitialized : xMessageBase
    {
        public xmAllModulesInitialized(Guid source_) : base(source_) { }
        protected xmAllModulesInitialized(xmAllModulesInitialized other_) : base(other_) { }
        public override object Clone()
        {
            return new xmAllModulesInitialized(this);
        }
    }
    public class xmRun : xMessageBase
    {
        public xmRun(Guid source_) : base(source_) { }
        protected xmRun(xmRun other_) : base(other_) { }
        public override object Clone()
        {
            return new xmRun(this);
        }
    }
    public class xmQuit : xMessageBase
    {
        public xmQuit(Guid source_) : base(source_) { }
        protected xmQuit(xmQuit other_) : base(other_) { }
        public override object Clone()
        {
            return new xmQuit(this);
        }
    }
    /// <summary>
    /// Unlike the close, open and closed messages below, this one derives from xMessageBase and so
    /// has no ResourceUid.
    /// </summary>
    public class xmOpenResource : xMessageBase
    {
        public xmOpenResource(Guid source_) : base(source_) { }
        protected xmOpenResource(xmOpenResource other_) : base(other_) { }
        public override object Clone()
        {
            return new xmOpenResource(this);
        }
    }
    public class xmCloseResource : xResourceContextBase
    {
        public xmCloseResource(Guid source_, Guid resourceUid_) : base(source_, resourceUid_) { }
        protected xmCloseResource(xmCloseResource other_) : base(other_) { }
        public override object Clone()
        {
            return new xmCloseResource(this);
        }
    }
    public class xmResourceOpen : xResourceContextBase
    {
        public xmResourceOpen(Guid source_, Guid resourceUid_) : base(source_, resourceUid_) { }
        protected xmResourceOpen(xmResourceOpen other_) : base(other_) { }
        public override object Clone()
        {
            return new xmResourceOpen(this);
        }
    }
    public class xmResourceClosed : xResourceContextBase
    {
        public xmResourceClosed(Guid source_, Guid resourceUid_) : base(source_, resourceUid_) { }
        protected xmResourceClosed(xmResourceClosed other_) : base(other_) { }
        public override object Clone()
        {
            return new xmResourceClosed(this);
        }
    }
    /// <summary>
    /// RecipientUid is a public field, so it can be changed after construction, and the copy
    /// constructor takes it as it stands.
    /// </summary>
    public class xmRoutedMessage : xMessageBase
    {
        public Guid RecipientUid;
        public xmRoutedMessage(Guid source_, Guid recipient_) : base(source_)
        {
            RecipientUid = recipient_;
        }
        protected xmRoutedMessage(xmRoutedMessage other_) : base(other_)
        {
            RecipientUid = other_.RecipientUid;
        }
        public override object Clone()
        {
            return new xmRoutedMessage(this);
        }
    }
    public class xmRoutedWireMessage : xmRoutedMessage 
    {
        public xWireMessageBase xwmMessage;
        public xmRoutedWireMessage(Guid source_, Guid recipient_, xWireMessageBase xwm_) : base(source_, recipient_)
        {
            xwmMessage = xwm_;
        }
        /// <summary>
        /// The wrapped wire message is cloned, so a source with a null xwmMessage makes this throw
        /// NullReferenceException.
        /// </summary>
        protected xmRoutedWireMessage(xmRoutedWireMessage other_): base(other_)
        {
            xwmMessage = (xWireMessageBase)other_.xwmMessage.Clone();
        }
        public override object Clone()
        {
            return new xmRoutedWireMessage(this);
        }
    }
    public class xmRoutedDataMessage : xmRoutedMessage
    {
        public xmData xmMessage;
        public xmRoutedDataMessage(Guid source_, Guid recipient_, xmData xwm_) : base(source_, recipient_)
        {
            xmMessage = xwm_;
        }
        /// <summary>
        /// xmData.Clone throws when its PacketUid is not Guid.Empty, so cloning this message fails
        /// for any payload that carries a packet Uid.
        /// </summary>
        protected xmRoutedDataMessage(xmRoutedDataMessage other_) : base(other_)
        {
            xmMessage = (xmData)other_.xmMessage.Clone();
        }
        public override object Clone()
        {
            return new xmRoutedDataMessage(this);
        }
    }
    public class xmRoutedPacketBuffer : xmRoutedMessage
    {
        public PacketBuffer xmBuffer;
        public xmRoutedPacketBuffer(Guid source_, Guid recipient, PacketBuffer pb_) : base(source_, recipient)
        {
            xmBuffer = pb_;
        }
        protected xmRoutedPacketBuffer(xmRoutedPacketBuffer other_) : base(other_)
        {
            // A null buffer stays null in the copy; otherwise the copy gets a new PacketBuffer
            // built from the source's.
            if (other_.xmBuffer != null)
                xmBuffer = new PacketBuffer(other_.xmBuffer);
        }
        public override object Clone()
        {
            return new xmRoutedPacketBuffer(this);
        }
    }
    /// <summary>
    /// Reports a status code, optionally tied to a resource, together with an error code, a message
    /// text and the Uid of the message it refers to. The constructors set only the status code, and
    /// the caller assigns the rest.
    /// </summary>
    public class xmStatusReport : xResourceContextBase
    {
        public Guid RefMessageUid;
        /// <summary>
        /// The shorter forms pass Guid.Empty for the resource and xParamDictionary.Empty for the
        /// parameters, which the base clones when it is not null.
        /// </summary>
        public xmStatusReport(Guid source_, kvStatusCode status_) : this(source_, Guid.Empty, status_, xParamDictionary.Empty) { }
        public xmStatusReport(Guid source_, kvStatusCode status_, xParamDictionary params_) : this(source_, Guid.Empty, status_, params_) { }
        public kvStatusCode StatusCode = kvStatusCode.None;
        public kvErrorCode ErrorCode = kvErrorCode.None;
        public string StatusMessage = string.Empty;
        public xmStatusReport(Guid source_, Guid resourceUid_, kvStatusCode status_, xParamDictionary params_) : base(source_, resourceUid_, params_)
        {
            StatusCode = status_;
        }
        protected xmStatusReport(xmStatusReport other_) : base(other_)
        {
            RefMessageUid = other_.RefMessageUid;
            StatusCode = other_.StatusCode;
            ErrorCode = other_.ErrorCode;
            StatusMessage = other_.StatusMessage;
        }
        public override object Clone()
        {
            return new xmStatusReport(this);
        }
    }
    public class xmTopology : xMessageBase
    {
        public xmTopology(Guid source_) : base(source_) {}
        protected xmTopology(xmTopology other_) : base(other_)
        {
        }
        public override object Clone()
        {
            return new xmTopology(this);
        }
    }
}
