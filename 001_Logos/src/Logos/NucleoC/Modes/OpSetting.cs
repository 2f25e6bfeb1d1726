/*
 * Flags for in-place operators. Assign through Div are single bits, and Bitwise (1024) combines
 * with them.
 */
using System;

namespace Logos
{
    [Flags] public enum InPlaceOp
    {
        Bitwise = 1024,
        Assign = 1, Add = 2, Sub = 4, Mul = 8, Div = 16
    }
}
