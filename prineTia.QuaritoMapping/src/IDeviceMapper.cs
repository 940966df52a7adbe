/*
 * Lets xDeviceBase add or delete one module's code mappings per device type.
 */
namespace prineTia.QuaritoMapping
{
    public interface IDeviceMapper
    {
        void Initialize(string moduleName);
        void Remove(string moduleName);
    }
}
