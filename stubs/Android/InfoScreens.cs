// Stand-in members the parcel info, error report and app update screens call: the no-title
// dialog style.
namespace AndroidX.Fragment.App
{
    public partial class DialogFragment
    {
        public const int StyleNoTitle = 1;
    }
}
