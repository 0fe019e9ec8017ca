/*
 * Holds an input value and reads its tag as a property name, which may be followed by a literal
 * backslash-n and a regex that checks the value, and sets ErrorMessage from the result.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    public class TextObj
    {
        public TextObj(string value, string tag)
        {
            this.Value = value;

            if (String.IsNullOrEmpty(tag))
            {
                this.ErrorMessage = "Invalid tag";
            }
            else if (tag.Contains("\\n"))
            {
                // For the tag text Port\n^\d+$ this gives Port and ^\d+$; any other part count
                // leaves PropertyName and ErrorMessage unset.
                var splitedTag = tag.Replace("\\n", "\n").Split(new[] { '\n' });
                if (splitedTag.Length == 2)
                {
                    this.PropertyName = splitedTag[0];
                    // Empty values skip the check, so ErrorMessage stays null rather than empty.
                    if (!string.IsNullOrEmpty(this.Value))
                    {
                        String pattern = splitedTag[1];
                        Regex regex = new Regex(pattern);
                        if (regex.IsMatch(value))
                        {
                            this.ErrorMessage = "";
                        }
                        else
                        {
                            this.ErrorMessage = "Invalid input";
                        }

                    }
                }
            }
            else
            {
                this.PropertyName = tag;
            }
        }
        public string Value { get; set; }
        public string PropertyName { get; set; }
        public string ErrorMessage { get; set; }
    }
}
