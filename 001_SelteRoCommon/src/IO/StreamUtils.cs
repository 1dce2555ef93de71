/*
 * Stream helpers: a buffered copy loop, a string-to-stream builder and a converter to
 * MemoryStream.
 */
using System.IO;

namespace SelteRo.Common.IO
{
    public static class StreamUtils
    {
        [System.Obsolete("Use Stream.CopyTo() instead. Not in use since 1.19.")]
        public static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int bytesRead;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        public static Stream GenerateStreamFromString(string text)
        {
            MemoryStream stream = new MemoryStream();
            // The writer is not disposed, because that would close the stream; it writes UTF-8 by
            // default.
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(text);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        
        public static MemoryStream ToMemoryStream(this Stream stream)
        {
            if (stream == null)
                return null;

            // An existing MemoryStream comes back as the same instance at its current position.
            // Otherwise copying starts at the input's current position and leaves the new stream
            // at its end, so callers must rewind before reading.
            if (stream is MemoryStream)
                return stream as MemoryStream;

            var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream;
        }
    }
}
