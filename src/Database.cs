namespace CalvaTo
{
    /// <summary>
    /// Named by `using static CalvaTo.Database` in the JSON models; none of its members is used
    /// there, so it holds none.
    /// </summary>
    public static class Database
    {
    }
}
