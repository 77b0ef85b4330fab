/*
 * Holds the values captured while scanning barcodes, such as the chosen place, package status and
 * last scan time.
 */
namespace CalvaTo
{
    public class BarcodeScanningUserInputs
    {
        public int SelectedPlaceId { get; set; }
        public TerminalActivity.ScannedPackageStatus ScannedPackageStatus { get; set; }
        public string LastBarcodeScanningDateTime { get; set; }

        public BarcodeScanningUserInputs()
        {
        }
    }
}
