namespace DataStorage.SharedObjects
{
    /// <summary>
    /// Result units. Each unit is one value; the other spellings callers use are aliases of it.
    /// </summary>
    public enum CustomMethodUnitsEnum
    {
        Percent,
        ugPerML,
        MgPerMl,
        ug_per_mL = ugPerML,
        mgML = MgPerMl
    }
}
