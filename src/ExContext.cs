namespace CalvaTo
{
    /// <summary>
    /// Where an exception was made; stored as its number, 0 when none was given.
    /// </summary>
    public enum ExContext
    {
        NONE,
        LOADING,
        Package,
        Place
    }
}
