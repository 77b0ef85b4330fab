/*
 * Holds the fixed user texts as compile-time constants. C# copies a const value into each caller
 * when it is compiled, so an assembly built against an older value keeps it until it is rebuilt.
 * The texts are shown to users exactly as written, so any change is visible to them.
 */
namespace CalvaTo
{
    /// <summary>
    /// The error texts shown to the user in ErrorDialogClass and alerts.
    /// </summary>
    public static class Error
    {
        /// <summary>
        /// The generic text is used when no more specific constant below fits.
        /// </summary>
        public const string ErrorGeneric = "Tapahtui virhe.";
        public const string ErrorNoNetwork = "Ei verkkoyhteyttä. Tiedot lähetetään, kun yhteys palaa.";
        public const string ErrorPollFailed = "Reittien haku epäonnistui.";
        public const string ErrorPollAckFailed = "Reittien haun kuittaus epäonnistui.";
        public const string ErrorGetRoutesFailed = "Reittien lataus epäonnistui.";
        public const string ErrorGetRoutesAckFailed = "Reittien vastaanoton kuittaus epäonnistui.";
        public const string ErrorNoRoutesAvailable = "Ei reittejä.";
        public const string ErrorFailedToStartRouteNoNetwork = "Reitin aloitus epäonnistui, ei verkkoyhteyttä.";
        public const string ErrorTerminal_ActionFailed = "Toiminto epäonnistui.";
        public const string ErrorTerminal_BackendActionFailedDueToConnectionProblem = "Toiminto epäonnistui yhteysongelman vuoksi.";
    }
}
