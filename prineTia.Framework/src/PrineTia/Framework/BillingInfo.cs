/*
 * Pairs a code with a desc, both empty by default; Clone returns a field-for-field copy typed as
 * object.
 */
namespace prineTia.Framework {
	public class BillingInfo {
		public string   code = string.Empty;
		public string   desc = string.Empty;
		public BillingInfo() {
		}
		protected BillingInfo(BillingInfo other_) {
			code = other_.code;
			desc = other_.desc;
		}
		public object Clone() {
			return new BillingInfo(this);
		}
	}
}
