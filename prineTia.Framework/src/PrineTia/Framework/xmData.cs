/*
 * Defines the data-carrying, device and error messages. xmData holds a payload in a PacketBuffer
 * with a packet Uid, filled from a byte array or by serializing a wire message; xmDataAvailable
 * always copies the bytes, and xmWriteData leaves the choice to its caller or wraps a wire
 * message. Messages with a packet Uid guard that identity: xmData refuses to clone when its
 * PacketUid is set, and xmPacketSent and xmFileSent refuse in every case. The other classes carry
 * device information, a device list, an error text and a transport error code.
 */
using System;

namespace prineTia.Framework
{
    public class xmData : xResourceContextBase
    {
        public Guid PacketUid { get; private set; }
        public PacketBuffer Data { get; private set; }

        #region construction/destruction
        /// <summary>
        /// The payload is the first length_ bytes of data_, and PacketUid is stored as given; when
        /// it is not Guid.Empty, the message cannot be cloned later.
        /// </summary>
        public xmData(Guid source_, Guid resourceUid_, Guid packetUid_, byte[] data_, int length_, bool fCopy_, xParamDictionary params_ = null)
            : base(source_, resourceUid_)
        {
            PacketUid = packetUid_;
            // The base is called without parameters, so the caller's dictionary is cloned here
            // instead; null keeps the empty default.
            if (params_ != null)
                Params = params_.Clone();
            // With fCopy_ set, the bytes are written into a new buffer sized length_; otherwise
            // the caller's array is handed to Attach with the same length.
            if (fCopy_)
            {
                Data = new PacketBuffer(length_);
                Data.Write(data_, length_);
            }
            else
            {
                Data = new PacketBuffer();
                Data.Attach(data_, length_);
            }
        }
        /// <summary>
        /// The payload is the wire message's full serialized form, and PacketUid takes the wire
        /// message's MessageUid.
        /// </summary>
        protected xmData(Guid source_, Guid resourceUid_, xWireMessageBase xwm_) : base(source_, resourceUid_)
        {
            PacketUid = xwm_.MessageUid;
            byte[] b = xwm_.Serialize();
            Data = new PacketBuffer();
            Data.Attach(b);
        }
        protected xmData(xmData other_) : base(other_)
        {
            PacketUid = other_.PacketUid;
            // A null Data stays null; otherwise the copy gets its own PacketBuffer built from the
            // source's.
            if (other_.Data != null)
                Data = new PacketBuffer(other_.Data);
        }
        #endregion

        public override object Clone()
        {
            // Only an empty PacketUid lets the clone go ahead, since copying a set Uid would give
            // two messages the same packet identity.
            if (PacketUid != Guid.Empty)
                throw (new Exception("Cloning this xmData message will clone PacketUID!"));
            return new xmData(this);
        }
    }
    public class xmDataAvailable : xmData
    {
        /// <summary>
        /// Both forms pass fCopy_ as true, so the payload is always written into a new buffer.
        /// </summary>
        public xmDataAvailable(Guid source_, Guid resourceUid_, Guid packetUid_, byte[] data_, int length_) : base(source_, resourceUid_, packetUid_, data_, length_, true)
        {
        }
        public xmDataAvailable(Guid source_, Guid resourceUid_, Guid packetUid_, byte[] data_, int length_, xParamDictionary params_) : base(source_, resourceUid_, packetUid_, data_, length_, true, params_)
        {
        }
    }
    public class xmWriteData : xmData
    {
        /// <summary>
        /// Wraps a serialized wire message as the payload; the other form takes raw bytes and
        /// leaves the copy choice to the caller.
        /// </summary>
        public xmWriteData(Guid source_, Guid resourceUid_, xWireMessageBase xwm_) : base(source_, resourceUid_, xwm_) { }
        public xmWriteData(Guid source_, Guid resourceUid_, Guid packetUid_, byte[] data_, int length_, bool fCopy_, xParamDictionary params_ = null) : base(source_, resourceUid_, packetUid_, data_, length_, fCopy_, params_)
        {
        }
    }
    public class xmPacketSent : xResourceContextBase
    {
        public Guid PacketUid { get; private set; }

        public xmPacketSent(Guid source_, Guid resourceUid_, Guid packetUid_) : base(source_, resourceUid_)
        {
            PacketUid = packetUid_;
        }
        protected xmPacketSent(xmPacketSent other_) : base(other_)
        {
            PacketUid = other_.PacketUid;
        }

