namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Checked before every write; throws when the store may not grow any further.
    /// </summary>
    public interface ISizeEnforce
    {
        void EnforceSize();
    }
}
