/*
 * Declares two delegate types: one taking an int index, one parameterless.
 */
namespace MandelBrowser
{
    public delegate void ForDelegate(int i);
    public delegate void ThreadDelegate();
}
