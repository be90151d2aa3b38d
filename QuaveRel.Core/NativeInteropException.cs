/*
 * Wraps a failed native call together with the operation it belonged to and keeps the cause's
 * HResult.
 */
namespace QuaveRel.Core;

public sealed class NativeInteropException : System.Exception
{
    public NativeOperation Operation { get; }

    public NativeInteropException(NativeOperation operation, System.Exception cause)
        : base("Native interop failed", cause)
    {
        // Operation values outside the enum fall back to None.
        Operation = System.Enum.IsDefined(operation) ? operation : NativeOperation.None;
        HResult = cause.HResult;
    }
}
