namespace CalvaTo
{
    /// <summary>
    /// The kind of a code given to the code checks of the route and terminal managers.
    /// </summary>
    public enum BarCodeType
    {
    }
}
