// Stands in for the media an IPTV (Xtream-Codes-style) server streams: generates, per extension,
// bytes that begin as that container does (MPEG-TS packets, bare or as M2TS, MP4 boxes, Matroska
// EBML, AVI RIFF, an HLS playlist), so signature checks, downloads and seeking see real-looking files; the
// transport stream and the Matroska file are whole ones a player can play (silent audio).
using System.Buffers.Binary;
using System.Text;

namespace Stubs.Xtream;

static class MediaBytes
{
    const int Size = 1 << 20;

    public static string ContentType(string extension) => extension switch
    {
        "ts" or "m2ts" => "video/mp2t",
        "m3u8" => "application/vnd.apple.mpegurl",
        "mkv" => "video/x-matroska",
        "avi" => "video/x-msvideo",
        "mov" => "video/quicktime",
        _ => "video/mp4"
    };

    /// <summary>Null for an extension this stand-in does not make.</summary>
    public static byte[]? Create(string extension, string id) => extension switch
    {
        "ts" => TransportStream(),
        "m2ts" => TransportStream().Chunk(188).SelectMany(packet => new byte[4].Concat(packet)).ToArray(),
        "m3u8" => Encoding.ASCII.GetBytes("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:10\n#EXT-X-MEDIA-SEQUENCE:0\n"
            + string.Concat(Enumerable.Range(0, 3).Select(n => $"#EXTINF:10.0,\n{id}.ts?segment={n}\n")) + "#EXT-X-ENDLIST\n"),
        "mp4" or "m4v" or "mov" => Mp4(),
        "mkv" => Matroska(),
        "avi" => Avi(),
        _ => null
    };

    /// <summary>
    /// 188-byte packets, each opening with the 0x47 sync byte: the PAT and PMT of program 1 every
    /// 40 packets, between them one PES per packet on PID 0x101 holding a silent MPEG-1 Layer II
    /// frame (48 kHz, 32 kbit/s mono, 24 ms) with its PTS, the packet's adaptation field carrying the PCR.
    /// </summary>
    static byte[] TransportStream()
    {
        var bytes = new byte[Size / 188 * 188];
        byte[] pat = Section([0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xE1, 0x00]);
        byte[] pmt = Section([0x02, 0xB0, 0x12, 0x00, 0x01, 0xC1, 0x00, 0x00, 0xE1, 0x01, 0xF0, 0x00, 0x03, 0xE1, 0x01, 0xF0, 0x00]);
        for (int at = 0, packet = 0, frame = 0; at < bytes.Length; at += 188, packet++)
        {
            var span = bytes.AsSpan(at, 188);
            span.Fill(0xFF);
            int tables = packet / 40;
            if (packet % 40 < 2)
            {
                // Payload only, starting a section after a zero pointer field.
                byte[] header = packet % 40 == 0 ? [0x47, 0x40, 0x00, (byte)(0x10 | tables & 0x0F), 0x00] : [0x47, 0x41, 0x00, (byte)(0x10 | tables & 0x0F), 0x00];
                header.CopyTo(span);
                (packet % 40 == 0 ? pat : pmt).CopyTo(span[5..]);
                continue;
            }
            // The PCR runs 100 ms behind the PTS, in 90 kHz ticks; 2160 ticks are one frame.
            long pcr = frame * 2160L, pts = pcr + 9000;
            byte[] head =
            [
                0x47, 0x41, 0x01, (byte)(0x30 | frame & 0x0F), 73, 0x50,
                (byte)(pcr >> 25), (byte)(pcr >> 17), (byte)(pcr >> 9), (byte)(pcr >> 1), (byte)(pcr << 7 | 0x7E), 0x00
            ];
            head.CopyTo(span);
            byte[] pes =
            [
                0x00, 0x00, 0x01, 0xC0, 0x00, 104, 0x80, 0x80, 0x05,
                (byte)(0x21 | pts >> 29 & 0x0E), (byte)(pts >> 22), (byte)(0x01 | pts >> 14 & 0xFE), (byte)(pts >> 7), (byte)(0x01 | pts << 1 & 0xFE),
                0xFF, 0xFD, 0x14, 0xC0
            ];
            // Header and stuffing take 78 bytes; the PES header and the 96-byte frame (all
            // subbands unallocated past its 4-byte header, so silent) the other 110.
            span[78..].Clear();
            pes.CopyTo(span[78..]);
            frame++;
        }
        return bytes;
    }

