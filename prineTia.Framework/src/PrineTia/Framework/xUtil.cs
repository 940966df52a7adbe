using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace prineTia.Framework
{
    public static class xUtil
    {
        public static string JoinComponents(string delimiter_, params string[] values_)
        {
            return JoinComponents(true, delimiter_, values_);
        }
        public static string JoinComponents(char delimiter_, params string[] values_)
        {
            return JoinComponents(true, delimiter_.ToString(), values_);
        }

        public static string JoinComponents(bool fTrimBlanks_, char delimiter_, params string[] values_)
        {
            return JoinComponents(fTrimBlanks_, delimiter_.ToString(), values_);
        }

        /// <summary>
        /// Join components - return a concatenated string from an array of strings
        /// delimiting with a delimiter
        /// Blanks are trimmed
        /// </summary>
        /// <param name="delimiter_"></param>
        /// <param name="values_"></param>
        /// <returns></returns>
        public static string JoinComponents(bool fTrimBlanks_, string delimiter_, params string[] values_)
        {
            if (values_.Length == 0) return string.Empty;

            int i = values_.Length - 1;
            for (; fTrimBlanks_ && i >= 0; i--)
                if (!string.IsNullOrEmpty(values_[i]))
                    break;

            if (i < 0)
                return string.Empty;
            return string.Join(delimiter_, values_, 0, i + 1);
        }

        /// <summary>
        /// Temporary duplicate
        /// </summary>
        /// <param name="delimiter_"></param>
        /// <param name="extraValues_"></param>
        /// <param name="values_"></param>
        /// <returns></returns>
        public static string JoinComponents(char delimiter_, string[] extraValues_, params string[] values_)
        {
            return JoinComponents(true, delimiter_.ToString(), extraValues_, values_);
        }

        /// <summary>
        /// JoingComponents
        /// </summary>
        /// <param name="fTrimBlanks_"></param>
        /// <param name="delimiter_"></param>
        /// <param name="extraValues_"></param>
        /// <param name="values_"></param>
        /// <returns></returns>
        public static string JoinComponents(bool fTrimBlanks_, char delimiter_, string[] extraValues_, params string[] values_)
        {
            return JoinComponents(fTrimBlanks_, delimiter_.ToString(), extraValues_, values_);
        }


        public static string JoinComponents(bool fTrimBlanks_, string delimiter_, string[] extraValues_, params string[] values_)
        {
            if (values_.Length == 0 && extraValues_.Length == 0) return string.Empty;

            List<string> list = new List<string>();
            list.AddRange(values_);
            list.AddRange(extraValues_);

            var res = list.ToArray();

            int i = res.Length - 1;
            for (; fTrimBlanks_ && i >= 0; i--)
                if (!string.IsNullOrEmpty(res[i]))
                    break;

            if (i < 0)
                return string.Empty;
            return string.Join(delimiter_, res, 0, i + 1);
        }

        /// <summary>
        /// ExtractResource
        /// Get a Resource from the Assembly
        /// * don't pass the Assembly name prefix in the name
        /// </summary>
        /// <param name="asm_"></param>
        /// <param name="name_"></param>
        /// <returns></returns>
        public static byte[] ExtractResource(Assembly asm_, string name_)
        {
            using (var stream = asm_.GetManifestResourceStream(asm_.GetName().Name + "." + name_))
            {
                if (stream == null) return null;
                var resource = new byte[stream.Length];
                stream.Read(resource, 0, resource.Length);
                return resource;
            }
        }

    }
}
