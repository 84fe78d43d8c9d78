/*
 * Holds a name string cut to at most eight characters, with Parse and Empty building new
 * instances.
 */
using System;
using System.ComponentModel;

namespace HardwareUtility
{
    [DefaultProperty("Value")]
    class NameString
    {
        private string val = String.Empty;

        public NameString() { }

        public NameString(string value)
        {
            Value = value;
        }

        [DefaultValue(typeof(String))]
        public String Value
        {
            get { return this.val; }
            // A null value throws at Length; "ABCDEFGHIJ" is stored as "ABCDEFGH".
            set { val = (value.Length > 8) ? value.Substring(0, 8) : value; }
        }

        public static NameString Empty { get { return new NameString(); } }

        public static NameString Parse(string str)
        {
            return new NameString(str);
        }
    }
}
