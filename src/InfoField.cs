/*
 * Describes one labelled value for display or editing: its text, flags, unit, input-format hints,
 * an optional EditText click handler and the bound Android view.
 */
using System;

namespace CalvaTo
{
	public class InfoField
	{
		public string Name { get; set; }
		public string Value { get; set; }
		/// <summary>
		/// Enabled defaults to true, while Editable defaults to false.
		/// </summary>
		public bool Enabled { get; set; } = true;
		public bool Editable { get; set; }
		public string Unit { get; set; }
		public virtual Action<Android.Widget.EditText> ClickAction { get; set; }
		public bool NumberFormat { get; set; }
		public bool PhoneFormat { get; set; }
		public Android.Views.View View { get; set; }
	}
}
