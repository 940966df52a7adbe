/*
 * String-keyed parameter dictionaries with typed lookups. xParamDictionaryBase adds a pair factory
 * and a copy constructor to Dictionary. xGenericParamDictionary stores objects and
 * xParamDictionary stores strings, and each has a Clone built on that copy constructor. Lookups
 * take an optional default that is used only when the key is absent. With no default, a missing
 * key throws, and a value or default that cannot be parsed as the requested type also throws. Keys
 * compare case-sensitively, because the dictionary's default string comparer is used.
 */
using System;
using System.Collections.Generic;


namespace prineTia.Framework
{
    public class xParamDictionaryBase<TValue> : Dictionary<string, TValue>
    {
        /// <summary>
        /// Only builds the pair; nothing is added to any dictionary.
        /// </summary>
        public static KeyValuePair<string,TValue> Make(string key_, TValue value_)
        {
            return new KeyValuePair<string, TValue>(key_, value_);
        }

        public xParamDictionaryBase() 
            : base()
        {
        }

        /// <summary>
        /// Entries are added one by one, so later Adds and Removes on either dictionary do not
        /// affect the other.
        /// </summary>
        public xParamDictionaryBase(xParamDictionaryBase<TValue> params_)
        {
            foreach(var kvp in params_)
                base.Add(kvp.Key, kvp.Value);
        }
    }

    public class xGenericParamDictionary : xParamDictionaryBase<object>
    {
        /// <summary>
        /// One shared instance for every caller of Empty.
        /// </summary>
        public static readonly xGenericParamDictionary Empty = new xGenericParamDictionary();

        public xGenericParamDictionary()
            : base()
        {
        }

        public xGenericParamDictionary(xGenericParamDictionary params_)
            : base(params_)
        {
        }

        public xGenericParamDictionary(Dictionary<string, object> params_)
        {
            foreach (var kvp in params_)
                base.Add(kvp.Key, kvp.Value);
        }

        public xGenericParamDictionary Clone()
        {
            return new xGenericParamDictionary(this);
        }

        /// <summary>
        /// The stored object is turned into text before parsing, so a boxed true or the string
        /// "True" both give true. A default of true is handled the same way.
        /// </summary>
        public bool ParamBool(string key_, object default_ = null)
        {
            bool res;
            if(!Boolean.TryParse(Convert.ToString(GetValueObj(key_, default_)), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'bool'.");
            return res;
        }

        /// <summary>
        /// A null default means no default at all: a missing key then throws, so null cannot act as
        /// a fallback value.
        /// </summary>
        public object GetValueObj(string key_, object default_ = null)
        {
            object res; 
            if(!TryGetValue(key_, out res))
            {
                if (default_ == null)
                    throw new Exception("Param '" + key_ + "' not found.");
                res = default_;
            }
            return res;
        }

        /// <summary>
        /// Returns the runtime type of the stored value, or of the default when the key is absent.
        /// A stored null value makes GetType throw.
        /// </summary>
        public Type GetObjectType(string key_, object default_ = null)
        {
            var obj = GetValueObj(key_, default_);
            return obj.GetType();
        }
    } // class

    public class xParamDictionary : xParamDictionaryBase<string>
    {
        public static readonly xParamDictionary Empty = new xParamDictionary();

        public xParamDictionary()
            : base()
        {
        }

        public xParamDictionary(xParamDictionary params_)
            : base(params_)
        {
        }

        public xParamDictionary(Dictionary<string, string> params_)
        {
            foreach (var kvp in params_)
                base.Add(kvp.Key, kvp.Value);
        }

        public xParamDictionary Clone()
        {
            return new xParamDictionary(this);
        }

        /// <summary>
        /// Every Param getter below goes through here. The default string is returned only when the
        /// key is absent, and it is then parsed exactly like a stored value.
        /// </summary>
        private string GetValueStr(string key_, string default_ = null)
        {
            string res;
            if (!TryGetValue(key_, out res))
            {
                if (default_ == null)
                    throw new Exception("Param '" + key_ + "' not found.");
                res = default_;
            }
            return res;
        }

        public string ParamString(string key_, string default_ = null)
        {
            return GetValueStr(key_, default_);
        }

        public bool ParamBool(string key_, string default_ = null)
        {
            bool res;
            if (!Boolean.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'bool'.");
            return res;
        }

        /// <summary>
        /// Example: with no "port" key, ParamLong("port", "8080") returns 8080, while
        /// ParamLong("port") throws for the missing key.
        /// </summary>
        public long ParamLong(string key_, string default_ = null)
        {
            long res;
            if (!Int64.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'long'.");
            return res;
        }

        /// <summary>
        /// Negative text such as "-1" does not parse as ulong and throws.
        /// </summary>
        public ulong ParamULong(string key_, string default_ = null)
        {
            ulong res;
            if (!UInt64.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'ulong'.");
            return res;
        }

        public int ParamInt(string key_, string default_ = null)
        {
            int res;
            if (!Int32.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'int'.");
            return res;
        }

        public uint ParamUInt(string key_, string default_ = null)
        {
            uint res;
            if (!UInt32.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'uint'.");
            return res;
        }

        /// <summary>
        /// Out-of-range text fails like malformed text: "70000" throws here, although ParamInt
        /// accepts it.
        /// </summary>
        public short ParamShort(string key_, string default_ = null)
        {
            short res;
            if (!Int16.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'short'.");
            return res;
        }

        public ushort ParamUShort(string key_, string default_ = null)
        {
            ushort res;
            if (!ushort.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'ushort'.");
            return res;
        }

        public Guid ParamGuid(string key_, string default_ = null)
        {
            Guid res;
            if (!Guid.TryParse(GetValueStr(key_, default_), out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as 'Guid'.");
            return res;
        }

        /// <summary>
        /// Matching ignores case, so "info" and "INFO" give the same member; numeric text also
        /// parses.
        /// </summary>
        public TEnum ParamEnum<TEnum>(string key_, string default_ = null) where TEnum : struct
        {
            TEnum res;
            if (!Enum.TryParse<TEnum>(GetValueStr(key_, default_), true, out res))
                throw new Exception("Param value for '" + key_ + "' can't be parsed as '" + typeof(TEnum).Name + "'.");
            return res;
        }
    } // class

    public static class xParamDictionaryExtensions
    {
        /// <summary>
        /// Never throws. A null dictionary, a missing field or text that is not an LL name all give
        /// default_. Unlike ParamEnum, this parse is case-sensitive, so "info" does not match Info.
        /// </summary>
        public static LL GetLogLevel(this xParamDictionary params_, string fieldName_ = "log_level", LL default_ = LL.Info)
        {
            string strLogLevel;
            LL logLevel;
            if (params_ != null && params_.TryGetValue(fieldName_, out strLogLevel) && Enum.TryParse(strLogLevel, out logLevel))
            {
                return logLevel;
            }
            return default_;
        }
    } // class

} // ns
