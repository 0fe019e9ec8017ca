// Stands in for the DotNetBrowser browser engine (TeamDev, 1.x API), which is not served.
// It renders nothing: a Browser keeps the address it is asked to load, raises the load events for
// it as a loaded main frame, and its WPFBrowserView shows that address.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DotNetBrowser.Events;

namespace DotNetBrowser
{
    public static class BrowserPreferences
    {
        /// <summary>
        /// Ignores the switches in this stub; DotNetBrowser hands them to Chromium before the
        /// engine starts.
        /// </summary>
        public static void SetChromiumSwitches(string[] switches)
        {
        }
    }

    public class BrowserContextParams
    {
        /// <summary>
        /// Ignores the data directory here; in DotNetBrowser it names where the context keeps its
        /// profile data, such as cookies and cache.
        /// </summary>
        public BrowserContextParams(string dataDir)
        {
        }
    }

    public class NetworkDelegate
    {
    }

    public class NetworkService
    {
        public NetworkDelegate NetworkDelegate { get; set; }
    }

    public class BrowserContext
    {
        public BrowserContext(BrowserContextParams p)
        {
        }

        public NetworkService NetworkService { get; } = new NetworkService();
    }

    public static class BrowserFactory
    {
        public static Browser Create()
        {
            return new Browser(new BrowserContext(new BrowserContextParams(null)));
        }

        public static Browser Create(BrowserContext context)
        {
            return new Browser(context);
        }
    }

    public class Cookie
    {
        public string Url, Name, Value, Domain, Path;
        public bool Secure, HttpOnly;
    }

    public class CookieStorage
    {
        readonly List<Cookie> mCookies = new List<Cookie>();

        public void SetSessionCookie(string url, string name, string value, string domain, string path, bool secure, bool httpOnly)
        {
            mCookies.RemoveAll(c => c.Name == name && c.Domain == domain && c.Path == path);
            mCookies.Add(new Cookie { Url = url, Name = name, Value = value, Domain = domain, Path = path, Secure = secure, HttpOnly = httpOnly });
        }

        /// <summary>
        /// Empty in this stub; DotNetBrowser's Save writes the cookies to the context's storage on
        /// disk.
        /// </summary>
        public void Save()
        {
        }

        public int DeleteAll()
        {
            int n = mCookies.Count;
            mCookies.Clear();
            return n;
        }
    }

    public class CacheStorage
    {
        /// <summary>
        /// Clears nothing here; DotNetBrowser empties the context's HTTP cache.
        /// </summary>
        public void ClearCache()
        {
        }
    }

    public class JSObject
    {
        readonly Dictionary<string, object> mProps = new Dictionary<string, object>();

        public bool SetProperty(string name, object value)
        {
            mProps[name] = value;
            return true;
        }
    }

    public class JSValue
    {
        readonly JSObject mObject;

        public JSValue(JSObject o)
        {
            mObject = o;
        }

        public JSObject AsObject()
        {
            return mObject;
        }
    }

    public class HttpHeaders
    {
        readonly Dictionary<string, string> mHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetHeader(string name, string value)
        {
            mHeaders[name] = value;
        }
    }

    public class BeforeSendHeadersParams
    {
        public HttpHeaders Headers { get; } = new HttpHeaders();
    }

    public class Browser : IDisposable
    {
        readonly JSObject mWindow = new JSObject();
        bool mDisposed;

        internal Browser(BrowserContext context)
        {
            Context = context;
            UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
        }

        public BrowserContext Context { get; private set; }
        public string UserAgent { get; set; }
        public string URL { get; private set; }
        public CookieStorage CookieStorage { get; } = new CookieStorage();
        public CacheStorage CacheStorage { get; } = new CacheStorage();

        public event StartLoadingFrameHandler StartLoadingFrameEvent;
        public event FinishLoadingFrameHandler FinishLoadingFrameEvent;
        public event FailLoadingFrameHandler FailLoadingFrameEvent;
        public event ScriptContextCreatedHandler ScriptContextCreated;
        internal event EventHandler UrlChanged;

