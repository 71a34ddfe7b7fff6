/*
 * Exercises texture extraction from end to end. Small GBIX/PVRT textures are built in memory and
 * written into a container, with stray bytes around them, in a temporary folder for each test.
 * They are then read back through TextureFile, PVRImage, BitmapFile and TextureExtract. Decoding
 * tests skip the container: they set PVRImage fields directly and read pixels out of the
 * BitmapFile with Rgb. Expected colours come from each 16-bit channel moved to the top of its
 * byte, so a full 5-bit channel reads 0xF8 and a full 6-bit one 0xFC.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace pelraro.TextureExtract.Tests
{
    public class TextureExtractTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test's files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("texture-extract-").FullName;

        // 2x2 twiddled textures; twiddled order is (0,0), (0,1), (1,0), (1,1).
        private static readonly byte[] alphaTexture = Pvr(PVRPixelFormat.ARGB1555, PVRTextureType.Twiddled, 2, 2, Words(0xFC00, 0x7C00, 0x83E0, 0x801F));
        /// <summary>
        /// Each of these is a 32-byte header plus 8 pixel bytes, 40 bytes in all; the offset,
        /// truncation and header tests rely on that length.
        /// </summary>
        private static readonly byte[] opaqueTexture = Pvr(PVRPixelFormat.RGB565, PVRTextureType.Twiddled, 2, 2, Words(0x0000, 0xF800, 0x07E0, 0xFFFF));

        public void Dispose()
        {
            // Deletes recursively, because tests leave .pvr, .bmp and .png files and an output
            // subfolder inside.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds a GBIX/PVRT texture as it stands in a container or a .pvr file.
        /// </summary>
        private static byte[] Pvr(PVRPixelFormat format, PVRTextureType type, int width, int height, byte[] data, int dataSize = -1)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter b = new BinaryWriter(stream);
            // The layout is 16 bytes of GBIX (magic, its length 8, global index 0x1234, a zero
            // word), then 16 bytes of PVRT (magic, data size, format byte, type byte, two zero
            // bytes, width, height), so the PVRT magic is at byte 16 and pixels start at byte 32.
            b.Write("GBIX".ToCharArray());
            b.Write(8u);
            b.Write(0x1234u);
            b.Write(0u);
            b.Write("PVRT".ToCharArray());
            // The data size counts the 8 bytes of format, type and dimensions plus the pixels, so
            // four 16-bit pixels give 16; a dataSize argument overrides it to claim more data than
            // is written.
            b.Write(dataSize < 0 ? data.Length + 8 : dataSize);
            b.Write((byte)format);
            b.Write((byte)type);
            b.Write((ushort)0);
            b.Write((ushort)width);
            b.Write((ushort)height);
            b.Write(data);
            return stream.ToArray();
        }

        /// <summary>
        /// 16-bit pixels as little-endian bytes.
        /// </summary>
        private static byte[] Words(params int[] pixels)
        {
            // Low byte first, so 0xF800 becomes 0x00, 0xF8; bits above 16 are dropped.
            return pixels.SelectMany(p => new[] { (byte)p, (byte)(p >> 8) }).ToArray();
        }

        /// <summary>
        /// Writes the parts one after another into a file of the test's folder.
        /// </summary>
        private string Write(string name, params byte[][] parts)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        private static PVRImage Image(PVRPixelFormat format, PVRTextureType type, int width, int height, byte[] data)
        {
            // Fields are set directly, so ConvertToBMP can be tested without a header or a file.
            return new PVRImage("test.pvr") { pixelFormat = format, textureType = type, width = (ushort)width, height = (ushort)height, pixelData = data };
        }

        /// <summary>
        /// The decoded pixel at (x, y), counted from the top, as 0xRRGGBB.
        /// </summary>
        private static int Rgb(BitmapFile bmp, int x, int y)
        {
            // Rows are stored bottom-up, each padded to a multiple of 4 bytes: at width 2 a row
            // takes (6 + 3) & ~3 = 8 bytes, so (1, 0) of a 2x2 bitmap starts at 1 * 8 + 3 = 11.
            int i = (bmp.height - 1 - y) * ((bmp.width * 3 + 3) & ~3) + x * 3;
            // Each pixel is stored blue, green, red.
            return bmp.buffer[i + 2] << 16 | bmp.buffer[i + 1] << 8 | bmp.buffer[i];
        }

        private static int Argb(Bitmap bitmap, int x, int y)
        {
            return bitmap.GetPixel(x, y).ToArgb();
        }

        private string Container()
        {
            // The gaps place the textures at offsets 3 and 3 + 40 + 5 = 48, away from both the
            // start and the end of the file.
            return Write("sample.mld", new byte[] { 1, 2, 3 }, alphaTexture, new byte[5], opaqueTexture, new byte[7]);
        }

        [Fact]
        public void ExtractToFileWritesOnePngPerTextureIntoTheOutputFolder()
        {
            string output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;

            TextureExtract.ExtractToFile(Container(), output);

            // Names are the container's base name plus a 1-based index, so sample.mld yields
            // sample-1.png and sample-2.png.
            Assert.Equal(new[] { "sample-1.png", "sample-2.png" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            using (Bitmap first = new Bitmap(Path.Combine(output, "sample-1.png")))
            using (Bitmap second = new Bitmap(Path.Combine(output, "sample-2.png")))
            {
                // 0xFC00 is the alpha bit plus red 31, which reads 31 << 3 = 0xF8; the second
                // twiddled pixel, 0x7C00, has alpha clear and lands at x 0, y 1.
                Assert.Equal(unchecked((int)0xFFF80000), Argb(first, 0, 0));
                Assert.Equal(0, first.GetPixel(0, 1).A);
                Assert.Equal(unchecked((int)0xFF0000F8), Argb(first, 1, 1));
                // 0xFFFF gives 0xF8FCF8 because 6-bit green shifts left by 2 and the 5-bit
                // channels by 3.
                Assert.Equal(unchecked((int)0xFF000000), Argb(second, 0, 0));
                Assert.Equal(unchecked((int)0xFFF8FCF8), Argb(second, 1, 1));
            }
        }

        [Fact]
        public void ExtractToMemoryReturnsTheBitmapsInFileOrder()
        {
            System.Collections.ArrayList bitmaps = TextureExtract.ExtractToMemory(Container());

            Assert.Equal(2, bitmaps.Count);
            Assert.Equal(0, ((Bitmap)bitmaps[0]).GetPixel(0, 1).A);
            // Bitmap 1 is the RGB565 texture; its third pixel, 0x07E0, is full green at x 1, y 0.
            Assert.Equal(unchecked((int)0xFF00FC00), Argb((Bitmap)bitmaps[1], 1, 0));
        }

        [Fact]
        public void LoadFileReadsEveryTextureOfTheContainer()
        {
            TextureFile file = new TextureFile();
            file.LoadFile(Container());

            Assert.Equal(2, file.images.Count);
            PVRImage second = (PVRImage)file.images[1];
            Assert.Equal(3ul, ((PVRImage)file.images[0]).offset);
            Assert.Equal((ulong)(3 + alphaTexture.Length + 5), second.offset);
            // Each image is named after the container's folder and base name, with a 1-based index
            // and the .pvr extension.
            Assert.Equal(Path.Combine(folder, "sample-2.pvr"), second.fileName);
            Assert.Equal(new object[] { 8u, 0x1234u, 16u, PVRPixelFormat.RGB565, PVRTextureType.Twiddled, (ushort)2, (ushort)2 },
                new object[] { second.headerSize, second.globalIndex, second.dataSize, second.pixelFormat, second.textureType, second.width, second.height });
            // pixelData holds everything after the 32-byte header.
            Assert.Equal(opaqueTexture.Skip(32), second.pixelData);
        }

        [Theory]
        [InlineData(20)]
        [InlineData(36)]
        public void LoadFileRefusesATextureThatRunsPastTheEndOfTheFile(int length)
        {
            // After the one leading byte, 20 bytes of texture end right after the PVRT magic,
            // while 36 keep the whole header but only 4 of the 8 pixel bytes.
            string path = Write("cut.mld", new byte[] { 9 }, opaqueTexture.Take(length).ToArray());

            Assert.Throws<InvalidDataException>(() => new TextureFile().LoadFile(path));
        }

        [Fact]
        public void ConvertToBmpGivesA24BitBottomUpBitmapThatSaves()
        {
            TextureFile file = new TextureFile();
            file.LoadFile(Container());
            BitmapFile bmp = ((PVRImage)file.images[1]).ConvertToBMP();
            bmp.fileName = Path.Combine(folder, "second.bmp");
            bmp.Save();
            MemoryStream memory = new MemoryStream();
            bmp.WriteToMemoryStream(memory);

            byte[] saved = File.ReadAllBytes(bmp.fileName);
            // Save and WriteToMemoryStream must produce identical bytes.
            Assert.Equal(memory.ToArray(), saved);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(saved, 0, 2));
            // Width and height sit at bytes 18 and 22 of the header and the bit count at byte 28;
            // pixel rows start at byte 54.
            Assert.Equal(new[] { 2, 2, 24 }, new[] { BitConverter.ToInt32(saved, 18), BitConverter.ToInt32(saved, 22), BitConverter.ToInt16(saved, 28) });
            // The bottom row (0xF80000 red, then white) comes first; rows are padded to 4 bytes.
            Assert.Equal(new byte[] { 0, 0, 0xF8, 0xF8, 0xFC, 0xF8, 0, 0 }, saved.Skip(54).Take(8));
            Assert.Equal(0x00FC00, Rgb(bmp, 1, 0));
        }

        /// <summary>
        /// The ARGB1555 cases show that a pixel with the alpha bit clear comes out black even
        /// though its red bits are set. For ARGB4444 0xAF84, each channel is moved to the top of
        /// its byte and scaled by alpha 10/15, rounding down: red 0xF0 gives 0xA0, green 0x80 gives
        /// 0x55, blue 0x40 gives 0x2A.
        /// </summary>
        [Theory]
        [InlineData(PVRPixelFormat.ARGB1555, 0x7C00, 0x000000)]
        [InlineData(PVRPixelFormat.ARGB1555, 0xFC1F, 0xF800F8)]
        [InlineData(PVRPixelFormat.RGB565, 0x07FF, 0x00FCF8)]
        [InlineData(PVRPixelFormat.ARGB4444, 0xAF84, 0xA0552A)]
        public void PixelFormatsDecodeToRgb(PVRPixelFormat format, int pixel, int rgb)
        {
            Assert.Equal(rgb, Rgb(Image(format, PVRTextureType.Twiddled, 1, 1, Words(pixel)).ConvertToBMP(), 0, 0));
        }

        [Fact]
        public void TwiddledPixelsLandInMortonOrder()
        {
            // Bit 0 of a pixel's index comes from y, bit 1 from x, and so on alternately: (3, 1)
            // gives 1 + 2 + 8 = 11 and (2, 3) gives 1 + 4 + 8 = 13.
            BitmapFile bmp = Image(PVRPixelFormat.RGB565, PVRTextureType.Twiddled, 4, 4, Words(Enumerable.Range(0, 16).ToArray())).ConvertToBMP();

            // The blue channel holds the index of the pixel in the data, shifted left by 3.
            Assert.Equal(new[] { 1, 2, 11, 13 }, new[] { Rgb(bmp, 0, 1), Rgb(bmp, 1, 0), Rgb(bmp, 3, 1), Rgb(bmp, 2, 3) }.Select(c => c >> 3));
        }

        [Theory]
        [InlineData(4, 2)]
        [InlineData(2, 8)]
        public void TwiddledRectangleIsARunOfTwiddledSquares(int width, int height)
        {
            // A 4x2 texture is two 2x2 squares side by side, and a 2x8 one is four stacked
            // squares; the last square starts at data index width * height - 4, which for 4x2 is
            // pixel 4 at (2, 0).
            BitmapFile bmp = Image(PVRPixelFormat.RGB565, PVRTextureType.TwiddledRectangle, width, height, Words(Enumerable.Range(0, width * height).ToArray())).ConvertToBMP();

            // The last 2x2 square holds the last four pixels of the data.
            Assert.Equal(new[] { width * height - 4, width * height - 1 }, new[] { Rgb(bmp, width - 2, height - 2), Rgb(bmp, width - 1, height - 1) }.Select(c => c >> 3));
        }

        [Fact]
        public void RectanglePixelsAreInRowOrder()
        {
            BitmapFile bmp = Image(PVRPixelFormat.RGB565, PVRTextureType.Rectangle, 2, 2, Words(0, 0x001F, 0xF800, 0)).ConvertToBMP();

            // Data index 1 lands at x 1, y 0 and index 2 at x 0, y 1, so rows run left to right
            // from the top.
            Assert.Equal(new[] { 0xF8, 0xF80000 }, new[] { Rgb(bmp, 1, 0), Rgb(bmp, 0, 1) });
        }

        [Fact]
        public void TwiddledMipMapDecodesTheLargestLevel()
        {
            // One pixel of padding and the 1x1 level come before the 2x2 level.
            BitmapFile bmp = Image(PVRPixelFormat.RGB565, PVRTextureType.TwiddledMipMap, 2, 2, Words(0xFFFF, 0xFFFF, 0, 0x001F, 0xF800, 0x07E0)).ConvertToBMP();

            // The 2x2 level starts at pixel 2, so black, blue, red and green fill (0,0), (0,1),
            // (1,0) and (1,1) in twiddled order.
            Assert.Equal(new[] { 0, 0xF8, 0xF80000, 0x00FC00 }, new[] { Rgb(bmp, 0, 0), Rgb(bmp, 0, 1), Rgb(bmp, 1, 0), Rgb(bmp, 1, 1) });
        }

        [Fact]
        public void VqSpreadsACodeBookEntryOverItsBlock()
        {
            // The code book is 256 entries of four 16-bit pixels, 2048 bytes, and the single index
            // of a 2x2 texture follows it; entry 1 starts at byte 8, and the index selects it.
            byte[] data = new byte[2048 + 1];
            Words(0xF800, 0x07E0, 0x001F, 0xFFFF).CopyTo(data, 8);
            data[2048] = 1;

            BitmapFile bmp = Image(PVRPixelFormat.RGB565, PVRTextureType.VQ, 2, 2, data).ConvertToBMP();

            // The entry's four pixels fill the 2x2 block in twiddled order, down before across.
            Assert.Equal(new[] { 0xF80000, 0x00FC00, 0xF8, 0xF8FCF8 }, new[] { Rgb(bmp, 0, 0), Rgb(bmp, 0, 1), Rgb(bmp, 1, 0), Rgb(bmp, 1, 1) });
        }

        [Theory]
        [InlineData(PVRTextureType.SmallVQ, 128)]
        [InlineData(PVRTextureType.SmallVQMipMap, 128 + 22)]    // the 1x1 to 8x8 levels take 22 indices
        public void SmallVqReadsItsIndicesAfterTheSmallCodeBook(PVRTextureType type, int indices)
        {
            // For a 16x16 texture the small code book is 128 bytes, 16 entries, followed by 64
            // index bytes for the 8x8 grid of 2x2 blocks; the mipmap variant puts its smaller
            // levels' indices first.
            byte[] data = new byte[indices + 64];
            Words(0xF800, 0x07E0, 0x001F, 0xFFFF).CopyTo(data, 8);
            data[indices + 1] = 1;

            BitmapFile bmp = Image(PVRPixelFormat.RGB565, type, 16, 16, data).ConvertToBMP();

            // Index byte 1 is the second block in twiddled order, covering x 0 to 1 and y 2 to 3;
            // block 0 uses the all-zero entry 0, so (0, 0) is black.
            Assert.Equal(new[] { 0, 0xF80000, 0xF8FCF8 }, new[] { Rgb(bmp, 0, 0), Rgb(bmp, 0, 2), Rgb(bmp, 1, 3) });
        }

        /// <summary>
        /// Width 3 cannot split into 2x2 VQ blocks, and 6 bytes hold only three of a 2x2
        /// Rectangle's four 16-bit pixels.
        /// </summary>
        [Theory]
        [InlineData(PVRTextureType.VQ, 3, 2, 2049)]
        [InlineData(PVRTextureType.Rectangle, 2, 2, 6)]
        [InlineData(PVRTextureType.SmallVQ, 8, 8, 256)]
        public void ConvertToBmpRefusesDimensionsThatDoNotFitTheLayout(PVRTextureType type, int width, int height, int length)
        {
            Assert.Throws<InvalidDataException>(() => Image(PVRPixelFormat.RGB565, type, width, height, new byte[length]).ConvertToBMP());
        }

        [Fact]
        public void SaveWritesThePvrFileAndWriteHeaderInfoItsHeader()
        {
            TextureFile file = new TextureFile();
            file.LoadFile(Container());
            PVRImage image = (PVRImage)file.images[0];
            image.Save();
            MemoryStream memory = new MemoryStream(new byte[40]);
            image.WriteHeaderInfo(new BinaryWriter(memory));

            // Save writes to the image's own fileName, reproducing the container's texture byte
            // for byte.
            Assert.Equal(alphaTexture, File.ReadAllBytes(Path.Combine(folder, "sample-1.pvr")));
            // WriteHeaderInfo writes only the 32 header bytes, so the last 8 bytes of the fixed
            // 40-byte stream stay zero.
            Assert.Equal(alphaTexture.Take(32).Concat(new byte[8]), memory.ToArray());
        }

        [Fact]
        public void LoadFromFileReadsAPvrFile()
        {
            PVRImage image = new PVRImage(null);
            string path = Write("one.pvr", opaqueTexture);

            // Another reader has the file open.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(image.LoadFromFile(path));
            Assert.Equal(new object[] { 0x1234u, 16u, PVRPixelFormat.RGB565, PVRTextureType.Twiddled, (ushort)2, (ushort)2 },
                new object[] { image.globalIndex, image.dataSize, image.pixelFormat, image.textureType, image.width, image.height });
            Assert.Equal(opaqueTexture.Skip(32), image.pixelData);
        }

        [Fact]
        public void LoadFromFileRefusesOtherMagicAndShortData()
        {
            byte[] otherMagic = (byte[])opaqueTexture.Clone();
            // Byte 16 is the P of the PVRT magic.
            otherMagic[16] = (byte)'X';

            Assert.False(new PVRImage(null).LoadFromFile(Write("magic.pvr", otherMagic)));
            // A data size of 16 promises 8 pixel bytes after the format fields, but only 6 are
            // written.
            Assert.False(new PVRImage(null).LoadFromFile(Write("short.pvr", Pvr(PVRPixelFormat.RGB565, PVRTextureType.Twiddled, 2, 2, Words(1, 2, 3), 16))));
        }

        [Fact]
        public void SaveToFileOffsetReplacesTheTextureInItsContainer()
        {
            string path = Container();
            byte[] before = File.ReadAllBytes(path);
            TextureFile file = new TextureFile();
            file.LoadFile(path);
            PVRImage image = (PVRImage)file.images[1];
            image.pixelData = Words(0x001F, 0xF800, 0x07E0, 0xFFFF);

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                image.SaveToFileOffset(stream);
            }

            byte[] after = File.ReadAllBytes(path);
            int start = (int)image.offset + 32;
            // Only the 8 pixel bytes at offset + 32 may change; everything before and after them
            // must be unchanged.
            Assert.Equal(before.Take(start), after.Take(start));
            Assert.Equal(image.pixelData, after.Skip(start).Take(8));
            Assert.Equal(before.Skip(start + 8), after.Skip(start + 8));
            // The new first pixel, 0x001F, is full blue, read back through a fresh extraction.
            Assert.Equal(unchecked((int)0xFF0000F8), Argb((Bitmap)TextureExtract.ExtractToMemory(path)[1], 0, 0));
        }
    }
}
