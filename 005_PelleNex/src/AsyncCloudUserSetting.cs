using System;

namespace PelleNex
{
    /// <summary>
    /// Queued by CSSettings after the local write: sends the user setting to the cloud.
    /// </summary>
    public class AsyncSetCloudUserSetting : AsyncWorkItem
    {
        private string mName, mValue, mTag;

        public AsyncSetCloudUserSetting(string name, string value, string tag)
        {
            mName = name;
            mValue = value;
            mTag = tag;
        }

        public void DoWork()
        {
            user.Result r = NamespaceAPI.XASetUserSetting(ClientOSEnv.AccessPoint, mName, mValue, mTag, DateTime.UtcNow.ToString("o"));
            if (r == null || !r.Success)
                GTrace.TraceW("[AsyncSetCloudUserSetting]" + mName + "," + (r == null ? "null" : r.Reason));
        }
    }

    /// <summary>
    /// Queued by CSSettings after the local delete: deletes the user setting in the cloud.
    /// </summary>
    public class AsyncDeleteCloudUserSetting : AsyncWorkItem
    {
        private string mName, mTag;

        public AsyncDeleteCloudUserSetting(string name, string tag)
        {
            mName = name;
            mTag = tag;
        }

        public void DoWork()
        {
            user.Result r = NamespaceAPI.XADeleteUserSetting(ClientOSEnv.AccessPoint, mName, mTag, DateTime.UtcNow.ToString("o"));
            if (r == null || !r.Success)
                GTrace.TraceW("[AsyncDeleteCloudUserSetting]" + mName + "," + (r == null ? "null" : r.Reason));
        }
    }
}
