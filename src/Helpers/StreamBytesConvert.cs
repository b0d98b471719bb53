/*
 * Converts between streams and byte arrays: one reads a whole stream into a new array, the other
 * wraps an array in a memory stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Helpers;
public static class StreamBytesConvert
{
    public static async Task<byte[]> ToByteArrayAsync(this Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }
        // Seekable streams are rewound so an earlier read can't cut off content; others are read
        // from their current position.
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }
        await using (var memoryStream = new MemoryStream())
        {
            byte[] buffer = new byte[81920];
            int bytesRead;
            // A zero-byte read marks the end of the stream.
            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await memoryStream.WriteAsync(buffer, 0, bytesRead);
            }
            return memoryStream.ToArray();
        }
    }

    public static Stream ToStream(this byte[] byteArray)
    {
        if (byteArray == null)
        {
            throw new ArgumentNullException(nameof(byteArray));
        }
        return new MemoryStream(byteArray);
    }
}
