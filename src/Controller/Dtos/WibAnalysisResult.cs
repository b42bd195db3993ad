namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// One analysis result of a measurement (purity ratio, bubbles, blank check, deconvolution).
    /// Status is the result's verdict (e.g. "WarningAboveLimit"); Data is the result's details as JSON text.
    /// </summary>
    public class WibAnalysisResult
    {
        public string ComponentName { get; set; }

        public string AnalysisType { get; set; }

        public string Status { get; set; }

        public string Data { get; set; }
    }
}
