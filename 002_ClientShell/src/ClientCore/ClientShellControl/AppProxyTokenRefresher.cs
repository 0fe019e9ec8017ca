/*
 * Keeps a shared access token current in the background. The constructor starts a worker thread at
 * once. After ten minutes the worker wakes every two minutes, fetches the accounts from the
 * Microsoft.Identity.Client application and silently requests a token for the first account and
 * the single scope given. It calls WindowsClientControl.SetAppProxyToken only after storing a
 * token whose text differs from NamespaceAPIBase.AppProxyToken. Failures are traced and the loop
 * continues, so the thread runs until the process ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Identity.Client;
using System.Threading;
using System.Diagnostics;
using PelleNex;
using GladWinCoreLib;

namespace ClientShell.ClientCore.ClientShellControl
{
    //this try to refreshes every 2 mins
    //there so not have really effect on network traffic
    public class AppProxyTokenRefresher
    {
        Thread mWorker = null;
        IPublicClientApplication mClientApp = null;
        string mScope = null;

        public AppProxyTokenRefresher(IPublicClientApplication capp, string scope)
        {
            mClientApp = capp;
            mScope = scope;

            ThreadStart ts = new ThreadStart(WorkerFunc);
            mWorker = new Thread(ts);
            // As a background thread it never keeps the process alive at exit.
            mWorker.IsBackground = true;
            mWorker.Start();
        }

        private void WorkerFunc()
        {
            try
            {
                Thread.Sleep(600000);
            }
            catch (Exception) { }

            while (true)
            {
                try
                {
                    Thread.Sleep(120000);
                    Trace.WriteLine("[AppProxyTokenRefresh]kick in");

                    var googleAccountTask = mClientApp.GetAccountsAsync();
                    // Wait blocks only this worker thread, never the UI.
                    googleAccountTask.Wait();
                    var accounts = googleAccountTask.Result;
                    // With no cached account FirstOrDefault yields null; the silent request then
                    // throws, the exception is traced, and the next round tries again two minutes
                    // later.
                    IAccount firstAccount = accounts.FirstOrDefault();
                    IEnumerable<string> scopes = new string[] { mScope };
                    Trace.WriteLine("[AppProxyTokenRefresh]get account");

                    var authTask = mClientApp.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync();
                    authTask.Wait();
                    AuthenticationResult result = authTask.Result;
                    if (result == null)
                    {
                        Trace.WriteLine("[AppProxyTokenRefresh]null result");
                        continue;
                    }
                    //jump only when there is a change
                    if (string.Compare(NamespaceAPIBase.AppProxyToken, result.AccessToken) == 0)
                    {
                        Trace.WriteLine("[AppProxyTokenRefresh]old token");
                        continue;
                    }
                    Trace.WriteLine("[AppProxyTokenRefresh]new token");
                    // The new token is stored before SetAppProxyToken is called.
                    NamespaceAPIBase.AppProxyToken = result.AccessToken;
                    WindowsClientControl.SetAppProxyToken();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[AppProxyTokenRefresh]ex:" + ex.ToString());
                }
            }
        }
    }
}
