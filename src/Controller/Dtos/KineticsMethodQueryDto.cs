/*
 * Holds the kinetics method list as CustomMethodDetails, the same entry type the custom and
 * chemometric lists use.
 */
using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Lists the kinetics methods.
    /// </summary>
    public class KineticsMethodQueryDto : DataTransferObject
    {
        public List<CustomMethodDetails> KineticsMethodList { get; set; }
    }
}
