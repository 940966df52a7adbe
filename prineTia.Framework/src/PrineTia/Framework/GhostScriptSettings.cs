/*
 * Groups GhostScript rendering options, with setters in the page range and page size classes
 * keeping their exclusive choices consistent.
 */
using System.Drawing;

namespace prineTia.Framework {
	public class GhostScriptSettings {
		public GhostScriptDevices Device { get; set; }
		public GhostScriptPages Pages { get; set; } = new GhostScriptPages();
		public GhostScriptFillOrder FillOrder { get; set; }
		public Size Resolution { get; set; }
		public Size? TiffDimensions { get; set; }
		public GhostScriptPageSize PageSize { get; set; } = new GhostScriptPageSize();
	}
	public class GhostScriptPages {
		int _start;
		int _end;
		bool _allPages = true;
		/// <summary>
		/// Setting true resets Start and End to -1, while setting Start or End turns AllPages off;
		/// setting false keeps both values.
		/// </summary>
		public bool AllPages { get { return _allPages; } set { if (value) { _start = -1; _end = -1; } _allPages = value; } }
		public int Start { get { return _start; } set { _allPages = false; _start = value; } }
		public int End { get { return _end; } set { _allPages = false; _end = value; } }
	}
	public class GhostScriptPageSize {
		GhostScriptPageSizes _fixed;
		Size _manual;
		/// <summary>
		/// Setting Manual marks Native UNDEFINED and setting Native zeroes Manual, so the last one
		/// set wins.
		/// </summary>
		public Size Manual { get { return _manual; } set { _fixed = GhostScriptPageSizes.UNDEFINED; _manual = value; } }
		public GhostScriptPageSizes Native { get { return _fixed; } set { _fixed = value; _manual = new Size(0, 0); } }
	}
}
