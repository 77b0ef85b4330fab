/*
 * Names the two font styles, normal and small, used for printing.
 */
namespace CalvaTo.Printing
{
    enum FontStyle
    {
        Normal,
        Small
    };
}
