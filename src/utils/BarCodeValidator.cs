using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Widget;

namespace CalvaTo.utils
{
    /// <summary>
    /// Checks of a read code: the characters a parcel code may hold, the code types a parcel label
    /// uses, and the labels of carriers whose tracking number sits inside a longer code.
    /// </summary>
    public static class BarCodeValidator
    {
        // Letters and digits, the Code 39 specials and the "]" of a symbology identifier.
        private const string allowedSpecials = "-.$/+%*]";

        // Two-dimensional codes carry links and other data, not parcel codes.
        private static readonly string[] twoDimensionalTypes = { "QRCODE", "DATAMATRIX", "AZTEC" };

        public static (bool, List<char>) ContainsUnallowedChars(string barcode)
        {
            var unallowed = barcode.Where(c => !((c < 128 && char.IsLetterOrDigit(c)) || allowedSpecials.Contains(c))).Distinct().ToList();
            return (unallowed.Count > 0, unallowed);
        }

        public static void ShowUnallowedCharsToast(Activity activity, List<char> unallowedChars)
        {
            var act = activity ?? Utils.GetActiveActivity();
            string chars = string.Join(" ", unallowedChars.Select(c => char.IsControl(c) ? $"\\u{(int)c:X4}" : c.ToString()));
            act?.RunOnUiThread(() => Toast.MakeText(act, "Viivakoodissa on kiellettyjä merkkejä: " + chars, ToastLength.Long).Show());
        }

        public static bool IsInvalidType(string barcode, string type)
        {
            return type != null && twoDimensionalTypes.Contains(type.ToUpperInvariant());
        }

        /// <summary>
        /// Whether the code looks like a parcel code at all; a code that does not may be a link.
        /// </summary>
        public static bool IsValidType(string barcode)
        {
            return Regex.IsMatch(barcode, Constants.RibPattern);
        }

        /// <summary>
        /// TNT Oy label: 954, a digit 1-6 and eleven digits; the tracking number is the last eleven.
        /// </summary>
        public static bool IsTNTOyBarCode(string barcode)
        {
            return Regex.IsMatch(barcode, "^954[1-6][0-9]{11}$");
        }

        /// <summary>
        /// FedEx label: 34 digits; the tracking number is at index 20, fourteen digits.
        /// </summary>
        public static bool IsFedExBarCode(string barcode)
        {
            return Regex.IsMatch(barcode, "^[0-9]{34}$");
        }
    }
}
