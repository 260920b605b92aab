// Stand-ins for the native host's C++ standard library types, laid out as the 32-bit host lays
// them out, so that the bridge can run without the host.
using System;
using System.Runtime.InteropServices;
using boost;

namespace std
{
    /// <summary>
    /// Stand-in for std::basic_string&lt;char&gt;: the host's chars, native ANSI bytes ending in a zero.
    /// </summary>
    public unsafe struct basic_string
    {
        private sbyte* chars_;

        public basic_string(string value)
        {
            chars_ = (sbyte*)Marshal.StringToHGlobalAnsi(value);
        }

        public sbyte* c_str()
        {
            return chars_;
        }
    }

    /// <summary>
    /// Stand-in for std::deque&lt;boost::any&gt;: its first two 32-bit words are the start and end
    /// addresses of contiguous 4-byte any slots. The slots are mapped below 2 GiB, so that the
    /// addresses fit those words in a 64-bit process too.
    /// </summary>
    public unsafe struct deque
    {
        private const int PROT_READ_WRITE = 0x3;
        private const int MAP_PRIVATE_ANONYMOUS_32BIT = 0x2 | 0x20 | 0x40;

        private int start_;
        private int end_;

        /// <summary>
        /// Maps count empty slots.
        /// </summary>
        public deque(int count)
        {
            start_ = mmap(new IntPtr(0x10000000), new UIntPtr((uint)Math.Max(count * 4, 4)), PROT_READ_WRITE, MAP_PRIVATE_ANONYMOUS_32BIT, -1, IntPtr.Zero).ToInt32();
            end_ = start_ + count * 4;
        }

        public any* at(int index)
        {
            return (any*)(start_ + index * 4);
        }

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
    }
}
