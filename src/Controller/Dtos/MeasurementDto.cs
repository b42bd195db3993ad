/*
 * Holds one measurement and everything stored with it: ids, timestamp, blank, application and
 * naming fields, dye, heater and pass/fail fields, pathlength, the data vector text, analysis
 * results and a diagnostics image. It also carries flags that steer how the request is handled.
 */
using System;
using System.Collections.Generic;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Stores, updates or (MeasurementType "deleted") deletes one measurement.
    /// </summary>
    public class MeasurementDto : DataTransferObject
    {
        public MeasurementDto()
        {
            // Starts empty so analysis results can be added straight away; WorkflowArgs stays null
            // until set.
            WibAnalysisResults = new List<WibAnalysisResult>();
        }

        public Guid ExperimentId { get; set; }

        public Guid MeasurementId { get; set; }

        public bool AddNewRecord { get; set; }

        public long DateAndTime { get; set; }

        public Guid BlankId { get; set; }

        public string AppType { get; set; }

        public string AppTypeSearchable { get; set; }

        public string MeasurementType { get; set; }

        public string ExperimentName { get; set; }

        public string Title { get; set; }

        public string Tags { get; set; }

        public string Quant { get; set; }

        public string OligoSequence { get; set; }

        public string Dye1 { get; set; }

        public string Dye2 { get; set; }

        public Dictionary<string, string> WorkflowArgs { get; set; }

        public string HeaterTemp { get; set; }

        public string HeaterTarget { get; set; }

        public string PassFailStatus { get; set; }

        public double LongestPedestalPathlength { get; set; }

        public string DataVector { get; set; }

        public List<WibAnalysisResult> WibAnalysisResults { get; set; }

        public string DiagnosticsImageData { get; set; }

        /// <summary>
        /// GenerateResponseDto, DeleteGroupData and AllowBlankDelete all default to false, so a
        /// request gets each behaviour only by setting its flag.
        /// </summary>
        public bool GenerateResponseDto { get; set; }

        public bool DeleteGroupData { get; set; }

        public bool AllowBlankDelete { get; set; }
    }
}
