using Newtonsoft.Json;

namespace GladBackupLib
{
    /// <summary>
    /// The string form of the backup objects: a set, its schedule and its target folders are
    /// kept and passed on as JSON text, one object per line.
    /// </summary>
    public class GladBackupSetBase
    {
        /// <summary>
        /// Null or empty text gives null; text that is not the JSON of a T throws.
        /// </summary>
        public static T FromString<T>(string s) where T : class
        {
            if (string.IsNullOrEmpty(s))
                return null;
            return JsonConvert.DeserializeObject<T>(s);
        }

        public virtual string GetString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
