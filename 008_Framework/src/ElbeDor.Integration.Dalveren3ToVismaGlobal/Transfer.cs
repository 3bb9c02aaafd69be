/*
 * Declares an internal callback type that takes one DateTime and returns nothing.
 */
using System;

namespace ElbeDor.Integration
{
    internal delegate void Transfer(DateTime utc);
}
