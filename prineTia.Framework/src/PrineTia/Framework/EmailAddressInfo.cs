/*
 * Holds an email type, address and password and moves them to and from a PacketBuffer.
 */
namespace prineTia.Framework {
	public class EmailAddressInfo {
		public kvKey EmailType;
		public string EmailAddress;
		public string EmailPassword;
		public EmailAddressInfo() {
		}
		public EmailAddressInfo(EmailAddressInfo other_) {
			EmailType = other_.EmailType;
			EmailAddress = other_.EmailAddress;
			EmailPassword = other_.EmailPassword;
		}
		public PacketBuffer Serialize(PacketBuffer pb_) {
			pb_.Write(EmailType);
			pb_.WriteStringWithLen(EmailAddress);
			pb_.WriteStringWithLen(EmailPassword);
			return pb_;
		}
		/// <summary>
		/// Reads the fields in the same order Serialize writes them, taking the type from a single
		/// byte, and returns true on every path.
		/// </summary>
		public bool Deserialize(PacketBuffer pb_) {
			EmailType = (kvKey)pb_.ReadByte();
			EmailAddress = pb_.ReadStringWithLen();
			EmailPassword = pb_.ReadStringWithLen();
			return true;
		}
	}
}
