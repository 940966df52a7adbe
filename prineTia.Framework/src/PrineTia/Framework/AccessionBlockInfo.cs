/*
 * Holds Starting and Ending strings, empty by default; Clone copies both into a new instance
 * returned as object.
 */
namespace prineTia.Framework {
	public class AccessionBlockInfo {
		public string Starting = string.Empty;
		public string Ending = string.Empty;
		public AccessionBlockInfo() {
		}
		protected AccessionBlockInfo(AccessionBlockInfo other_) {
			Starting = other_.Starting;
			Ending = other_.Ending;
		}
		public object Clone() {
			return new AccessionBlockInfo(this);
		}
	}
}
