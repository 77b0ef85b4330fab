namespace CalvaTo
{
    /// <summary>
    /// IDs in use for failed visit in API communication.
    /// </summary>
    public class JsonFailedVisit
    {
        /// <summary>
        /// These are only string and int IDs; none of them is checked here.
        /// </summary>
        public string Guid { get; set; }
        public string Route { get; set; }
        public string Visit { get; set; }
        public string RouteId { get; set; }
        public int VisitId { get; set; }
    }
}
