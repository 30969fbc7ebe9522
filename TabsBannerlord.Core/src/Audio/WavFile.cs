/*
 * Loads a whole WAVE file into memory and turns it into PcmAudio holding the channel count, sample
 * rate and every sample as a float. Read walks the RIFF chunks in order, keeps the values of the
 * last fmt chunk it has passed, and hands the first data chunk to Decode, so a format chunk must
 * come earlier in the file. Decode divides each integer sample by two to the power of bits minus
 * one, which puts it roughly in -1..1, and copies 32-bit floats unchanged.
 */
namespace TabsBannerlord.Core.Audio;

using System;
using System.IO;
using System.Text;

/// <summary>Reads RIFF WAVE files: integer PCM of 8, 16, 24 or 32 bits, and 32-bit float.</summary>
public static class WavFile
{
    public static PcmAudio Load(string path) => Read(File.ReadAllBytes(path));

    private static PcmAudio Read(byte[] data)
    {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a WAVE file");
        int format = 0, channels = 0, rate = 0, bits = 0;
        int pos = 12;
        while (pos + 8 <= data.Length)
        {
            string id = Encoding.ASCII.GetString(data, pos, 4);
            int size = BitConverter.ToInt32(data, pos + 4);
            int body = pos + 8;
            if (size < 0 || body + size > data.Length) size = data.Length - body; // a truncated last chunk is read as far as it goes
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToUInt16(data, body);
                channels = BitConverter.ToUInt16(data, body + 2);
                rate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToUInt16(data, body + 14);
                // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its sub-format GUID.
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(data, body + 24);
            }
            else if (id == "data")
            {
                if (channels <= 0 || rate <= 0) throw new InvalidDataException("WAVE data before its format chunk");
                // Returning at the first data chunk means any chunks after it are never read.
                return new PcmAudio { Channels = channels, SampleRate = rate, Samples = Decode(data, body, size, format, bits) };
            }
            pos = body + size + (size & 1); // chunks are padded to an even length
        }
        throw new InvalidDataException("WAVE file has no data chunk");
    }

    private static float[] Decode(byte[] data, int start, int size, int format, int bits)
    {
        int width = bits / 8;
        if ((format != 1 && format != 3) || (format == 3 && bits != 32) || width < 1 || width > 4 || bits % 8 != 0)
            throw new InvalidDataException("Unsupported WAVE format " + format + " with " + bits + " bits");
        // A trailing partial sample is dropped: a 7-byte chunk of 16-bit audio gives 3 samples.
        var samples = new float[size / width];
        for (int i = 0, p = start; i < samples.Length; i++, p += width)
        {
            switch (bits)
            {
                // 8-bit samples are unsigned around 128, so byte 0 gives -1 and byte 255 gives
                // about 0.992.
                case 8: samples[i] = (data[p] - 128) / 128f; break;
                case 16: samples[i] = BitConverter.ToInt16(data, p) / 32768f; break;
                // Shifting left 8 and then arithmetically right 8 copies bit 23 into the sign, so
                // bytes FF FF FF give -1, and 00 00 80 gives -8388608, which scales to -1.
                case 24: samples[i] = ((data[p] | data[p + 1] << 8 | data[p + 2] << 16) << 8 >> 8) / 8388608f; break;
                default: samples[i] = format == 3 ? BitConverter.ToSingle(data, p) : BitConverter.ToInt32(data, p) / 2147483648f; break;
            }
        }
        return samples;
    }
}
