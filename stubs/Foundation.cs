// Stand-in for the Windows 10 Bluetooth API and the dive computers behind it, not the real API.
// The Windows Runtime basics that the Bluetooth types use: typed events, buffers and streams, and
// the extensions that turn them into byte arrays and .NET streams.
using System.IO;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }
    }

    internal sealed class StreamAdapter : IInputStream, IOutputStream
    {
        public StreamAdapter(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return ((StreamAdapter)windowsRuntimeStream).Stream;
        }

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return ((StreamAdapter)windowsRuntimeStream).Stream;
        }
    }
}
