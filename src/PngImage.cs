/*
 * Decodes PNG bytes into Unity Color32 pixels. It walks the chunk list to read IHDR and collect
 * the IDAT bytes, inflates the joined data, and undoes each row's filter. Rows are written
 * bottom-up, which matches Unity's texture layout. TryDecode wraps Decode, so any exception gives
 * false and empty outputs.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace VikingsPortals
{
    // Minimal PNG decoder covering non-interlaced RGB and RGBA eight-bit files. Anything else
    // is reported as undecodable rather than guessed at.
    internal static class PngImage
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = Array.Empty<Color32>();
            try { return Decode(data, out width, out height, out pixels); }
            catch (Exception) { width = height = 0; pixels = Array.Empty<Color32>(); return false; }
        }

        private static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = Array.Empty<Color32>();
            // The bytes must cover the signature and at least one chunk's 12 bytes of length, type
            // and CRC.
            if (data == null || data.Length < Signature.Length + 12) return false;
            for (int i = 0; i < Signature.Length; i++)
                if (data[i] != Signature[i]) return false;

            int channels = 0;
            var idat = new MemoryStream();
            int pos = Signature.Length;
            while (pos + 12 <= data.Length)
            {
                // Big-endian length. A value above int.MaxValue turns negative after the cast and
                // is rejected on the next line.
                int length = (int)(((uint)data[pos] << 24) | ((uint)data[pos + 1] << 16) | ((uint)data[pos + 2] << 8) | data[pos + 3]);
                // Twelve bytes cover the length, the type and the CRC, and the CRC is not checked.
                if (length < 0 || pos + 12 + length > data.Length) return false;
                string type = new string(new[] { (char)data[pos + 4], (char)data[pos + 5], (char)data[pos + 6], (char)data[pos + 7] });
                int content = pos + 8;
                if (type == "IHDR")
                {
                    // IHDR holds 13 bytes, and only the size, bit depth, colour type and interlace
                    // bytes are read.
                    if (length < 13) return false;
                    width = (int)(((uint)data[content] << 24) | ((uint)data[content + 1] << 16) | ((uint)data[content + 2] << 8) | data[content + 3]);
                    height = (int)(((uint)data[content + 4] << 24) | ((uint)data[content + 5] << 16) | ((uint)data[content + 6] << 8) | data[content + 7]);
                    byte bitDepth = data[content + 8];
                    byte colourType = data[content + 9];
                    byte interlace = data[content + 12];
                    if (bitDepth != 8 || interlace != 0) return false;
                    // Colour type 6 is RGBA and 2 is RGB, and every other colour type is rejected.
                    if (colourType == 6) channels = 4;
                    else if (colourType == 2) channels = 3;
                    else return false;
                }
                else if (type == "IDAT")
                {
                    // IDAT chunks are joined because one zlib stream may span several of them.
                    idat.Write(data, content, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos += 12 + length;
            }
            // Fewer than two bytes cannot hold the zlib header that is skipped below.
            if (channels == 0 || width <= 0 || height <= 0 || idat.Length < 2) return false;

            // zlib wraps the deflate stream in a two-byte header and a four-byte checksum,
            // neither of which the decoder below expects.
            int rowBytes = width * channels;
            // Each row has one extra filter-type byte in front. For a 4×2 RGBA image, rowBytes is
            // 16 and rawLength is 34.
            int rawLength = (rowBytes + 1) * height;
            var raw = new byte[rawLength];
            idat.Position = 2;
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                // Reads exactly the decoded size, so data past it is never read. A stream that
                // ends early fails the decode.
                while (read < raw.Length)
                {
                    int got = inflate.Read(raw, read, raw.Length - read);
                    if (got <= 0) return false;
                    read += got;
                }
            }

            // Starts as all zeros, which stands in for the row above the first row.
            var prior = new byte[rowBytes];
            var current = new byte[rowBytes];
            var result = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                int at = row * (rowBytes + 1);
                byte filter = raw[at];
                for (int i = 0; i < rowBytes; i++)
                {
                    int value = raw[at + 1 + i];
                    // Bytes to the left of the first pixel count as zero.
                    int left = i >= channels ? current[i - channels] : 0;
                    int up = prior[i];
                    int upLeft = i >= channels ? prior[i - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: value += left; break;
                        case 2: value += up; break;
                        // Average filter: with left 10 and up 21, it adds 15.
                        case 3: value += (left + up) >> 1; break;
                        case 4: value += Paeth(left, up, upLeft); break;
                        default: return false;
                    }
                    // The cast wraps modulo 256. For example, raw 200 plus left 100 is 300, which
                    // stores 44.
                    current[i] = (byte)value;
                }
                // Row 0 goes to the last output row. With a height of 3, it starts at 2 × width.
                int target = (height - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    int source = x * channels;
                    // RGB images get fully opaque alpha.
                    byte alpha = channels == 4 ? current[source + 3] : (byte)255;
                    result[target + x] = new Color32(current[source], current[source + 1], current[source + 2], alpha);
                }
                // Swapping reuses the two buffers. The new current row is fully rewritten before
                // it is read, because left only reads bytes already decoded in this row.
                var swap = prior;
                prior = current;
                current = swap;
            }
            pixels = result;
            return true;
        }

        private static int Paeth(int left, int up, int upLeft)
        {
            int estimate = left + up - upLeft;
            int deltaLeft = Math.Abs(estimate - left);
            int deltaUp = Math.Abs(estimate - up);
            int deltaUpLeft = Math.Abs(estimate - upLeft);
            // Ties go to left, then up, then upLeft. With left 10, up 20 and upLeft 15, the
            // estimate is 15 and upLeft wins with a distance of 0.
            if (deltaLeft <= deltaUp && deltaLeft <= deltaUpLeft) return left;
            return deltaUp <= deltaUpLeft ? up : upLeft;
        }
    }
}
