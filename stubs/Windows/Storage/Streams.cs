// Stand-in for Windows.Storage.Streams: buffers over a byte[], streams over a System.IO.Stream.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IOutputStream : IDisposable
    {
    }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        internal readonly byte[] Data;

        internal ArrayBuffer(byte[] data)
        {
            Data = data;
        }

        public uint Length { get { return (uint)Data.Length; } }
    }

    /// <summary>What the stream interfaces are underneath: AsStreamForRead/AsStreamForWrite hand this out.</summary>
    internal interface IStreamBacked
    {
        Stream Stream { get; }
    }

    /// <summary>A file opened by StorageFile.OpenAsync, or a read view of a memory stream.</summary>
    internal sealed class StreamAdapter : IRandomAccessStream, IStreamBacked
    {
        public Stream Stream { get; }

        internal StreamAdapter(Stream stream)
        {
            Stream = stream;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream, IStreamBacked
    {
        private readonly MemoryStream m_stream = new MemoryStream();

        Stream IStreamBacked.Stream { get { return m_stream; } }

        /// <summary>Writes at the current position; done by the time it returns, as GetResults callers need.</summary>
        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            byte[] data = buffer.ToArray();
            m_stream.Write(data, 0, data.Length);
            return new TaskAsyncOperation<uint, uint>(Task.FromResult((uint)data.Length));
        }

        public void Seek(ulong position)
        {
            m_stream.Position = (long)position;
        }

        /// <summary>A reader of what the stream holds now, from position on; it does not move this stream.</summary>
        public IInputStream GetInputStreamAt(ulong position)
        {
            var view = new MemoryStream(m_stream.ToArray(), false);
            view.Position = (long)position;
            return new StreamAdapter(view);
        }

        public void Dispose()
        {
            m_stream.Dispose();
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] m_data;
        private int m_position;

        private DataReader(byte[] data)
        {
            m_data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(buffer.ToArray());
        }

        public void ReadBytes(byte[] value)
        {
            if (m_data.Length - m_position < value.Length)
                throw new InvalidOperationException("The buffer holds fewer bytes than asked for");
            Array.Copy(m_data, m_position, value, 0, value.Length);
            m_position += value.Length;
        }
    }
}
