/*
 * Adds a section title to UiInfo for nested field groups.
 */
namespace CalvaTo
{
	public class InfoSection : UiInfo
	{
		public string SectionName { get; set; }
	}
}
