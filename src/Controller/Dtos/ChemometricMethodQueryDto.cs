/*
 * Holds the chemometric method list, one CustomMethodDetails per method, and is null until a list
 * is set.
 */
using System.Collections.Generic;
using DataStorage.Schema;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Lists the chemometric methods.
    /// </summary>
    public class ChemometricMethodQueryDto : DataTransferObject
    {
        public List<CustomMethodDetails> ChemometricMethodList { get; set; }
    }
}
