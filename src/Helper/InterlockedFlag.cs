/*
 * A thread-safe boolean flag. Set and Clear each swap the value atomically and return whether the
 * flag was set before the swap.
 */
using System.Threading;

namespace Disc2Device.Helper
{
    class InterlockedFlag
    {
        int _value;

        public bool Set()
        {
            return Interlocked.Exchange(ref _value, 1) == 1;
        }

        public bool Clear()
        {
            return Interlocked.Exchange(ref _value, 0) == 1;
        }
    }
}
