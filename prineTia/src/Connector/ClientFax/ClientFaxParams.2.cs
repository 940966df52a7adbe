/*
 * Reads fax settings out of a dynamic dictionary. The keys retry_interval, retry_count,
 * keep_temp_files and max_age_failures are required and coerced to their types, while fax_class
 * and fax_init are optional. Any failure is rethrown with a constructor prefix, and the original
 * exception is kept as the inner one.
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

	internal class ClientFaxParams
	{
		public int retry_interval;
		public int retry_count;
		public bool keep_temp_files;
		public eFaxClass fax_class;
		public string fax_init;
		public int max_age_failures;

		public ClientFaxParams(xDynamicDictionary dict_)
		{
			try
			{
				this.retry_interval = dict_.MandateValueCoerce<int>("retry_interval", this.GetType().Name);
				this.retry_count = dict_.MandateValueCoerce<int>("retry_count", this.GetType().Name);
				this.keep_temp_files = dict_.MandateValueCoerce<bool>("keep_temp_files", this.GetType().Name);
				
				if (dict_.ContainsKey("fax_class") && null != dict_["fax_class"])
				{
					eFaxClass x;
					// A value that is not a string fails the cast, and that error is wrapped by
					// the outer catch.
					if (!Enum.TryParse<eFaxClass>((string)dict_["fax_class"], out x))
					{
						throw new Exception("Unable to parse fax_class '" + (string)dict_["fax_class"] + "'");
					}
					this.fax_class = x;
				}
				// Class2 is the result when the key is absent, its value is null, or the text
				// parses to ClassNotSet.
				if (this.fax_class == eFaxClass.ClassNotSet)
					this.fax_class = eFaxClass.Class2;

				if (dict_.ContainsKey("fax_init") && null != dict_["fax_init"])
				{
					this.fax_init = (string)dict_["fax_init"];
				}

				this.max_age_failures = dict_.MandateValueCoerce<int>("max_age_failures", this.GetType().Name);
			}
			catch(Exception e)
			{
				throw new Exception(" ClientFaxParams(): " + e.Message, e);
			}
		}
	}
}
