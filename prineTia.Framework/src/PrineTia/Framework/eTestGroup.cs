/*
 * Holds nine test group names as public static string fields, which are not readonly, so any
 * assignment changes the value every reader sees.
 */
namespace prineTia.Framework {
	public static class eTestGroup {
		public static string Any = "Any";
		public static string Hema = "Hema";
		public static string Chem = "Chem";
		public static string Immu = "Immu";
		public static string Genetics = "Genetics";
		public static string Urn = "Urn";
		public static string Confirm = "Comfirm";
		public static string Screen = "Screen";
		public static string Micro = "Micro";
	}
}
