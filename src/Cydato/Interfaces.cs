using System;
using SlimDX;

namespace Cydato
{
    /// <summary>
    /// Caller-supplied equality test between two values of the same type.
    /// </summary>
    delegate bool Matches<T>(T t1, T t2);

    /// <summary>
    /// Inside Cydato this hides System.Predicate, which the using directive also brings in.
    /// </summary>
    delegate bool Predicate<T>(T t);
}
