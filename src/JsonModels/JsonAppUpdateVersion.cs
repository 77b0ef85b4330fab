namespace CalvaTo.JsonModels
{
    /// <summary>
    /// The update document at the address saved at log-in ("swupdateUrl"): the preferred version as
    /// "package/version" and its APK file, relative to the document's address.
    /// </summary>
    public class JsonAppUpdateVersion
    {
        public JsonVersion preferredVersion { get; set; }

        public class JsonVersion
        {
            public string version { get; set; }
            public string download { get; set; }
        }
    }
}
