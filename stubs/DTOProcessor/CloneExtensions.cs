// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.
using System;
using NServiceKit.Text;

namespace DTOProcessor
{
    public static class CloneExtensions
    {
        /// <summary>
        /// Deep copy through JSON; null where the copy fails.
        /// </summary>
        public static T CloneJson<T>(this T source) where T : IDataTransferObject
        {
            try
            {
                return JsonSerializer.DeserializeFromString<T>(JsonSerializer.SerializeToString(source));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
