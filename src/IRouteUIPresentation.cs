using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// How a route is shown: the route and, for each pick-up visit, the drop visits its parcels
    /// go to.
    /// </summary>
    public interface IRouteUIPresentation
    {
        JsonRoute JRoute { get; }
        Dictionary<JsonVisit, List<JsonVisit>> LoadToDropMapping { get; }
    }
}
