/*
 * Extends the wire message with two codes, which the Derived hooks serialize, and a text kept in
 * the inherited Params map under a reserved key.
 */
namespace prineTia.Framework
{
// -------------------------------------------------------------------------------
public abstract class xRpcMessageBase : xWireMessageBase
{
	const string _xx_special_prop_message_ = "_xx_special_prop_message_";

	public kvStatusCode StatusCode = kvStatusCode.None;
	public kvErrorCode ErrorCode = kvErrorCode.None;

	//---------------------------------------------------------------------------
	public xRpcMessageBase() { }

	//---------------------------------------------------------------------------
	protected xRpcMessageBase(xRpcMessageBase other_)
		:base(other_)
	{
		StatusCode = other_.StatusCode;
		ErrorCode = other_.ErrorCode;
	}
	
	//---------------------------------------------------------------------------
	public string Message
	{
		get
		{
			string value;
			// Reading Message before it has been set throws ArgumentException rather than
			// returning null.
			if ( Params.TryGetValue(_xx_special_prop_message_, out value) )
				return value;
			else
				throw new System.ArgumentException("Missing value for "+_xx_special_prop_message_);
		}
		set
		{
			// Setting replaces any earlier text stored under the same key.
			Params[_xx_special_prop_message_] = value;
		}
	}
	
	//---------------------------------------------------------------------------
	protected override void SerializeDerived()
	{
		// The write order must match DeserializeDerived, status first and then error, or the two
		// codes swap on read.
		write(StatusCode);
		write(ErrorCode);
	}

	//---------------------------------------------------------------------------
	protected override void DeserializeDerived(PacketBuffer pb_)
	{
		// Reads in the same order that SerializeDerived writes.
		read(pb_, ref StatusCode);
		read(pb_, ref ErrorCode);
	}
}

// -------------------------------------------------------------------------------
} // namespace
