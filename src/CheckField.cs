/*
 * Adds a checked flag to an InfoField for checkbox fields.
 */
namespace CalvaTo
{
	public class CheckField : InfoField
	{
		public bool Checked { get; set; }
	}
}
