/*
 * Accepts a barcode only when the type is Code128, compared case-insensitively, and the code
 * begins with a listed prefix and has exactly that prefix's total length.
 */
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;

namespace CalvaTo.utils
{
    public class Code128AlphabetValidator
    {
        static Dictionary<string, int> StartCodeAndLen = new Dictionary<string, int>
        {
            {"K", 10}, {"IL",10} , {"IS", 10}, {"LIS",18},
            {"AKL",12},{"O",10},{"U",10},{"S",10}
        };
        public static bool IsValid(string barcode, string type)
        {
            if (type.Equals("Code128", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, IL12345678 passes with prefix IL and length 10, but LIS12345 fails.
                var ret = StartCodeAndLen.FirstOrDefault(t => barcode.StartsWith(t.Key) && barcode.Length == t.Value);
                if (ret.Key != null)
                {

                    return true;
                }

            }
            return false;
        }
    }


}
