/*
 * Defines a wire message that carries a command code, an event type, a status and three integer
 * ids, with its message-type tag on the class. The six fields go out in a fixed order and are read
 * back in that same order, and Clone copies all of them through the protected copy constructor.
 */
namespace prineTia.Framework
{
    [WireMessageTypeTag(kvMessageType.xEventBroadcast)]
    public class xwmEventBroadcast : xWireMessageBase
    {

        public kvCommandCode        Command;
        public kvEventType          CommandType;
        public kvEventStatus        Status;
        public int DeviceId;
        public int SampleId;
        public int ContainerId;

        public xwmEventBroadcast() { }
        // clone servers as copy cnstructor
        protected xwmEventBroadcast(xwmEventBroadcast other_)
            : base(other_)
        {
            Command = other_.Command;
            CommandType=other_.CommandType;
            Status=other_.Status;
            DeviceId = other_.DeviceId;
            SampleId = other_.SampleId;
            ContainerId = other_.ContainerId;
        }
        public override object Clone() { return new xwmEventBroadcast(this); }
        public static implicit operator byte[](xwmEventBroadcast msg_) { return msg_.Serialize(); }

        protected override void SerializeDerived()
        {
            // This order is the wire layout, and DeserializeDerived reads the fields in the same
            // sequence. Adding or reordering a field means changing both methods together.
            write(Command);
            write(CommandType);
            write(Status);
            write(DeviceId);
            write(SampleId);
            write(ContainerId);
        }
        protected override void DeserializeDerived(PacketBuffer pb_)
        {
            read(pb_, ref Command);
            read(pb_, ref CommandType);
            read(pb_, ref Status);
            read(pb_, ref DeviceId);
            read(pb_, ref SampleId);
            read(pb_, ref ContainerId);
        }
    }
}
