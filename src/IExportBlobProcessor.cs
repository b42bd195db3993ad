namespace ZENVANIX.DataStorage
{
    /// <summary>
    /// Builds one delimited export line per measurement, plus a header in matching column order.
    /// </summary>
    public interface IExportBlobProcessor
    {
        /// <summary>
        /// Delimiter that callers use to split or join the rows.
        /// </summary>
        string Seperator { get;  }

        string ProcessBlob(global::DataStorage.Schema.MeasurementTableRow measurementin); 
        string ProcessBlob(global::DataStorage.Schema.MeasurementTableRow measurementin, global::DataStorage.Schema.GroupDataTableRow groupData); 

        string GetHeader();
    }

}
