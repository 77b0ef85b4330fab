using System.Collections.Generic;

namespace CalvaTo.JsonModels
{
    public class ResponseModelConstantRoutes : JsonBase
    {
        public List<JsonConstantRoute> constantRoutes { get; set; }
    }

    public class JsonConstantRoute
    {
        public int id { get; set; }
        public string name { get; set; }

        /// <summary>
        /// Returns name, so list controls show the route by its name.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }
}
