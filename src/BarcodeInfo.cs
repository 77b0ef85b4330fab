/*
 * Holds the labelled fields shown for one scanned shipment, each created with a Finnish label and
 * a null value. The delivery place and the package data are nested InfoSection objects, so
 * UiInfo.GetString prints them as indented sub-blocks. The two bool flags are not InfoField
 * properties, so GetString skips them.
 */
namespace CalvaTo
{
	public class BarcodeInfo : UiInfo
	{
		public InfoField DeliveryIdent { get; set; } = new InfoField { Name = "Lähetystunnus", Value = null };
		public InfoField CustomerName { get; set; } = new InfoField { Name = "Lähetyksen asiakkaan nimi", Value = null };
		public InfoField AdditionalServices { get; set; } = new InfoField { Name = "Lisäpalvelut", Value = null };
		public DeliveryPlaceInfo DeliveryPlace { get; set; } = new DeliveryPlaceInfo();
		public PackageInfo PackageInfo { get; set; } = new PackageInfo();
		public InfoField PlannedDelivRoute { get; set; } = new InfoField { Name = "Suunniteltu jakelureitti", Value = null };
		public InfoField DeliveryTerminalName { get; set; } = new InfoField { Name = "Määräterminaali", Value = null };
		public InfoField UnitLoadCode { get; set; } = new InfoField { Name = "Kuljetusyksikkö", Value = null };
		public InfoField UnitLoadPlace { get; set; } = new InfoField { Name = "Kuljetusyksikön paikka", Value = null };
		/// <summary>
		/// BarcodeInfoEdit sets both flags to true when separate handling is checked and saved.
		/// </summary>
		public bool SeparateHandlingOriginal { get; set; }
		public bool SeparateHandlingUserSet { get; set; }
	}
}
