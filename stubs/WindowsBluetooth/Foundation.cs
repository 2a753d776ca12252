// Stand-in for the Windows Runtime (see README, "Stand-ins"): Windows.Foundation, the buffers of
// Windows.Storage.Streams and the AsBuffer extension, as far as the Bluetooth part calls them.
using System;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public class Deferral : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in Windows, Complete runs the handler the deferral was
        /// created with.
        /// </summary>
        public void Complete()
        {
        }

        public void Dispose()
        {
            Complete();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }

    public class DataWriter
    {
        private readonly System.Collections.Generic.List<byte> _bytes = new System.Collections.Generic.List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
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

        internal static byte[] ToBytes(this IBuffer buffer)
        {
            return ((ByteBuffer)buffer).Bytes;
        }
    }
}
