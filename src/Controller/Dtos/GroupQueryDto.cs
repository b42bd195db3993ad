/*
 * Plain settable data used both to ask for groups or an experiment list and to hold what comes
 * back. The request side is the name, experiment id, extra settings, list flags, date range,
 * paging, filters and SQL text. Count, AppTypes, AppMajorTypes and the Returned and
 * RawReturnedRows members hold the answer side.
 */
using System;
using System.Collections.Generic;
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Group and experiment-list requests; Name picks a load or edit, the Get*Only flags pick a list.
    /// </summary>
    public class GroupQueryDto : DataTransferObject
    {
        public GroupQueryDto()
        {
            // Starts as an empty dictionary so extra settings can be added at once; every list
            // member starts null, and every number and flag starts at zero or false.
            ExtraSettings = new Dictionary<string, object>();
        }

        public string Name { get; set; }

        public Guid ExperimentId { get; set; }

        public Dictionary<string, object> ExtraSettings { get; set; }

        /// <summary>
        /// The Get*Only and GetRawRows flags are independent booleans, and nothing in this type
        /// stops several of them being set at once.
        /// </summary>
        public bool GetAppTypesOnly { get; set; }

        public bool GetSearchableAppTypesOnly { get; set; }

        public bool GetDyesOnly { get; set; }

        public bool GetProteinTypesOnly { get; set; }

        public bool GetCountOnly { get; set; }

        public bool GetRawRows { get; set; }

        public long StartDate { get; set; }

        public long EndDate { get; set; }

        /// <summary>
        /// Limit and Offset are zero unless set, so paging must be given explicitly.
        /// </summary>
        public int Limit { get; set; }

        public int Offset { get; set; }

        public List<string> AppFilterList { get; set; }

        public List<string> TagFilterList { get; set; }

        public string SqlString { get; set; }

        public int Count { get; set; }

        public List<string> AppTypes { get; set; }

        public List<string> AppMajorTypes { get; set; }

        public string ReturnedStandardCurve { get; set; }

        public string ReturnedStandardXYPairs { get; set; }

        public string ReturnedR2Value { get; set; }

        public string ReturnedCurveType { get; set; }

        public string ReturnedUVVisWavelengths { get; set; }

        public List<DyeInfo> ReturnedDyes { get; set; }

        public List<ProteinType> ReturnedProteins { get; set; }

        public string IntensityCheck { get; set; }

        public string PerformancVerification { get; set; }

        public string CustomMethodParamsInfo { get; set; }

        public string ChemometricMethodParamsInfo { get; set; }

        /// <summary>
        /// RawReturnedRows holds groups-table rows as stored, while ReturnedRows holds the reduced
        /// ExperimentDetails form of id, name and application types.
        /// </summary>
        public List<GroupsTableRow> RawReturnedRows { get; set; }

        public List<ExperimentDetails> ReturnedRows { get; set; }
    }
}
