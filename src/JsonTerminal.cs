/*
 * Holds terminals as id and name pairs listed in a JsonBase response. ToString returns the name,
 * and no JSON key names are set here.
 */
using System.Collections.Generic;

namespace CalvaTo
{
    public class Terminal
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class JsonTerminal : JsonBase
    {
        public List<Terminal> Terminals { get; set; }
    }
}
