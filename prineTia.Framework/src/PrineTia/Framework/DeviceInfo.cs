/*
 * Carries a device's Guid, kvDeviceType, name and description, and the public copy constructor
 * duplicates all four fields.
 */
using System;

namespace prineTia.Framework {
	public class DeviceInfo {
		public Guid DeviceUid;
		public kvDeviceType DeviceType;
		public string DeviceName;
		public string DeviceDesc;
		public DeviceInfo() { }
		public DeviceInfo(DeviceInfo other_) {
			DeviceUid = other_.DeviceUid;
			DeviceType = other_.DeviceType;
			DeviceName = other_.DeviceName;
			DeviceDesc = other_.DeviceDesc;
		}
	}
}
