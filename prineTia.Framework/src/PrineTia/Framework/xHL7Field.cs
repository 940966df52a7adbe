/*
 * Models a delimited field as a list of repeats, each holding a list of component strings, and
 * rebuilds the text on demand. A field joins its repeats' Contents with the storage's repeat
 * delimiter, and each repeat joins its components with the component delimiter, so both delimiters
 * come from the shared xHL7Storage. Indexers return empty values rather than throwing on
 * out-of-range positions.
 */
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework
{
    public class xHL7Components
    {

        xHL7Storage storage;
        List<string> comps = new List<string>();

        public xHL7Components(xHL7Storage storage_)
        {
            storage = storage_;
        }

        public void Add(string comp_)
        {
            comps.Add(comp_);
        }

        public int Count { get { return comps.Count; } }

        public string Contents
        {
            get
            {
                // The delimiter is read from storage on every call, so later changes to it show up
                // in the next result.
                return xUtil.JoinComponents(storage.ComponentDelimiter, comps.ToArray());
            }
        }

        public string this[int idx_]
        {
            // Negative, too-large or null entries all give string.Empty; index 5 on a
            // three-component list returns "".
            get { if (idx_ < 0 || comps.Count <= idx_ || comps[idx_] == null) return string.Empty; else return comps[idx_]; }
        }
    }
    public class xHL7Repeat
    {
        xHL7Storage storage;
        /// <summary>
        /// Internal so xHL7Field.Components can return the first repeat's own list.
        /// </summary>
        internal xHL7Components comps;

        public xHL7Repeat(xHL7Storage storage_)
        {
            storage = storage_;
            comps = new xHL7Components(storage);
        }

        public void AddComponent(string comp_)
        {
            comps.Add(comp_);
        }
        public string Contents
        {
            get
            {
                return comps.Contents;
            }
        }
        public int Count { get { return comps.Count; } }

        public string this[int idx_]
        {
            get { return comps[idx_]; }
        }
    }
    public class xHL7Field
    {
        xHL7Storage storage;
        List<xHL7Repeat> repeats = new List<xHL7Repeat>();
        public xHL7Field(xHL7Storage storage_)
        {
            storage = storage_;
        }

        public void AddRepeat(xHL7Repeat repeat_)
        {
            repeats.Add(repeat_);
        }
        public string Contents
        {
            get
            {
                return xUtil.JoinComponents(storage.RepeatDelimiter, repeats.Select(itm => itm.Contents).ToArray());
            }
        }

        public xHL7Components Components
        {
            get
            {
                // With no repeats this is a new detached list; anything added to it is not kept in
                // the field.
                if (repeats.Count == 0) return new xHL7Components(storage);
                return repeats[0].comps;
            }
        }

        public int RepeatCount
        {
            get
            {
                return repeats.Count;
            }
        }
        public xHL7Repeat this[int idx_]
        {
            // A missing repeat yields a new empty repeat that is not added to the field, never
            // null.
            get { if (idx_ < 0 || repeats.Count <= idx_ || repeats[idx_] == null) return new xHL7Repeat(storage); else return repeats[idx_]; }
        }
    }
}
