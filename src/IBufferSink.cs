/*
 * Declares the contract for a sink that accepts captured frames individually.
 */
namespace Companion;

public interface IBufferSink
{
    void Write(CapturedFrame frame);
}
