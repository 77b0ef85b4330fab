/*
 * Groups the delivery-place fields: a name, street address, postal code and town, plus a second
 * set of the same four for a diversion point. Each field starts with a null value.
 */
namespace CalvaTo
{
	public class DeliveryPlaceInfo : InfoSection
	{
		public InfoField Name { get; set; } = new InfoField { Name = "Nimi", Value = null };
		public InfoField StreetAddress { get; set; } = new InfoField { Name = "Katuosoite", Value = null };
		public InfoField PostNumber { get; set; } = new InfoField { Name = "Postinumero", Value = null };
		public InfoField Town { get; set; } = new InfoField { Name = "Toimipaikka", Value = null };
		public InfoField DiversionName { get; set; } = new InfoField { Name = "Varanoutopisteen nimi", Value = null };
		public InfoField DiversionStreetAddress { get; set; } = new InfoField { Name = "Varanoutopisteen katuosoite", Value = null };
		public InfoField DiversionPostNumber { get; set; } = new InfoField { Name = "Varanoutopisteen postinumero", Value = null };
		public InfoField DiversionTown { get; set; } = new InfoField { Name = "Varanoutopisteen toimipaikka", Value = null };

		/// <summary>
		/// Sets the section title. The field values are filled in elsewhere.
		/// </summary>
		public DeliveryPlaceInfo()
		{
			SectionName = "Lähetyksen toimituspaikkatiedot";
		}
	}
}
