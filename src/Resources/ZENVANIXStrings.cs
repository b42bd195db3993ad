/*
 * Exposes named texts from a resource set. Each property looks up the key of the same name every
 * time it is read.
 */
using System.Resources;

namespace ZENVANIX.Resources
{
    /// <summary>
    /// The back end's texts (export headings, dye and connection names), read from the embedded ZENVANIXStrings.resx.
    /// </summary>
    public static class ZENVANIXStrings
    {
        /// <summary>
        /// Created once, on first use of the class. ResourceManager(Type) looks for resources named
        /// after the type's full name in its assembly, and GetString returns the text for the
        /// current UI culture, falling back to the neutral resources.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new ResourceManager(typeof(ZENVANIXStrings));

        /// <summary>
        /// Because each getter looks its text up again, a change of the current UI culture shows on
        /// the next read; a key missing from the resources gives null.
        /// </summary>
        public static string csvXAxisUnitText { get { return ResourceManager.GetString("csvXAxisUnitText"); } }
        public static string deconImpurityGUHCL { get { return ResourceManager.GetString("deconImpurityGUHCL"); } }
        public static string deconImpurityGUITC { get { return ResourceManager.GetString("deconImpurityGUITC"); } }
        public static string DyeNone { get { return ResourceManager.GetString("DyeNone"); } }
        public static string strBiasStatus { get { return ResourceManager.GetString("strBiasStatus"); } }
        public static string strCorrectedPctCV { get { return ResourceManager.GetString("strCorrectedPctCV"); } }
        public static string strDateAndTime { get { return ResourceManager.GetString("strDateAndTime"); } }
        public static string strDelta { get { return ResourceManager.GetString("strDelta"); } }
        public static string strSerialNumLabel { get { return ResourceManager.GetString("strSerialNumLabel"); } }
        public static string strTetheredPC { get { return ResourceManager.GetString("strTetheredPC"); } }
        public static string strUVStatus { get { return ResourceManager.GetString("strUVStatus"); } }
        public static string strVisStatus { get { return ResourceManager.GetString("strVisStatus"); } }
    }
}
