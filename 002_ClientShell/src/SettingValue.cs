/*
 * One name and value pair, as built from a name:value command-line argument; both properties can
 * still be changed after construction.
 */
using PelleNex;

namespace ClientShell
{
    public class SettingValue
    {
        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public SettingValue(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }
    }
}
