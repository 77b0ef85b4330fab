namespace CalvaTo
{
    /// <summary>
    /// Exception codes the app gives itself: the load or the delivery of a stop was left undone.
    /// </summary>
    public enum ExType
    {
        NoSuchLoad,
        NoSuchDelivery
    }
}
