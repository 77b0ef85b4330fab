namespace CalvaTo
{
    /// <summary>
    /// Only the ScanMode of UnitsScanFragment.cs, which the database and the package model use
    /// while UnitsScanFragment.cs is not in the build; this file goes when that one comes in.
    /// </summary>
    public class UnitsScanFragment
    {
        public enum ScanMode
        {
            Load = 1,
            Unload = 2,
            FreeException = 3
        }
    }
}
