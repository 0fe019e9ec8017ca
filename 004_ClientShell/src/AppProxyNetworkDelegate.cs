/*
 * Adds a bearer Authorization header, built from NamespaceAPIBase.AppProxyToken as it stands when
 * each request is sent, to every request of the embedded browser that uses this delegate.
 */
using System;
using GladWinCoreLib;
using DotNetBrowser;
using PelleNex;
using DotNetBrowser.WPF;

namespace ClientShell
{
    public class AppProxyNetworkDelegate : DotNetBrowser.WPF.WPFDefaultNetworkDelegate
    {

        public override void OnBeforeSendHeaders(BeforeSendHeadersParams parameters)
        {
            try
            {
                if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
                {
                    GTrace.TraceI("[DotNetBrowser][onbefore]set token");
                     parameters.Headers.SetHeader("Authorization", String.Format("Bearer {0}", NamespaceAPIBase.AppProxyToken));
                }
                else
                {
                    GTrace.TraceI("[DotNetBrowser][onbefore]no token");
                }
            }
            catch (Exception ex)
            {
                // The exception is only traced and not passed back to the browser, so the request
                // goes on without the header.
                GTrace.TraceI("[DotNetBrowser][onbefore]" + ex.ToString());
            }
        }
 
    }
}
