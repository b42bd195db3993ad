// Stand-in for the NServiceKit.Text serializer package: replacement written for this project.
using System.Collections.Generic;

namespace NServiceKit.Text
{
    public static class ListExtensions
    {
        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return list == null || list.Count == 0;
        }
    }
}
