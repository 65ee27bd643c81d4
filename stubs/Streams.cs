// Stand-in for Windows.Storage.Streams: an in-memory stream that one side writes while the other
// reads through a DataReader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    [Flags]
    public enum InputStreamOptions : uint { None = 0, Partial = 1, ReadAhead = 2 }
    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }

    public sealed class InMemoryRandomAccessStream : IInputStream, IOutputStream
    {
        readonly MemoryStream data = new MemoryStream();

        public ulong Size { get { lock (data) return (ulong)data.Length; } }

        public IInputStream GetInputStreamAt(ulong position) => new Input(this, position);

        internal void Write(byte[] bytes)
        {
            lock (data)
            {
                data.Seek(0, SeekOrigin.End);
                data.Write(bytes);
            }
        }

        public void Dispose() { }

        /// <summary>A reading position in the stream; each read gives what has been written since, up to count bytes.</summary>
        internal sealed class Input : IInputStream
        {
            readonly InMemoryRandomAccessStream stream;
            ulong position;
            internal Input(InMemoryRandomAccessStream stream, ulong position) { this.stream = stream; this.position = position; }

            internal byte[] Read(uint count)
            {
                lock (stream.data)
                {
                    var bytes = new byte[Math.Min(count, (ulong)stream.data.Length - position)];
                    Array.Copy(stream.data.GetBuffer(), (long)position, bytes, 0, bytes.Length);
                    position += (ulong)bytes.Length;
                    return bytes;
                }
            }

            public void Dispose() { }
        }
    }

    public sealed class DataReader : IDisposable
    {
        readonly InMemoryRandomAccessStream.Input input;
        readonly List<byte> loaded = new List<byte>();

        public DataReader(IInputStream inputStream) { input = (InMemoryRandomAccessStream.Input)inputStream; }

        /// <summary>
        /// Kept but never read: LoadAsync returns at once with whatever has been written, even zero
        /// bytes, whereas the real DataReader without Partial waits for count bytes or the stream's
        /// end.
        /// </summary>
        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>Loads what the stream holds, up to count bytes, and gives how many it loaded.</summary>
        public IAsyncOperation<uint> LoadAsync(uint count) => AsyncInfo.From(() =>
        {
            var bytes = input.Read(count);
            lock (loaded) loaded.AddRange(bytes);
            return (uint)bytes.Length;
        });

        public string ReadString(uint codeUnitCount)
        {
            lock (loaded)
            {
                var text = Encoding.UTF8.GetString(loaded.GetRange(0, (int)codeUnitCount).ToArray());
                loaded.RemoveRange(0, (int)codeUnitCount);
                return text;
            }
        }

        public void Dispose() { }
    }
}
