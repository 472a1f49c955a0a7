using System.Collections.Generic;

namespace WelleVia.Utils.BrimetoConnect
{
    /// <summary>
    /// Files for upload by path.
    /// </summary>
    public class UploadFilesDictionary<T> : Dictionary<string, T>
    {
        /// <summary>
        /// Adds the other set's files; a path already present takes the other set's item.
        /// </summary>
        public void Merge(UploadFilesDictionary<T> other)
        {
            foreach (KeyValuePair<string, T> item in other)
            {
                this[item.Key] = item.Value;
            }
        }
    }
}
