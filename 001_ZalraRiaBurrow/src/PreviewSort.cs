/*
 * Lists the four orders a preview can be sorted by.
 */
namespace ZalraRia.Burrow
{
    public enum PreviewSort { Value, Weight, Name, Amount }
}
