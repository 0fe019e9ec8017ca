/*
 * Hosts a WebBrowser as the page content and loads the portal address only once the page has been
 * shown, so each show navigates again. The address is the session's access point joined to the
 * relative path given at construction. A present session token is set as a cookie for that address
 * before navigating.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopAgent
{
    /// <summary>
    /// A page of the cloud's web portal, opened at the session's access point with the session
    /// token as the y-glad-token cookie.
    /// </summary>
    public class WebBrowserPage : Page, MMCPageInterface
    {
        WebBrowser mBrowser = new WebBrowser();
        MMCPageHostWndInterface mParent = null;
        string mRelUrl;

        public WebBrowserPage(string RelUrl)
        {
            mRelUrl = RelUrl;
            Content = mBrowser;
        }

        #region MMC

        public void OnBeforePageShow()
        {
        }

        public void OnAfterPageShow()
        {
            try
            {
                // This is plain concatenation, so the access point and mRelUrl must join into an
                // absolute URI, or the Uri constructor throws.
                Uri uri = new Uri(CurrentSession.AccessPoint + mRelUrl);
                // With no token, no cookie is set and the page loads without one.
                if (!string.IsNullOrEmpty(CurrentSession.SessionToken))
                    Application.SetCookie(uri, "y-glad-token=" + CurrentSession.SessionToken);
                mBrowser.Navigate(uri);
            }
            catch (Exception ex)
            {
                // A failure to build the URI, set the cookie or navigate is traced and swallowed,
                // so showing the page never throws into the console.
                GAgentTrace.TraceException("[WebBrowserPage]" + mRelUrl, ex);
            }
        }

        public bool OnBeforePageHide()
        {
            return true;
        }

        public void OnAfterPageHide()
        {
        }

        public void SetParent(MMCPageHostWndInterface p)
        {
            mParent = p;
        }

        #endregion
    }
}
