/*
 * A mutable pair of a setting's name and its string value, both set by the constructor and
 * changeable later.
 */
namespace ClientShell
{
    public class SettingValue
    {
        public SettingValue(string n, string v)
        {
            Name = n;
            Value = v;
        }

        public string Name
        {
            get; set;
        }

        public string Value
        {
            get; set;
        }
    }

}
