namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// One export type. Export writes its result into the DTO it was made with and does not throw.
    /// </summary>
    public interface IExporter
    {
        void Export();
    }
}