        /// <summary>
        /// Fetches nothing, and raises its start event and then the fail or finish event
        /// synchronously within this call, unlike DotNetBrowser, which loads asynchronously and
        /// raises them later.
        /// </summary>
        public void LoadURL(string url)
        {
            if (mDisposed)
                throw new ObjectDisposedException("Browser");

            StartLoadingFrameEvent?.Invoke(this, new StartLoadingArgs(this, url, true));
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                FailLoadingFrameEvent?.Invoke(this, new FailLoadingEventArgs(this, url, true));
                return;
            }
            URL = url;
            if (Context.NetworkService.NetworkDelegate is WPF.WPFDefaultNetworkDelegate d)
                d.OnBeforeSendHeaders(new BeforeSendHeadersParams());
            UrlChanged?.Invoke(this, EventArgs.Empty);
            ScriptContextCreated?.Invoke(this, new ScriptContextEventArgs(this));
            FinishLoadingFrameEvent?.Invoke(this, new FinishLoadingEventArgs(this, url, true));
        }

        /// <summary>
        /// Runs no script: "window" gives the one object this browser keeps, and any other text
        /// gives a new empty object, whereas DotNetBrowser evaluates the script in the page.
        /// </summary>
        public JSValue ExecuteJavaScriptAndReturnValue(string script)
        {
            return script == "window" ? new JSValue(mWindow) : new JSValue(new JSObject());
        }

        public void Dispose()
        {
            mDisposed = true;
        }
    }
}

namespace DotNetBrowser.Events
{
    public class BrowserEventArgs : EventArgs
    {
        public BrowserEventArgs(Browser browser)
        {
            Browser = browser;
        }

        public Browser Browser { get; private set; }
    }

    public class StartLoadingArgs : FinishLoadingEventArgs
    {
        public StartLoadingArgs(Browser b, string url, bool mainFrame) : base(b, url, mainFrame)
        {
        }
    }

    public class FinishLoadingEventArgs : BrowserEventArgs
    {
        public FinishLoadingEventArgs(Browser b, string url, bool mainFrame) : base(b)
        {
            ValidatedURL = url;
            IsMainFrame = mainFrame;
        }

        public string ValidatedURL { get; private set; }
        public bool IsMainFrame { get; private set; }
    }

    public class FailLoadingEventArgs : FinishLoadingEventArgs
    {
        public FailLoadingEventArgs(Browser b, string url, bool mainFrame) : base(b, url, mainFrame)
        {
        }
    }

    public class ScriptContextEventArgs : BrowserEventArgs
    {
        public ScriptContextEventArgs(Browser b) : base(b)
        {
        }
    }

    public delegate void StartLoadingFrameHandler(object sender, StartLoadingArgs e);
    public delegate void FinishLoadingFrameHandler(object sender, FinishLoadingEventArgs e);
    public delegate void FailLoadingFrameHandler(object sender, FailLoadingEventArgs e);
    public delegate void ScriptContextCreatedHandler(object sender, ScriptContextEventArgs e);
}

namespace DotNetBrowser.WPF
{
    public class WPFDefaultNetworkDelegate : NetworkDelegate
    {
        public virtual void OnBeforeSendHeaders(BeforeSendHeadersParams parameters)
        {
        }
    }

    /// <summary>
    /// Shows the address its browser was asked to load.
    /// </summary>
    public class WPFBrowserView : ContentControl, IDisposable
    {
        readonly TextBlock mText = new TextBlock();

        /// <summary>
        /// Renders no page and only shows the browser's address as text.
        /// </summary>
        public WPFBrowserView(Browser browser)
        {
            Browser = browser;
            mText.TextWrapping = System.Windows.TextWrapping.Wrap;
            Content = mText;
            mText.Text = browser.URL ?? "";
            browser.UrlChanged += (s, e) => mText.Text = browser.URL;
        }

        public Browser Browser { get; private set; }
        public bool InitialFocusOwner { get; set; }

        public void Dispose()
        {
            Browser.Dispose();
        }
    }
}
