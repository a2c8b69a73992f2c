/*
 * Turns a RIFF/WAVE file on disk into an interleaved float AudioClip. Load reads the whole file
 * into memory, checks the RIFF and WAVE tags and walks the chunks. It keeps the format fields from
 * "fmt " and stops at the first "data" chunk. It then validates the combination, converts every
 * sample to the range -1 to 1 by its bit width and hands the array to AudioClip.Create and
 * SetData. Every error names the file, and Tag is the only helper.
 */
using System;
using System.IO;
using UnityEngine;

namespace RE9Gameplay.Assets
{
    /// <summary>
    /// Reads a RIFF/WAVE file into an AudioClip: PCM at 8 (unsigned), 16, 24 or 32 bits and
    /// 32-bit IEEE float, also inside WAVE_FORMAT_EXTENSIBLE, any channel count. Anything else
    /// throws with the reason.
    /// </summary>
    internal static class WavLoader
    {
        private const int FormatPcm = 1, FormatFloat = 3, FormatExtensible = 0xFFFE;

        public static AudioClip Load(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            string file = Path.GetFileName(path);
            if (d.Length < 12 || Tag(d, 0) != "RIFF" || Tag(d, 8) != "WAVE")
                throw new FormatException(file + " is not a RIFF/WAVE file");

            // A format of -1 marks that no fmt chunk has been read yet. The loop stops at the data
            // chunk, so a fmt chunk placed after the data leaves it at -1 and fails below.
            int format = -1, channels = 0, rate = 0, bits = 0;
            int dataStart = -1, dataLength = 0;
            int pos = 12;
            // Each chunk is a 4-byte id and a 4-byte size, then the body, padded to an even
            // length. Unknown chunks (LIST, fact, cue ...) are skipped.
            while (pos + 8 <= d.Length)
            {
                string id = Tag(d, pos);
                // The size is read into a long so that body + size cannot overflow int, even when
                // a chunk declares close to 4 GB.
                long size = BitConverter.ToUInt32(d, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    // Sixteen bytes are the least that holds the bits field, which is read from
                    // offsets 14 and 15 of the body.
                    if (size < 16 || body + size > d.Length) throw new FormatException(file + ": truncated fmt chunk");
                    format = BitConverter.ToUInt16(d, body);
                    channels = BitConverter.ToUInt16(d, body + 2);
                    rate = (int)BitConverter.ToUInt32(d, body + 4);
                    bits = BitConverter.ToUInt16(d, body + 14);
                    // The extensible header names the real format in the first two bytes of its
                    // sub-format GUID.
                    if (format == FormatExtensible)
                    {
                        if (size < 40) throw new FormatException(file + ": truncated extensible fmt chunk");
                        format = BitConverter.ToUInt16(d, body + 24);
                    }
                }
                else if (id == "data")
                {
                    if (body + size > d.Length)
                        throw new FormatException(file + ": truncated data chunk (" + size + " bytes declared, "
                                                  + (d.Length - body) + " present)");
                    dataStart = body;
                    dataLength = (int)size;
                    break;
                }
                // An odd size adds one pad byte, so a 5-byte chunk at body 20 moves pos to 26.
                // Math.Min clamps an oversized declared size to the end of the file, which ends
                // the loop instead of reading past it.
                pos = (int)Math.Min(d.Length, body + size + (size & 1));
            }
            if (format < 0) throw new FormatException(file + ": no fmt chunk before the data");
            if (dataStart < 0) throw new FormatException(file + ": no data chunk");
            if (format != FormatPcm && format != FormatFloat)
                throw new NotSupportedException(file + ": unsupported format 0x" + format.ToString("X4")
                                                + " (only PCM and 32-bit float WAV)");
            // PCM may be 8, 16, 24 or 32 bits, while float must be 32 bits.
            if (format == FormatPcm ? bits != 8 && bits != 16 && bits != 24 && bits != 32 : bits != 32)
                throw new NotSupportedException(file + ": unsupported " + bits + "-bit "
                                                + (format == FormatPcm ? "PCM" : "float") + " samples");
            // With zero channels the frame width in the division below would be zero.
            if (channels < 1 || rate < 1)
                throw new FormatException(file + ": bad fmt chunk (" + channels + " channels, " + rate + " Hz)");

            int width = bits / 8;
            // For example, 16-bit stereo has 4 bytes per frame, so a 1001-byte data chunk gives
            // 250 frames and its last byte is ignored.
            int frames = dataLength / (width * channels);   // a trailing partial frame is dropped
            if (frames == 0) throw new FormatException(file + ": the data chunk holds no samples");

            var samples = new float[frames * channels];
            // Samples stay interleaved in file order, and p advances one sample width per value.
            for (int i = 0, p = dataStart; i < samples.Length; i++, p += width)
            {
                if (format == FormatFloat) samples[i] = BitConverter.ToSingle(d, p);
                else if (bits == 8) samples[i] = (d[p] - 128) / 128f;
                else if (bits == 16) samples[i] = BitConverter.ToInt16(d, p) / 32768f;
                else if (bits == 24) samples[i] = ((d[p] | d[p + 1] << 8 | d[p + 2] << 16) << 8 >> 8) / 8388608f;
                else samples[i] = BitConverter.ToInt32(d, p) / 2147483648f;
            }

            // The length passed is in frames per channel, and SetData takes the interleaved array.
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static string Tag(byte[] d, int at)
        {
            // Each byte becomes one char, so the result can be compared directly with ASCII chunk
            // ids such as "fmt ".
            return new string(new[] { (char)d[at], (char)d[at + 1], (char)d[at + 2], (char)d[at + 3] });
        }
    }
}
