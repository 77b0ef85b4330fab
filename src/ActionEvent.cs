namespace CalvaTo
{
    /// <summary>
    /// What is done at a stop: LASTAUS loads at a pick visit, PURKU unloads at a drop visit,
    /// LASTAUSPURKU does both; KUORMAUS collects the load-scanned packages like LASTAUS. A visit
    /// stores the member's name.
    /// </summary>
    public enum ActionEvent
    {
        KUORMAUS,
        LASTAUS,
        PURKU,
        LASTAUSPURKU
    }
}
