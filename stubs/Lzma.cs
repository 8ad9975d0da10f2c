/*
 * Stand-in for the LZMA SDK's decoder, which no package registry serves under its own name:
 * src/Marketplace.cs calls SetDecoderProperties and Code, and both are inherited from the
 * decoder of the SharpCompress package (MIT), which does the decoding.
 */
namespace SevenZip.Compression.LZMA {
    public class Decoder : SharpCompress.Compressors.LZMA.Decoder { }
}
