/*
 * Tags a mapper class with the device name xDeviceBase matches to select it.
 */
using System;

namespace prineTia.QuaritoMapping
{
    public class DeviceTypeTagAttribute : Attribute
    {
        public string TypeTag { get; set; }
        public DeviceTypeTagAttribute(string typeTag_)
        {
            TypeTag = typeTag_;
        }
    }
}
