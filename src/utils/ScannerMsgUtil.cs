using CalvaTo.MLKit;

namespace CalvaTo.utils
{
    /// <summary>
    /// Where the scanner messages are shown.
    /// </summary>
    public static class ScannerMsgUtil
    {
        public static class Terminal
        {
            /// <summary>
            /// In a terminal scan mode the camera scanner shows the messages when it is on screen;
            /// otherwise the terminal's own info bar does.
            /// </summary>
            public static bool ShowMessageUseMLKitVisionMsg(TerminalActivity.EScanMode scanMode)
            {
                var scanner = MLKitScannFragment.Current;
                return scanMode != TerminalActivity.EScanMode.None && scanner != null && scanner.IsVisible;
            }
        }
    }
}
