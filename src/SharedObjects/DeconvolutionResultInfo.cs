using System.Collections.Generic;

namespace DataStorage.SharedObjects
{
    /// <summary>
    /// The deconvolution of a spectrum: the corrected concentration and the impurities found.
    /// </summary>
    public class DeconvolutionResultInfo
    {
        public DeconvolutionResultInfo()
        {
            Impurities = new List<DeconImpurityInfo>();
        }

        public double PureAvrConc { get; set; }

        public double PurityConfidenceLevel { get; set; }

        public List<DeconImpurityInfo> Impurities { get; set; }
    }

    /// <summary>
    /// One impurity; its confidence level is invariant-culture number text.
    /// </summary>
    public class DeconImpurityInfo
    {
        public string ImpurityComponentName { get; set; }

        public double ImpurityConcentration { get; set; }

        public string ImpurityConfidenceLevel { get; set; }
    }
}
