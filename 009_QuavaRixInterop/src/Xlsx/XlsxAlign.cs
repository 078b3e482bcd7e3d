/*
 * Alignment choices for a cell style: left, center or right.
 */
namespace QuavaRix.Interop.Xlsx;

public enum XlsxAlign
{
    Left,
    Center,
    Right,
}
