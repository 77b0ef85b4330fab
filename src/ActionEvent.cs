namespace CalvaTo
{
    /// <summary>
    /// What is done at a stop: LASTAUS loads at a pick visit, PURKU unloads at a drop visit,
    /// LASTAUSPURKU does both. A stored visit keeps the member's name.
    /// </summary>
    public enum ActionEvent
    {
        LASTAUS,
        PURKU,
        LASTAUSPURKU
    }
}
