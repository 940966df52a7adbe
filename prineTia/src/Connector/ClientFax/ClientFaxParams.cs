/*
 * Reads each setting from the dictionary once, in the constructor, into public fields that callers
 * then read directly.
 */
using System;
using prineTia.Framework;

namespace prineTia.Connector.ClientFax
{
	public enum eFaxClass
	{
		ClassNotSet = 0,
		Class1,
		Class2,
		Class20,
		Class21
	}

    public class ClientFaxParams
    {
        public int retry_count;
        public int max_age_failures;
        public eFaxClass fax_class;
        public String fax_init;
        public bool keep_temp_files;

        public ClientFaxParams(xParamDictionary paramDic_)
        {
            // Defaults are passed as text even for numeric, enum and boolean settings.
            this.retry_count = paramDic_.ParamInt("retry_count", "5");
            this.max_age_failures = paramDic_.ParamInt("max_age_failures", "30");
            this.fax_class = paramDic_.ParamEnum<eFaxClass>("fax_class", "ClassNotSet");
            // Surrounding whitespace is removed, so a configured value of " ATZ " is stored as
            // "ATZ".
            this.fax_init = paramDic_.ParamString("fax_init", String.Empty).Trim();
            this.keep_temp_files = paramDic_.ParamBool("keep_temp_files", "false");
        }
    }
}
