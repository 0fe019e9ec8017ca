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

        public user.Result Result { get; private set; }

        public void DoWork()
        {
            Result = NamespaceAPI.XASetUserSetting(ClientOSEnv.AccessPoint, mName, mValue, mTag, DateTime.UtcNow.ToString("o"));
            if (Result == null || !Result.Success)
                GTrace.TraceW("[AsyncSetCloudUserSetting]" + mName + "," + (Result == null ? "null" : Result.Reason));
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

        public user.Result Result { get; private set; }

        public void DoWork()
        {
            Result = NamespaceAPI.XADeleteUserSetting(ClientOSEnv.AccessPoint, mName, mTag, DateTime.UtcNow.ToString("o"));
            if (Result == null || !Result.Success)
                GTrace.TraceW("[AsyncDeleteCloudUserSetting]" + mName + "," + (Result == null ? "null" : Result.Reason));
        }
    }
}
