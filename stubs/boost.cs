// Stand-in for the native host's boost::any, laid out as the 32-bit host lays it out.
namespace boost
{
    /// <summary>
    /// One 4-byte word: a GCHandle (as an int) to the boxed value held, 0 when empty. AnyConverter
    /// reads and writes it.
    /// </summary>
    public struct any
    {
        public int content;
    }
}