        /// <summary>
        /// This throws whatever PacketUid holds, so these messages cannot be cloned.
        /// </summary>
        public override object Clone()
        {
            throw (new Exception("Cloning this xmPacketSent message will clone PacketUID!"));
        }
    }
    public class xmFileSent : xResourceContextBase
    {
        public Guid PacketUid { get; private set; }

        public xmFileSent(Guid source_, Guid resourceUid_, Guid packetUid_, xParamDictionary params_) : base(source_, resourceUid_, params_)
        {
            PacketUid = packetUid_;
        }
        protected xmFileSent(xmPacketSent other_) : base(other_)
        {
            PacketUid = other_.PacketUid;
        }

        public override object Clone()
        {
            throw (new Exception("Cloning this xmFileSent message will clone PacketUID!"));
        }
    }
    public class xmDeviceInfoReq : xMessageBase
    {
        public xmDeviceInfoReq(Guid source_) : base(source_) { }
        protected xmDeviceInfoReq(xmDeviceInfoReq other_) : base(other_) { }
        public override object Clone()
        {
            return new xmDeviceInfoReq(this);
        }
    }
    public class xmDeviceInfoAvailable : xMessageBase
    {
        public DeviceInfo DevInfo;
        public bool fWantDeviceList = false;
        public xmDeviceInfoAvailable(Guid source_) : base(source_) { }
        /// <summary>
        /// DevInfo is copied through DeviceInfo's copy constructor into a new object.
        /// </summary>
        protected xmDeviceInfoAvailable(xmDeviceInfoAvailable other_) : base(other_)
        {
            DevInfo = new DeviceInfo(other_.DevInfo);
            fWantDeviceList = other_.fWantDeviceList;
        }
        public override object Clone()
        {
            return new xmDeviceInfoAvailable(this);
        }
    }
    public class xmDeviceListAvailable : xMessageBase
    {
        public System.Collections.Generic.List<DeviceInfo> Devices = new System.Collections.Generic.List<DeviceInfo>();

        public xmDeviceListAvailable(Guid source_) : base(source_) { }
        protected xmDeviceListAvailable(xmDeviceListAvailable other_) : base(other_)
        {
            // Each device is copied into a new DeviceInfo, so the copy's list holds none of the
            // source's entries.
            foreach (DeviceInfo di in other_.Devices)
                Devices.Add(new DeviceInfo(di));                
        }
        public override object Clone()
        {
            return new xmDeviceListAvailable(this);
        }
    }
    public class xmError : xResourceContextBase
    {
        #region construction/destruction
        /// <summary>
        /// The two shorter forms use Guid.Empty as the resource and xParamDictionary.Empty as the
        /// parameters.
        /// </summary>
        public xmError(Guid source_, string message_) : this(source_, Guid.Empty, message_, xParamDictionary.Empty) { }
        public xmError(Guid source_, string message_, xParamDictionary params_) : this(source_, Guid.Empty, message_, params_) { }
        public xmError(Guid source_, Guid resourceUid_, string message_, xParamDictionary params_) : base(source_, resourceUid_, params_)
        {
            Message = message_;
        }
        protected xmError(xmError other_) : base(other_)
        {
            Message = other_.Message;
        }
        #endregion

        public string Message { get; private set; }

        public override object Clone()
        {
            return new xmError(this);
        }
    }
    public class xmTransportError : xmError
    {
        #region construction/destruction
        /// <summary>
        /// A call with exactly three arguments binds here rather than to the next overload, because
        /// C# prefers the candidate that omits no optional parameter. Both use Guid.Empty as the
        /// resource, but this one passes xParamDictionary.Empty where the other passes null, which
        /// the base treats as no parameters.
        /// </summary>
        public xmTransportError(Guid source_, string message_, eTransportError error_) : this(source_, Guid.Empty, message_, error_, xParamDictionary.Empty) { }
        public xmTransportError(Guid source_, string message_, eTransportError error_, xParamDictionary params_ = null) : this(source_, Guid.Empty, message_, error_, params_) {  }
        public xmTransportError(Guid source_, Guid resourceUid_, string message_, eTransportError error_, xParamDictionary params_ = null) : base(source_, resourceUid_, message_, params_)
        {
            TransportError = error_;
        }
        protected xmTransportError(xmTransportError other_) : base(other_)
        {
            TransportError = other_.TransportError;
        }
        #endregion

        public eTransportError TransportError { get; private set; }

        public override object Clone()
        {
            return new xmTransportError(this);
        }
    }
}
