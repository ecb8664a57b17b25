/*
 * Names the three origins a seek offset can be measured from.
 */
namespace SMArchives
{
    public enum SeekStart
    {
        Begin = 0,
        Current = 1,
        End = 2
    }
}
