namespace CalvaTo
{
    /// <summary>
    /// What is done at a stop: LASTAUS loads at a pick visit, PURKU unloads at a drop visit,
    /// LASTAUSPURKU does both. KUORMAUS, the name DatabaseManager uses for loading, is the same
    /// value as LASTAUS. A stored visit keeps the member's name.
    /// </summary>
    public enum ActionEvent
    {
        LASTAUS,
        PURKU,
        LASTAUSPURKU,
        KUORMAUS = LASTAUS
    }
}
