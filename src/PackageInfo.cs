/*
 * Groups a parcel's weight, three dimensions and package type as labelled fields, each starting as
 * null. BarcodeInfoEdit.Save copies the edited values into them.
 */
namespace CalvaTo
{
	public class PackageInfo : InfoSection
	{
		public InfoField Kg { get; set; } = new InfoField { Name = "Paino", Value = null };
		public InfoField Length { get; set; } = new InfoField { Name = "Pituus", Value = null };
		public InfoField Width { get; set; } = new InfoField { Name = "Leveys", Value = null };
		public InfoField Height { get; set; } = new InfoField { Name = "Korkeus", Value = null };
		public InfoField PackageType { get; set; } = new InfoField { Name = "Alustatyyppi", Value = null };

		public PackageInfo()
		{
			SectionName = "Kollin tiedot";
		}
	}
}
