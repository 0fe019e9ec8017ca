/*
 * Work item that asks NamespaceAPIBase to send a code by email for mAP and mToken. It then returns
 * the user to code entry, even when sending throws.
 */
using System;

using PelleNex;

namespace ClientShell
{
    public class AsyncSendCodeToEmailWorker : AsyncWorkItem
    {
        string mAP = null;
        string mToken = null;

        public AsyncSendCodeToEmailWorker(string AP, string Token)
        {
            mAP = AP;
            mToken = Token;
        }

        public void DoWork()
        {
            GTrace.TraceI("[seconauth]");
            try
            {
                NamespaceAPIBase.Send2FCodeToEmail(mAP, mToken);
            }
            catch (Exception)
            {
            }
            ClientSDK.ReEnterCode();
            
        }
    }
}
