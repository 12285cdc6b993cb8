using System.IO;

namespace WebBox.Helpers
{
    public static class BaseHelper
    {
        /// <summary>
        /// The runtime app's file name, the one PathHelper.DefaultWISEAP points at.
        /// </summary>
        public static string WebBoxApiFileName { get { return Path.GetFileName(PathHelper.DefaultWISEAP); } }
    }
}
