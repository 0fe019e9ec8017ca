using System;

namespace PelleNex
{
    // convert a cloud uri (not cachepath, styled to container/relname) 
    // to container and realname

    // for all communication with outside world, use up to FullPath (not cachePath), 
    // example,
    //      /DriveName/folder1/file1.txt (names set by cloud implmentation or policy)
    // create CloudPath when you begin an operation,
    // therafter only use container, relname and fullpath
    // for all internal operation, use container/relname

    public class CloudPath
    {
        public string Container { get; set; }
        public string RelName { get; set; }
        public string FullPath { get; set; }
        public string Ext { get; set; }    // .doc or null

        /// <summary>
        /// Splits at the last '/'. For "/a/b.txt" this gives Container "/a", RelName "b.txt" and
        /// Ext ".txt". An empty string or "/" gives Container "/" and RelName "".
        /// </summary>
        public CloudPath(string Uri)
        {
            FullPath = Uri;
            if (string.IsNullOrEmpty(Uri) || Uri == "/") // detect full path is null and exit
            {
                Container = "/";
                RelName = "";
                Ext = null;
            }
            else
            {
                int iLoc = Uri.LastIndexOf('/');
                // A name with no slash, or one directly under the root, gets Ext null without
                // looking at any dot in the name.
                if (iLoc < 0)
                {
                    Container = "/";
                    RelName = Uri;
                    Ext = null;
                }
                else if (iLoc == 0)
                {
                    Container = "/";
                    RelName = Uri.Substring(1);
                    Ext = null;
                }
                else
                {
                    Container = Uri.Substring(0, iLoc);
                    RelName = Uri.Substring(iLoc + 1);
                    // The extension keeps its dot and is taken from the last one: "x.tar.gz" gives
                    // ".gz".
                    iLoc = RelName.LastIndexOf('.');
                    if (iLoc == -1)
                        Ext = null;
                    else
                        Ext = RelName.Substring(iLoc);
                }
            }
        }

        public static string GetContainer(string Uri)
        {
            CloudPath cp = new CloudPath(Uri);
            return cp.Container;
        }

        public static string GetRelName(string Uri)
        {
            CloudPath cp = new CloudPath(Uri);
            return cp.RelName;
        }

        // we use "/" at leading, but not "/" at end,
        // use Container/RelName to address a file
        public string ContainerWithEndSlash // /abc/
        {
            get {
                // The root "/" is returned unchanged, so adding RelName never creates "//".
                if (string.IsNullOrEmpty(Container)||Container=="/")
                    return Container;    // don't use "/":
                else if (!Container.EndsWith("/"))
                    return Container + "/";
                else
                    return Container;
            }
        }
    }
}
