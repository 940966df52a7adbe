/*
 * Pairs a code with a desc, empty by default, and Clone copies both into a new object.
 */
namespace prineTia.Framework {
	public class IcdInfo {
		public string   code = string.Empty;
		public string   desc = string.Empty;
		public IcdInfo() {
		}
		protected IcdInfo(IcdInfo other_) {
			code = other_.code;
			desc = other_.desc;
		}
		public object Clone() {
			return new IcdInfo(this);
		}
	}
}
