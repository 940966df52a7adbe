/*
 * Supplies the code mappings for the device tagged "Medonic". Initialize turns each row of the
 * codes table into an xMap for the given module name and stores it through ConfigDb. Remove asks
 * ConfigDb to delete that module's maps. xDeviceBase creates a new instance by reflection for each
 * call, so no state carries between the two.
 */
using prineTia.Framework;

namespace prineTia.QuaritoMapping
{
    [DeviceTypeTag("Medonic")]
    public class MapMedonic : IDeviceMapper
    {
        public void Initialize(string quarito_)
        {
            // GetLength(0) counts rows, 22 here; each row is read by column index 0 to 4, so every
            // new row needs all five entries.
            for (int i = 0; i < codes.GetLength(0); i++)
            {
                // Every map is stored enabled; src_code and dst_code can differ, e.g. HGB maps to
                // Hgb and RDWR to RDW.
                xMap map = new xMap {enabled = true, module_name = quarito_, map_type = codes[i, 0], src_code = codes[i, 1], dst_code = codes[i, 2], dst_description = codes[i, 3], dst_units = codes[i, 4]};
                ConfigDb.Instance.InsertMap(map);
            }
        }

        /// <summary>
        /// Deletes by module name alone, without reading the codes table.
        /// </summary>
        public void Remove(string quarito_)
        {
            ConfigDb.Instance.DeleteAllMaps(quarito_);
        }

        /// <summary>
        /// CBC appears as both a result and a test row.
        /// </summary>
        string[,] codes = new string[,]
        {
            {"R", "CBC", "CBC", "Complete Blood Count",""},
            {"R", "RBC", "RBC", "Red Blood Cell Concentration","10^12/l"},
            {"R", "WBC", "WBC", "White Blood Cell Concentration","10^9/l"},
            {"R", "MCV", "MCV", "Mean Cell Volume","fl"},
            {"R", "HCT", "Hct", "Hematocrit","%"},
            {"R", "MCH", "MCH", "Mean Cell Haemoglobin","pg"},
            {"R", "MCHC", "MCHC", "Mean Cell Haemoglobin COncentration","g/dL"},
            {"R", "RDWR", "RDW", "Red Blood Cell Distribution Width","%"},
            {"R", "RDWA", "RDWA", "Red Blood Cell Distribution Width Absolute","fl"},
            {"R", "PLT", "PLT", "Platelet Concentration","10^9/l"},
            {"R", "MPV", "MPV", "Mean Platelet Volume","fl"},
            {"R", "PCT", "PCT", "Platelet Hematoctit","%"},
            {"R", "PDW", "PDW", "Platelet Distribution Width","fl"},
            {"R", "LPCR", "LPCR", "Large Platelet COncentration Ratio","%"},
            {"R", "HGB", "Hgb", "Haemaglobin Concentration","g/dL"},
            {"R", "LA", "LA", "Lymphocyte Concentration","10^9/l"},
            {"R", "MA", "MA", "Mid Concentration","10^9/l"},
            {"R", "GA", "GA", "Granulocyte Concentration","10^9/l"},
            {"R", "LR", "LR", "Lymphocyte Concentration relative to total WBC","%"},
            {"R", "MR", "MR", "Mid Concentration relative to total WBC","%"},
            {"R", "GR", "GR", "Granulocyte Concentration relative to total WBC","%"},
            {"T", "CBC", "CBC", "Complete Blood Count w/ AUto Dif", ""}
        };
    }
}
