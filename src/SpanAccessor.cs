/*
 * Reinterprets a buffer struct's storage as a run of elements, giving a read-only span or one
 * element by reference.
 */
using System.Runtime.InteropServices;
using static System.Runtime.CompilerServices.Unsafe;
namespace Companion;

internal sealed class SpanAccessor
{
    /// <summary>
    /// Neither length nor index is checked, so callers must keep them within the buffer's elements.
    /// </summary>
    internal static unsafe ReadOnlySpan<TElement> AsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
        => new(AsPointer(ref As<TBuffer, TElement>(ref AsRef(in buffer))), length);

    internal static ref TElement ElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
        => ref Add(ref As<TBuffer, TElement>(ref buffer), index);
}
