namespace CalvaTo.DataModels.TerminalSpecific
{
    /// <summary>
    /// Package type as kept on the device and printed on unit load labels.
    /// </summary>
    public class PackageType
    {
        public string TypeCode { get; set; }
        public string Name { get; set; }
    }
}
