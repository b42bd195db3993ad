/*
 * Holds the custom method list as CustomMethodDetails entries, and is null until a list is set.
 */
using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Lists the custom methods.
    /// </summary>
    public class CustomMethodQueryDto : DataTransferObject
    {
        public List<CustomMethodDetails> CustomMethodList { get; set; }
    }
}
