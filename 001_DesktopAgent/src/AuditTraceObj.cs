/*
 * Holds one audit trace entry as four settable strings (trace text, icon content, type and date),
 * each filled from the constructor argument in the matching position.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    public class AuditTraceObj
    {
        public AuditTraceObj(string trace, string iconContent, string type, string date)
        {
            this.Trace = trace;
            this.IconContent = iconContent;
            this.Type = type;
            this.LogDate = date;
        }
        public string Trace { get; set; }
        public string IconContent { get; set; }
        public string Type { get; set; }
        public string LogDate { get; set; }
    }
}
