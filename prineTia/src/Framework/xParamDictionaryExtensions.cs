/*
 * Reads a named string field from a parameter dictionary and parses it into an LL value, falling
 * back to a caller-supplied default.
 */
using System;
using System.Windows.Forms;
using prineTia.Framework;

namespace prineTia.Framework
{
    public static class xParamDictionaryExtensions
    {
        public static LL GetLogLevel(this xParamDictionary params_, string fieldName_ = "log_level", LL default_ = LL.Info)
        {
            // A null dictionary, a missing field or text Enum.TryParse rejects all return
            // default_; parsing is case-sensitive and also accepts numeric strings.
            if
            (
                params_ != null &&
                params_.TryGetValue( fieldName_, out string level_string_ ) &&
                Enum.TryParse( level_string_, out LL level_ )
            )
            {
                return level_;
            }
            else
            {
                return default_;
            }
        }
    }
}
