using System.Threading;
using Newtonsoft.Json.Linq;

namespace VelraTec
{
    /// <summary>
    /// A command waiting for its reply: the reply is stored in Result before Waiter is set.
    /// </summary>
    class CommandObject
    {
        public ManualResetEvent Waiter { get; set; }
        public bool ExceptionOnError { get; set; }
        public JObject Result { get; set; }
    }

    /// <summary>
    /// An element's rectangle as the extension reports it.
    /// </summary>
    public class HtmlRect
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
    }

    static class ArrayExtensions
    {
        /// <summary>
        /// The length elements that start at index, as a new array.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            System.Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
