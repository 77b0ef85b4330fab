/*
 * Response holding a single unit load ident, matched to the JSON by its property name.
 */
namespace CalvaTo
{
    public class ResponseModelAttachUnitLoadToRouteChain: JsonBase
    {
        public string UnitLoadIdent { get; set; }
    }
}
