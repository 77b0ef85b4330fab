/*
 * Adds a list of options of type T and the chosen option to an InfoField.
 */
using System;
using System.Collections.Generic;

namespace CalvaTo
{
	public class Selection<T> : InfoField
	{
		public List<T> Selections { get; set; }
		public override Action<Android.Widget.EditText> ClickAction { get; set; }
		public T Selected { get; set; }
	}
}
