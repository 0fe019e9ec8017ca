/*
 * Holds the data shown for single entries: TextObj reads its tag either as a plain property name
 * or, when the tag contains a backslash followed by n, as a property name plus a regular
 * expression that checks the value, and AuditTraceObj stores the four strings of one trace entry.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ClientShell
{
    public class TextObj
    {
        public TextObj(string value, string tag)
        {
            Value = value;
            if (string.IsNullOrEmpty(tag))
            {
                ErrorMessage = "Invalid tag";
            }
            else if (tag.Contains("\\n"))
            {
                // The literal backslash-n pair becomes a real newline before splitting, so a tag
                // such as "Code\n^[0-9]+$" gives PropertyName "Code" and pattern "^[0-9]+$"; a tag
                // with two or more separators yields three or more parts and leaves both
                // PropertyName and ErrorMessage unset.
                string[] parts = tag.Replace("\\n", "\n").Split('\n');
                if (parts.Length == 2)
                {
                    PropertyName = parts[0];
                    // A null or empty value skips the pattern check, so ErrorMessage stays null
                    // rather than being cleared to "".
                    if (!string.IsNullOrEmpty(Value))
                    {
                        string pattern = parts[1];
                        Regex regex = new Regex(pattern);
                        if (regex.IsMatch(value))
                            ErrorMessage = "";
                        else
                            ErrorMessage = "Invalid input";
                    }
                }
            }
            else
            {
                PropertyName = tag;
            }
        }

        public string Value { get; set; }
        public string PropertyName { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AuditTraceObj
    {
        public AuditTraceObj(string trace, string iconContent, string type, string date)
        {
            Trace = trace;
            IconContent = iconContent;
            Type = type;
            LogDate = date;
        }

        public string Trace { get; set; }
        public string IconContent { get; set; }
        public string Type { get; set; }
        public string LogDate { get; set; }
    }
}