    /// <summary>A PSI section followed by its CRC-32/MPEG-2.</summary>
    static byte[] Section(byte[] body)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
            for (int bit = 7; bit >= 0; bit--)
                crc = ((crc >> 31) ^ (uint)(b >> bit & 1)) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
        return [.. body, (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc];
    }

    /// <summary>An 'ftyp' box followed by one 'mdat' box filling the rest.</summary>
    static byte[] Mp4()
    {
        var bytes = new byte[Size];
        BinaryPrimitives.WriteInt32BigEndian(bytes, 24);
        "ftypisom\0\0\u0002\0isommp41"u8.CopyTo(bytes.AsSpan(4));
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(24), Size - 24);
        "mdat"u8.CopyTo(bytes.AsSpan(28));
        Pattern(bytes.AsSpan(32));
        return bytes;
    }

    /// <summary>
    /// An EBML header with DocType "matroska", then a Segment of Info (with the duration), one
    /// audio track (8 kHz 8-bit mono PCM, silence) and one-second clusters, closed by a Void
    /// element; so players can open, time and seek it.
    /// </summary>
    static byte[] Matroska()
    {
        var bytes = new byte[Size];
        byte[] head =
        [
            0x1A, 0x45, 0xDF, 0xA3, 0xA3,
            0x42, 0x86, 0x81, 0x01, 0x42, 0xF7, 0x81, 0x01, 0x42, 0xF2, 0x81, 0x04, 0x42, 0xF3, 0x81, 0x08,
            0x42, 0x82, 0x88, .. "matroska"u8, 0x42, 0x87, 0x81, 0x04, 0x42, 0x85, 0x81, 0x02,
            0x18, 0x53, 0x80, 0x67, .. Length(Size - 52)
        ];
        const int rate = 8000;
        byte[] second = new byte[rate];
        second.AsSpan().Fill(0x80);
        byte[] Cluster(int index) => Element(0x1F43B675, Element(0xE7, Number(index * 1000)),
            Element(0xA3, [0x81, 0, 0, 0x80, .. second]));
        int clusters = (Size - 52 - 9 - 200) / Cluster(0).Length;
        byte[] info = Element(0x1549A966, Element(0x2AD7B1, Number(1_000_000)), Element(0x4489, Number(BitConverter.DoubleToInt64Bits(clusters * 1000d))));
        byte[] tracks = Element(0x1654AE6B, Element(0xAE, Element(0xD7, Number(1)), Element(0x73C5, Number(1)), Element(0x83, Number(2)),
            Element(0x86, "A_PCM/INT/LIT"u8.ToArray()), Element(0xE1, Element(0xB5, Number(BitConverter.DoubleToInt64Bits(rate))),
                Element(0x9F, Number(1)), Element(0x6264, Number(8)))));
        int at = 0;
        foreach (byte[] part in new[] { head, info, tracks }.Concat(Enumerable.Range(0, clusters).Select(Cluster)))
        {
            part.CopyTo(bytes, at);
            at += part.Length;
        }
        Element(0xEC, new byte[Size - at - 9]).CopyTo(bytes, at);
        return bytes;
    }

    /// <summary>An element: its id, its size as an 8-byte EBML number (marker 0x01, then 7 bytes), its body.</summary>
    static byte[] Element(uint id, params byte[][] body)
    {
        byte[] name = BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(id)).SkipWhile(b => b == 0).ToArray();
        return [.. name, .. Length(body.Sum(part => part.Length)), .. body.SelectMany(part => part)];
    }

    static byte[] Length(long value) => [0x01, .. Number(value).AsSpan(1)];

    /// <summary>Eight big-endian bytes: an unsigned integer, or the bits of a double.</summary>
    static byte[] Number(long value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>A RIFF 'AVI ' file whose body is one JUNK chunk.</summary>
    static byte[] Avi()
    {
        var bytes = new byte[Size];
        "RIFF"u8.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), Size - 8);
        "AVI JUNK"u8.CopyTo(bytes.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), Size - 20);
        Pattern(bytes.AsSpan(20));
        return bytes;
    }

    /// <summary>Position-dependent filler, so a byte read at a wrong offset shows.</summary>
    static void Pattern(Span<byte> span)
    {
        for (int i = 0; i < span.Length; i++) span[i] = (byte)(i * 31 >> 3);
    }
}
