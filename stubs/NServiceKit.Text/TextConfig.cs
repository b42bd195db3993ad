// Stand-in for the NServiceKit.Text serializer package: replacement written for this project, handing on to ServiceStack.Text.
using ServiceStack.Text;

namespace NServiceKit.Text
{
    /// <summary>
    /// Settings shared by both serializers, applied once before the first use: values typed object are written
    /// without type information and so come back as text.
    /// </summary>
    internal static class TextConfig
    {
        static TextConfig()
        {
            JsConfig.ExcludeTypeInfo = true;
        }

        internal static void Apply()
        {
        }
    }
}
