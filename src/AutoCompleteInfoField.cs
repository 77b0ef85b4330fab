/*
 * Adds a list of suggestion strings to an InfoField.
 */
using System.Collections.Generic;

namespace CalvaTo
{
	public class AutoCompleteInfoField : InfoField
	{
		public List<string> Suggestions { get; set; }
	}
}
