/*
 * Finds GBIX/PVRT texture records in a container file, decodes each into bottom-up rows of three
 * bytes per texel, and passes them to System.Drawing to get PNG files or Bitmap objects.
 * TextureFile.LoadFile walks the GBIX markers, parses each 32-byte header little-endian and copies
 * the texel bytes into a PVRImage, which must be loaded before ConvertToBMP runs. ConvertToBMP
 * checks the sizes with FitsLayout, then picks a twiddled, rectangle, VQ or small-VQ decoder by
 * texture type to fill a BitmapFile buffer. BitmapFile.WriteToStream puts BMP headers in front of
 * that buffer so System.Drawing can read it. The decoders share the twiddle table and the channel
 * shift table that the PVRImage constructor builds, and a PVRImage can also read one record from a
 * stream and write it back whole, at its recorded offset, or header only.
 */
using System;
using System.Text;

namespace pelraro.TextureExtract
{
    /// <summary>
    /// Class for reading GBIX/PVRT structs from Shenmue files
    /// </summary>
    public class PVRImage
    {
        #region "Fields"

        /// <summary>
        /// Read from the GBIX record and written back in the same slot; no decoder reads it.
        /// </summary>
        public uint headerSize;

        /// <summary>
        /// Read after headerSize and written back in the same place; no decoder reads it.
        /// </summary>
        public uint globalIndex;

        /// <summary>
        /// Byte count of the PVRT body after this field: the 8 bytes of format, type, unknown2,
        /// width and height, plus the texel data. pixelData therefore holds dataSize - 8 bytes, and
        /// both loaders reject values under 8.
        /// </summary>
        public uint dataSize;

        /// <summary>
        /// Read from a single byte. Values 0 to 2 select an entry of shifttbl, and ConvertToBMP
        /// uses this field to choose the bitmap depth.
        /// </summary>
        public PVRPixelFormat pixelFormat;

        /// <summary>
        /// Chooses both the decoder in ConvertToBMP and the size checks in FitsLayout.
        /// </summary>
        public PVRTextureType textureType;

        /// <summary>
        /// Size in texels, read as 16-bit little-endian; the decoders use width and height for the
        /// row pitch and the loop bounds.
        /// </summary>
        public ushort width;

        public ushort height;

        /// <summary>
        /// Texel bytes that follow the header. Twiddled and rectangle layouts use two bytes per
        /// texel; VQ layouts use a code book followed by one index byte per 2x2 block.
        /// </summary>
        public byte[] pixelData;

        /// <summary>
        /// Path that Save writes to. TextureFile sets it to the container path without its
        /// extension plus -N.pvr, and ExtractToFile uses its base name for the PNG.
        /// </summary>
        public string fileName;

        /// <summary>
        /// position in file
        /// </summary>
        public ulong offset;

        /// <summary>
        /// Unknown field following the global index
        /// </summary>
        public uint unknown1;

        /// <summary>
        /// The two header bytes between textureType and width, kept only so they can be written
        /// back.
        /// </summary>
        public ushort unknown2;

        #endregion

        /// <summary>
        /// Constructor method for PVRImage
        /// </summary>
        /// <param name="fileName"></param>
        public PVRImage(string fileName)
        {
            this.unknown1 = 0;
            this.unknown2 = 0;
            this.fileName = fileName;
            // Every decoder reads twiddletab, so it must be filled before ConvertToBMP runs; each
            // instance builds its own 1024 entries.
            InitTwiddletab();
            // Indexed by (int)pixelFormat, so the order must follow the PVRPixelFormat values 0, 1
            // and 2. For example, RGB565 0xF800 gives red (0xF800 >> 8) & 0xF8 = 0xF8, green
            // (0xF800 >> 3) & 0xFC = 0, and blue (0xF800 << 3) & 0xF8 = 0.
            shifttbl = new SHIFTTBL[3] {
                new SHIFTTBL(7,0xf8,2,0xf8,3,0xf8,1,0xf8),  // 0: PVRPixelFormat.ARGB1555
                new SHIFTTBL(8,0xf8,3,0xfc,3,0xf8,0,0),     // 1: PVRPixelFormat.RGB565
                new SHIFTTBL(4,0xf0,0,0xf0,4,0xf0,8,0xf0)  // 2: PVRPixelFormat.ARGB4444
			};
        }

        /// <summary>
        /// Shifts and masks of the colour channels of a pixel format
        /// </summary>
        private class SHIFTTBL
        {
            /// <summary>
            /// The decoders shift right for red and green and shift left by bshift for blue. Each
            /// mask keeps the channel's bits at the top of a byte, so 5-bit channels end as
            /// multiples of 8 and 4-bit channels as multiples of 16.
            /// </summary>
            public int rshift;
            public int rmask;
            public int gshift;
            public int gmask;
            public int bshift;
            public int bmask;
            public int ashift;
            public int amask;

            /// <summary>
            /// SHIFTTBL Default constructor
            /// </summary>
            public SHIFTTBL()
            {
                // With all shifts and masks at zero, every channel decodes to 0. The decoders keep
                // this table when pixelFormat is above ARGB4444.
                rshift = 0;
                rmask = 0;
                gshift = 0;
                gmask = 0;
                bshift = 0;
                bmask = 0;
                ashift = 0;
                amask = 0;
            }
            /// <summary>
            /// SHIFTTBL Constructor.
            /// </summary>
            /// <param name="rs"></param>
            /// <param name="rm"></param>
            /// <param name="gs"></param>
            /// <param name="gm"></param>
            /// <param name="bs"></param>
            /// <param name="bm"></param>
            /// <param name="aS"></param>
            /// <param name="am"></param>
            public SHIFTTBL(int rs, int rm, int gs, int gm, int bs, int bm, int aS, int am)
            {
                rshift = rs;
                rmask = rm;
                gshift = gs;
                gmask = gm;
                bshift = bs;
                bmask = bm;
                ashift = aS;
                amask = am;
            }
        };

        /// <summary>
        /// Offset, in texels, of the largest level of a mipmap of side n: it follows the smaller levels
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private int MipMapOffset(int n)
        {
            // Starts at 1 and adds the area of each halved side down to 1. For n = 8 the loop adds
            // 16, 4 and 1 and returns 22; n = 0 returns 1. Halving truncates, so for n = 6 it adds
            // 9 and 1 and returns 11.
            int s = 1;
            
            while (n != 0)
            {
                n >>= 1;
                s += (n * n);
            }

            return s;
            
        }

        /// <summary>
        /// Twiddling tab
        /// </summary>
        int[] twiddletab = new int[1024];

        /// <summary>
        /// Shifts and masks of each 16-bit pixel format, indexed by PVRPixelFormat
        /// </summary>
        SHIFTTBL[] shifttbl;


        /// <summary>
        /// Initialize twiddling matrix
        /// </summary>
        void InitTwiddletab()
        {
            int i = 0;
            // Entries 0 to 31 spread the five bits of i so that bit k lands at bit 2k: i = 5
            // (101b) becomes 10001b = 17.
            for (i = 0; i < 32; i++)
            {
                // Interleaved "twiddling"
                twiddletab[i] = (i & 0x01) | ((i & 0x02) << 1) | ((i & 0x04) << 2) | ((i & 0x08) << 3) | ((i & 0x10) << 4);
            }
            // Entries 32 to 1023 reuse the first 32 entries: the low five bits spread as before,
            // and the next five bits spread and move up 10 places, so all ten bits of i end at
            // even positions. A decoder ORs twiddletab[y] with twiddletab[x] << 1 to get a Morton
            // index, with y in the even bits and x in the odd bits: (x=1, y=0) gives 2, (x=0, y=1)
            // gives 1, and (1, 1) gives 3.
            for (; i < 0x400; i++)
                // Interleaved "twiddling"
                twiddletab[i] = twiddletab[i & 31] | (twiddletab[(i >> 5) & 31] << 10);
        }

        /// <summary>
        /// MLD文件转换为BMP文件
        /// </summary>
        /// <returns></returns>
        public BitmapFile ConvertToBMP()
        {
            // bitCount sets the row size and the header depth, yet every decoder writes three
            // bytes per texel.
            BitmapFile output = new BitmapFile();

            // useAlpha marks the two formats whose alpha is multiplied into the colour, so the
            // extract methods turn black into transparency for them.
            switch (pixelFormat)
            {
                case PVRPixelFormat.ARGB1555:
                case PVRPixelFormat.ARGB4444:
                    output.bitCount = 24;
                    output.useAlpha = true;
                    break;

                case PVRPixelFormat.RGB565:
                case PVRPixelFormat.YUV422:
                    output.bitCount = 24;
                    output.useAlpha = false;
                    break;

                case PVRPixelFormat.BUMP:
                case PVRPixelFormat.PAL4:
                    output.bitCount = 4;
                    output.useAlpha = false;
                    break;

                case PVRPixelFormat.PAL8:
                    output.bitCount = 8;
                    output.useAlpha = false;
                    break;
                default:
                    output.useAlpha = false;
                    output.bitCount = 24;
                    break;
            }

            // Rows are padded to a multiple of four bytes: width 10 at 24 bits gives 30 + 3 = 33,
            // masked down to 32, then multiplied by height. The row size is widened to long before
            // that multiplication, so the total can be checked against int.MaxValue before the
            // cast.
            long imageBytes = (long)((width * output.bitCount / 8 + 3) & ~3) * height;
            // FitsLayout compares this size with 24-bit rows. At 4 or 8 bits the check passes only
            // where the padded rows come out as long as the 24-bit ones.
            if (imageBytes > int.MaxValue || !FitsLayout(imageBytes))
                throw new System.IO.InvalidDataException("Texture dimensions do not match the texture layout.");

            int imageSize = (int)imageBytes;

            output.fhSize += imageSize;
            output.width = this.width;
            output.height = this.height;
            output.sizeImage = imageSize;
            // The new buffer is zeroed, so any texel a decoder skips stays black.
            output.buffer = new byte[imageSize];

            // extra is a start position counted in texels for DecodeTwiddled, but in bytes for the
            // VQ decoders. There it skips the code book and any smaller mipmap levels.
            switch (this.textureType)
            {
                case PVRTextureType.Twiddled:
                    DecodeTwiddled(output, 0);
                    break;
                case PVRTextureType.TwiddledMipMap:
                    // MipMapOffset skips the smaller levels, so only the largest level is decoded;
                    // width 8 starts at texel 22.
                    DecodeTwiddled(output, MipMapOffset(this.width));
                    break;
                case PVRTextureType.VQ:
                    // 2048 bytes is the code book: 256 entries of four 2-byte texels.
                    DecodeTwiddledVQ(output, 2048);
                    break;
                case PVRTextureType.VQMipMap:
                    // VQ stores one index per 2x2 block, so the smaller levels are counted at half
                    // the side: width 16 gives 2048 + MipMapOffset(8) = 2070.
                    DecodeTwiddledVQ(output, 2048 + MipMapOffset(this.width / 2));
                    break;
                case PVRTextureType.Palettized4:
                    DecodeTwiddled(output, 0);
                    break;
                case PVRTextureType.Palettized4MipMap:
                    // The mipmap offset is halved here: width 8 gives 22 / 2 = 11 texels.
                    DecodeTwiddled(output, MipMapOffset(this.width) / 2);
                    break;
                case PVRTextureType.Palettized8:
                    DecodeTwiddled(output, 0);
                    break;
                case PVRTextureType.Palettized8MipMap:
                    DecodeTwiddled(output, MipMapOffset(this.width));
                    break;
                case PVRTextureType.Rectangle:
                    DecodeRectangle(output);
                    break;
                case PVRTextureType.TwiddledRectangle:
                    DecodeTwiddled(output, 0);
                    break;
                case PVRTextureType.SmallVQ:
                    // DecodeSmallVQ keeps this start only for width 16 and sets its own for widths
                    // 32 and 64.
                    DecodeSmallVQ(output, 128);
                    break;
                case PVRTextureType.SmallVQMipMap:
                    DecodeSmallVQ(output, 128 + MipMapOffset(this.width / 2));
                    break;
            }

            return output;
        }

        /// <summary>
        /// Checks that the texture dimensions fit the decoder of its texture type
        /// and a bitmap buffer of the given size.
        /// </summary>
        /// <param name="imageSize"></param>
        /// <returns></returns>
        private bool FitsLayout(long imageSize)
        {
            // Pitch of the 24-bit rows the decoders write, whatever bitCount ConvertToBMP chose.
            long pitch = ((width * 3) + 3) & ~3;
            bool fitsBuffer = pitch * height <= imageSize;
            // The VQ decoders write a 2x2 block per index and reach the second row through j -
            // pitch, so both sides must be even to stay inside the buffer.
            bool even = (width & 1) == 0 && (height & 1) == 0;

            switch (this.textureType)
            {
                case PVRTextureType.Twiddled:
                case PVRTextureType.TwiddledMipMap:
                case PVRTextureType.Palettized4:
                case PVRTextureType.Palettized4MipMap:
                case PVRTextureType.Palettized8:
                case PVRTextureType.Palettized8MipMap:
                case PVRTextureType.TwiddledRectangle:
                    // The twiddled decoders look up twiddletab[x % size] and twiddletab[y % size],
                    // so each side may be at most its 1024 entries.
                    return fitsBuffer && width <= twiddletab.Length && height <= twiddletab.Length;
                case PVRTextureType.VQ:
                case PVRTextureType.VQMipMap:
                    // VQ looks up x / 2 and y / 2, which allows sides up to 2048, and the whole
                    // 2048-byte code book must be present.
                    return fitsBuffer && even && width <= 2 * twiddletab.Length && height <= 2 * twiddletab.Length && pixelData.Length >= 2048;
                case PVRTextureType.SmallVQ:
                case PVRTextureType.SmallVQMipMap:
                    // DecodeSmallVQ derives its code book size from the width and handles only 16,
                    // 32 and 64.
                    return fitsBuffer && even && (width == 16 || width == 32 || width == 64) && height <= 2 * twiddletab.Length;
                case PVRTextureType.Rectangle:
                    // DecodeRectangle has no bounds check of its own, so every 2-byte texel must
                    // lie inside pixelData.
                    return fitsBuffer && (long)width * height * 2 <= pixelData.Length;
                default:
                    // ConvertToBMP has no decoder for any other type, so nothing is checked for
                    // them.
                    return true;
            }
        }

        /// <summary>
        /// 解码Twiddled
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="extra"></param>
        private void DecodeTwiddled(BitmapFile bmp, int extra)
        {
            SHIFTTBL table = new SHIFTTBL();
            int pitch = 0;

            if (pixelFormat <= PVRPixelFormat.ARGB4444)
            {
                table = shifttbl[(int)pixelFormat];
            }

            pitch = ((width * 3) + 3) & ~3;

            // A rectangle is a row or column of twiddled squares, one after another.
            int size = Math.Min(width, height);

            for (int y = 0; y < height; y++)
            {
                // BMP rows are stored bottom-up, so image row y starts at buffer row height - y -
                // 1.
                int x0 = (height - y - 1) * pitch;

                for (int x = 0; x < width; x++)
                {
                    #region 循环体
                    // size splits a rectangle into squares. For a 16x8 texture size is 8, and
                    // texels with x from 8 to 15 fall in the second square, 64 texels later;
                    // inside a square the Morton index applies. For x = 9, y = 1 this gives 64 +
                    // (1 | 1 << 1) = 67, plus extra.
                    int offset = extra + (x / size + y / size) * size * size + (twiddletab[y % size] | (twiddletab[x % size] << 1));

                    // This fixes images that end prematurely.
                    if (((offset << 1) + 1) < pixelData.Length)
                    {
                        // Each texel is two bytes little-endian, and offset << 1 is the byte
                        // position of its low byte.
                        int color = pixelData[(offset << 1) + 1];
                        color <<= 8;
                        color += pixelData[offset << 1];

                        // ARGB4444 scales each channel by its 4-bit alpha over 15: alpha 0 gives
                        // black, alpha 15 keeps the colour, and alpha 5 gives a third of it.
                        if (pixelFormat == PVRPixelFormat.ARGB4444)
                        {
                            float fA = color >> 12 & 0xf;
                            float alpha = fA / 15.0f;

                            bmp.buffer[x0 + 2] = (byte)(alpha * ((color >> table.rshift) & table.rmask));
                            bmp.buffer[x0 + 1] = (byte)(alpha * ((color >> table.gshift) & table.gmask));
                            bmp.buffer[x0 + 0] = (byte)(alpha * ((color << table.bshift) & table.bmask));
                        }
                        else
                        {
                            // ARGB1555 multiplies each channel by the top bit, so a clear bit
                            // gives black.
                            if (pixelFormat == PVRPixelFormat.ARGB1555)
                            {
                                byte curBit = (byte) ((color >> 15) & 0x1);
                                bmp.buffer[x0 + 2] = (byte)(curBit * ((color >> table.rshift) & table.rmask));
                                bmp.buffer[x0 + 1] = (byte)(curBit * ((color >> table.gshift) & table.gmask));
                                bmp.buffer[x0 + 0] = (byte)(curBit * ((color << table.bshift) & table.bmask));
                            }
                            else
                            {
                                bmp.buffer[x0 + 2] = (byte)((color >> table.rshift) & table.rmask);
                                bmp.buffer[x0 + 1] = (byte)((color >> table.gshift) & table.gmask);
                                bmp.buffer[x0 + 0] = (byte)((color << table.bshift) & table.bmask);
                            }
                        }

                        x0 += 3;
                    }
                    #endregion
                }
            }

        }

        /// <summary>
        /// 解码矩形(Rectangle)
        /// </summary>
        /// <param name="bmp"></param>
        private void DecodeRectangle(BitmapFile bmp)
        {
            SHIFTTBL table = new SHIFTTBL();
            int pitch = 0;

            if (pixelFormat <= PVRPixelFormat.ARGB4444)
            {
                table = shifttbl[(int)pixelFormat];
            }

            pitch = ((width * 3) + 3) & ~3;

            for (int y = 0; y < height; y++)
            {
                // Bottom-up as in DecodeTwiddled: image row y goes to buffer row height - y - 1.
                int toX = (height - y - 1) * pitch;

                for (int x = 0; x < width; x++)
                {
                    #region 循环体
                    // Texels are stored row by row, two bytes each; offset is the high byte and
                    // offset - 1 the low byte. For x = 3, y = 2, width 10 this is ((3 + 20) * 2) +
                    // 1 = 47.
                    int offset = ((x + (y * width)) * 2) + 1;
                    int color = pixelData[offset];
                    color <<= 8;
                    color += pixelData[offset - 1];

                    if (pixelFormat == PVRPixelFormat.ARGB4444)
                    {
                        float fA = color >> 12 & 0xf;
                        float alpha = fA / 15.0f;

                        bmp.buffer[toX + 2] = (byte)(alpha * ((color >> table.rshift) & table.rmask));
                        bmp.buffer[toX + 1] = (byte)(alpha * ((color >> table.gshift) & table.gmask));
                        bmp.buffer[toX + 0] = (byte)(alpha * ((color << table.bshift) & table.bmask));
                    }
                    else
                    {
                        if (pixelFormat == PVRPixelFormat.ARGB1555)
                        {
                            byte curBit = (byte)((color >> 15) & 0x1);
                            bmp.buffer[toX + 2] = (byte)(curBit * ((color >> table.rshift) & table.rmask));
                            bmp.buffer[toX + 1] = (byte)(curBit * ((color >> table.gshift) & table.gmask));
                            bmp.buffer[toX + 0] = (byte)(curBit * ((color << table.bshift) & table.bmask));
                        }
                        else
                        {
                            bmp.buffer[toX + 2] = (byte)((color >> table.rshift) & table.rmask);
                            bmp.buffer[toX + 1] = (byte)((color >> table.gshift) & table.gmask);
                            bmp.buffer[toX + 0] = (byte)((color << table.bshift) & table.bmask);
                        }
                    }

                    toX += 3;
                    #endregion
                }
            }

        }

        /// <summary>
        /// 解码TwiddledVQ
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="extra"></param>
        private void DecodeTwiddledVQ(BitmapFile bmp, int extra)
        {
            // The decoded code book: 256 entries of four texels, three BGR bytes per texel, 3072
            // bytes in all.
            byte[] tempBuffer = new byte[256 * 4 * 3];
            int pitch = 0;
            SHIFTTBL table = new SHIFTTBL();

            int j = 0;

            if (pixelFormat <= PVRPixelFormat.ARGB4444)
            {
                table = shifttbl[(int)pixelFormat];
            }

            // i also advances inside the body, so each pass reads one little-endian colour; 1024
            // colours come from the first 2048 bytes, and j fills tempBuffer three bytes at a
            // time.
            for (int i = 0; i < 2048; i++)
            {
                int color = pixelData[i++];
                color += (256 * pixelData[i]);

                if (pixelFormat == PVRPixelFormat.ARGB4444)
                {
                    float fA = color >> 12 & 0xf;
                    float alpha = fA / 15.0f;

                    tempBuffer[j + 2] = (byte)(alpha * ((color >> table.rshift) & table.rmask));
                    tempBuffer[j + 1] = (byte)(alpha * ((color >> table.gshift) & table.gmask));
                    tempBuffer[j + 0] = (byte)(alpha * ((color << table.bshift) & table.bmask));
                }
                else
                {
                    if (pixelFormat == PVRPixelFormat.ARGB1555)
                    {
                        byte curBit = (byte)((color >> 15) & 0x1);
                        tempBuffer[j + 2] = (byte)(curBit * ((color >> table.rshift) & table.rmask));
                        tempBuffer[j + 1] = (byte)(curBit * ((color >> table.gshift) & table.gmask));
                        tempBuffer[j + 0] = (byte)(curBit * ((color << table.bshift) & table.bmask));
                    }
                    else
                    {
                        tempBuffer[j + 2] = (byte)((color >> table.rshift) & table.rmask);
                        tempBuffer[j + 1] = (byte)((color >> table.gshift) & table.gmask);
                        tempBuffer[j + 0] = (byte)((color << table.bshift) & table.bmask);
                    }
                }

                j += 3;
            }

            // Get the pitch:
            pitch = (width * 3 + 3) & ~3;

            // Each step covers two rows and two columns, one code per 2x2 block.
            for (int y = 0; y < height; y += 2)
            {
                j = (height - y - 1) * pitch;   // <-- flipped vertical image data
                for (int x = 0; x < width; x += 2)
                {
                    // One index byte per block, found by the Morton order of the block
                    // coordinates. An index past the data is skipped and its four texels stay
                    // black.
                    int dataIndex = extra + (twiddletab[y / 2] | (twiddletab[x / 2] << 1));
                    if (dataIndex >= pixelData.Length)
                    {
                        j += 6;
                        continue;
                    }

                    // Each code is 12 bytes, holding texels 0 to 3 at +0, +3, +6 and +9 in Morton
                    // order inside the block, where the texel number is y + 2x. Index 5 starts at
                    // byte 60.
                    var offset = pixelData[dataIndex] * 4 * 3;

                    // Texels 0 and 2 go to image row y, at columns x and x + 1.
                    bmp.buffer[j + 0] = tempBuffer[offset + 0 + 0];
                    bmp.buffer[j + 1] = tempBuffer[offset + 0 + 1];
                    bmp.buffer[j + 2] = tempBuffer[offset + 0 + 2];
                    bmp.buffer[j + 3] = tempBuffer[offset + 0 + 6];
                    bmp.buffer[j + 4] = tempBuffer[offset + 0 + 7];
                    bmp.buffer[j + 5] = tempBuffer[offset + 0 + 8];

                    // In the bottom-up buffer, j - pitch is image row y + 1; texels 1 and 3 go
                    // there.
                    bmp.buffer[j - (pitch) + 0] = tempBuffer[offset + 0 + 3];
                    bmp.buffer[j - (pitch) + 1] = tempBuffer[offset + 0 + 4];
                    bmp.buffer[j - (pitch) + 2] = tempBuffer[offset + 0 + 5];
                    bmp.buffer[j - (pitch) + 3] = tempBuffer[offset + 0 + 9];
                    bmp.buffer[j - (pitch) + 4] = tempBuffer[offset + 0 + 10];
                    bmp.buffer[j - (pitch) + 5] = tempBuffer[offset + 0 + 11];

                    j += 6;
                }
            }
        }

        /// <summary>
        /// 解码SmallVQ
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="extra"></param>
        private void DecodeSmallVQ(BitmapFile bmp, int extra)
        {
            int pitch = 0;
            int j = 0;
            int codesize = 0;
            SHIFTTBL table = new SHIFTTBL();

            // The code book size in bytes and the index start depend on the width. Width 16 keeps
            // the caller's extra with 128 bytes. Width 32 uses 256, or 512 + MipMapOffset(16) =
            // 598 with a 512-byte book when the caller passed a mipmap start above 128. Width 64
            // uses 1024 for both types.
            if (width == 16)
            {
                codesize = 128;
            }
            else if (width == 32)
            {
                if (extra > 128)
                {
                    extra = 512 + MipMapOffset(width / 2);
                    codesize = 512;
                }
                else
                {
                    extra = 256;
                    codesize = 256;
                }

            }
            else if (width == 64)
            {
                extra = 1024;
                codesize = 1024;
            }

            // The code book loop reads pixelData[0] to pixelData[codesize - 1], so that much data
            // must be present.
            if (pixelData.Length < codesize)
                throw new System.IO.InvalidDataException("Texture data is shorter than its code book.");

            // Each 2-byte colour becomes 3 bytes, so the loop fills 1.5 * codesize bytes and the
            // rest stays zero.
            byte[] codes = new byte[4 * codesize];

            if (pixelFormat <= PVRPixelFormat.ARGB4444)
            {
                table = shifttbl[(int)pixelFormat];
            }

            // As in DecodeTwiddledVQ, i advances twice per pass and reads one little-endian
            // colour.
            for (int i = 0; i < codesize; i++)
            {
                ushort uiColor = pixelData[i++];
                uiColor += (ushort)(256 * pixelData[i]);

                if (pixelFormat == PVRPixelFormat.ARGB4444)
                {
                    float fA = uiColor >> 12 & 0xf;
                    float alpha = fA / 15.0f;

                    codes[j + 2] = (byte) (alpha * ((uiColor >> table.rshift) & table.rmask));
                    codes[j + 1] = (byte) (alpha * ((uiColor >> table.gshift) & table.gmask));
                    codes[j] = (byte) (alpha * ((uiColor << table.bshift) & table.bmask));


                }
                else
                {
                    if (pixelFormat == PVRPixelFormat.ARGB1555)
                    {
                        byte curBit = (byte)((uiColor >> 15) & 0x1);
                        codes[j + 2] = (byte)(curBit * ((uiColor >> table.rshift) & table.rmask));
                        codes[j + 1] = (byte)(curBit * ((uiColor >> table.gshift) & table.gmask));
                        codes[j] = (byte)(curBit * ((uiColor << table.bshift) & table.bmask));
                    }
                    else
                    {
                        codes[j + 2] = (byte)((uiColor >> table.rshift) & table.rmask);
                        codes[j + 1] = (byte)((uiColor >> table.gshift) & table.gmask);
                        codes[j] = (byte)((uiColor << table.bshift) & table.bmask);
                    }
                }

                j += 3;
            }

            pitch = (width * 3 + 3) & ~3;

            for (int y = 0; y < height; y += 2)
            {
                j = (height - y - 1) * pitch;

                for (int x = 0; x < width; x += 2)
                {
                    // Indices past the data are skipped and their 2x2 texels stay black.
                    int offset = extra + (twiddletab[y / 2] | twiddletab[x / 2] << 1);
                    if (offset >= pixelData.Length)
                    {
                        j += 6;
                        continue;
                    }

                    int index = pixelData[offset];
                    // The index is masked by width * 2 - 1 (31 for width 16, 63 for 32, 127 for
                    // 64) and scaled to a 12-byte code. Index 0x45 at width 32 becomes 5, so ix =
                    // 60.
                    int ix = (index & (width*2-1)) * 3 * 4;

                    // Same placement as the VQ decoder: texels 0 and 2 go on row y, texels 1 and 3
                    // on the row above in the buffer.
                    bmp.buffer[j + 0] = codes[ix + 0 + 0];
                    bmp.buffer[j + 1] = codes[ix + 0 + 1];
                    bmp.buffer[j + 2] = codes[ix + 0 + 2];
                    bmp.buffer[j + 3] = codes[ix + 0 + 6];
                    bmp.buffer[j + 4] = codes[ix + 0 + 7];
                    bmp.buffer[j + 5] = codes[ix + 0 + 8];

                    bmp.buffer[j - (pitch) + 0] = codes[ix + 0 + 3];
                    bmp.buffer[j - (pitch) + 1] = codes[ix + 0 + 4];
                    bmp.buffer[j - (pitch) + 2] = codes[ix + 0 + 5];
                    bmp.buffer[j - (pitch) + 3] = codes[ix + 0 + 9];
                    bmp.buffer[j - (pitch) + 4] = codes[ix + 0 + 10];
                    bmp.buffer[j - (pitch) + 5] = codes[ix + 0 + 11];

                    j += 6;
                }
            }
        }

        /// <summary>
        /// Writes the texture as a GBIX/PVRT file to fileName.
        /// </summary>
        public void Save()
        {
            // Writes the 32-byte header in the layout LoadFromStream reads, then pixelData. With
            // ASCII encoding each magic character is one byte, and the integers are written
            // little-endian.
            System.IO.FileStream outFile = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            System.IO.BinaryWriter b = new System.IO.BinaryWriter(outFile, System.Text.Encoding.ASCII);

            b.Write("GBIX".ToCharArray());
            b.Write(this.headerSize);
            b.Write(this.globalIndex);

            b.Write(this.unknown1);

            b.Write("PVRT".ToCharArray());
            b.Write(this.dataSize);

            b.Write((byte)this.pixelFormat);
            b.Write((byte)this.textureType);

            b.Write(this.unknown2);

            b.Write(this.width);
            b.Write(this.height);

            b.Write(this.pixelData);

            // Closing the writer also closes the file stream.
            b.Close();
        }

        /// <summary>
        /// Overwrites the record in place at offset, the position of its GBIX marker. pixelData
        /// must keep its original length or the bytes after the record change. The writer is not
        /// closed, so outFile stays open for the caller.
        /// </summary>
        public void SaveToFileOffset(System.IO.FileStream outFile)
        {
            System.IO.BinaryWriter b = new System.IO.BinaryWriter(outFile, System.Text.Encoding.ASCII);

            b.BaseStream.Seek((long)this.offset, System.IO.SeekOrigin.Begin);

            b.Write("GBIX".ToCharArray());
            b.Write(this.headerSize);
            b.Write(this.globalIndex);

            b.Write(this.unknown1);

            b.Write("PVRT".ToCharArray());
            b.Write(this.dataSize);

            b.Write((byte)this.pixelFormat);
            b.Write((byte)this.textureType);

            b.Write(this.unknown2);

            b.Write(this.width);
            b.Write(this.height);

            b.Write(this.pixelData);
        }

        /// <summary>
        /// Writes the texture info to the start of the stream.
        /// </summary>
        /// <param name="b"></param>
        public void WriteHeaderInfo(System.IO.BinaryWriter b)
        {
            // Writes only the 32 header bytes, at position 0, and leaves everything after them as
            // it was.
            b.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);

            b.Write("GBIX".ToCharArray());
            b.Write(this.headerSize);
            b.Write(this.globalIndex);

            b.Write(this.unknown1);

            b.Write("PVRT".ToCharArray());
            b.Write(this.dataSize);

            b.Write((byte)this.pixelFormat);
            b.Write((byte)this.textureType);

            b.Write(this.unknown2);

            b.Write(this.width);
            b.Write(this.height);
        }

        /// <summary>
        /// LoadFromStream closes the reader on its own failure paths; the Close here also covers
        /// success, so the file is closed whenever a result comes back.
        /// </summary>
        public bool LoadFromFile(string fName)
        {
            System.IO.FileStream inFile = new System.IO.FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            System.IO.BinaryReader b = new System.IO.BinaryReader(inFile, System.Text.Encoding.ASCII);

            bool result = LoadFromStream(b);
            b.Close();
            return result;
        }

        /// <summary>
        /// Reads the same 32-byte header as TextureFile.LoadFile, but from the stream's current
        /// position, and checks both magics. On failure it closes the reader and with it the
        /// caller's stream.
        /// </summary>
        public bool LoadFromStream(System.IO.BinaryReader b)
        {
            char[] fileId = b.ReadChars(4);

            if (fileId[0] != 'G' || fileId[1] != 'B' || fileId[2] != 'I' || fileId[3] != 'X')
            {
                b.Close();
                return false;
            }

            this.headerSize = b.ReadUInt32();
            this.globalIndex = b.ReadUInt32();

            this.unknown1 = b.ReadUInt32();

            char[] pvrt = b.ReadChars(4);

            if (pvrt[0] != 'P' || pvrt[1] != 'V' || pvrt[2] != 'R' || pvrt[3] != 'T')
            {
                b.Close();
                return false;
            }

            this.dataSize = b.ReadUInt32();
            this.pixelFormat = (PVRPixelFormat)b.ReadByte();
            this.textureType = (PVRTextureType)b.ReadByte();

            this.unknown2 = b.ReadUInt16();

            this.width = b.ReadUInt16();
            this.height = b.ReadUInt16();

            // dataSize counts the 8 bytes just read. A value under 8 would wrap the unsigned
            // subtraction, the int bound makes the cast valid, and on seekable streams the body
            // must fit in what remains. dataSize 0x108 reads 256 bytes.
            if (this.dataSize < 8 || this.dataSize - 8 > int.MaxValue ||
                (b.BaseStream.CanSeek && this.dataSize - 8 > b.BaseStream.Length - b.BaseStream.Position))
            {
                b.Close();
                return false;
            }

            // On a stream that cannot seek, ReadBytes returns fewer bytes if the stream ends
            // early.
            this.pixelData = b.ReadBytes((int)this.dataSize - 8);

            return true;
        }
    }

    /// <summary>
    /// 位图文件
    /// </summary>
    public class BitmapFile
    {
        /// <summary>
        /// The fields mirror the BMP file header (type to offBits) and the info header (biSize to
        /// clrImportant). WriteToStream takes fhSize, offBits, width, height, bitCount and
        /// sizeImage from here and writes constants for the rest.
        /// </summary>
        public short type;
        public int fhSize;
        public short r1;
        public short r2;
        public int offBits;

        public int biSize;
        public int width;
        public int height;
        public short bitPlanes;
        /// <summary>
        /// Set by ConvertToBMP to 24, 8 or 4 and written as the header's bit depth.
        /// </summary>
        public short bitCount;
        public int compression;
        public int sizeImage;
        public int xPels;
        public int yPels;
        public int clrUsed;
        public int clrImportant;

        /*
         * The bit planes are blurred together once I/O takes place, but we still have to put this
         * information in the structure in order to save the file properly. 
         */

        /// <summary>
        /// 完整路径名
        /// </summary>
        public string fileName;

        /// <summary>
        /// 使用Alpha
        /// </summary>
        public bool useAlpha;

        /// <summary>
        /// 字节流
        /// </summary>
        public byte[] buffer;

        /// <summary>
        /// 构造函数
        /// </summary>
        public BitmapFile()
        {
            fileName = "";

            type = unchecked((short)0x4D42);  // this equates to "BM"
            fhSize = 40;    /*
                             * We only need the info_header size, since there
                             * is no file header in a PVR/GBIX structure, or in a .NET Bitmap class.
                             */
            r1 = 0;
            r2 = 0;

            bitCount = 0;

            offBits = 54;               // 54 bytes = (sizeof(BitmapFileInfo))
            biSize = 40;                // (sizeof(BitmapInfoHeader))
            width = 0;
            height = 0;
            bitPlanes = 1;              // always for PVRs
            compression = 0;            // PVR/GBIX has no such compression method
            sizeImage = 0;
            xPels = 0;                  // I don't know jack about these,
            yPels = 0;                  // so they should be blank.
            clrUsed = 0;
            clrImportant = 0;

            useAlpha = false;
        }
        /// <summary>
        /// Emits a 14-byte file header and a 40-byte info header, 54 bytes in all, which matches
        /// offBits, followed by buffer. A positive height marks the rows as bottom-up, the order
        /// the decoders fill.
        /// </summary>
        void WriteToStream(System.IO.Stream str)
        {
            System.IO.BinaryWriter output = new System.IO.BinaryWriter(str);
            output.Write((byte)'B');
            output.Write((byte)'M');

            output.Write(fhSize);
            // Four zero bytes for the two reserved shorts.
            output.Write(0);

            // offBits goes out as a 4-byte little-endian value built from its low byte, which
            // holds 54.
            output.Write((byte)offBits);
            output.Write((byte)0);
            output.Write((byte)0);
            output.Write((byte)0);

            // The info header size, 40, as four bytes.
            output.Write((byte)40);
            output.Write((byte)0);
            output.Write((byte)0);
            output.Write((byte)0);

            // Width and height are 4-byte signed values; BMP readers take a positive height as
            // bottom-up rows.
            output.Write(width);
            output.Write(height);

            // One colour plane as a 2-byte value, then bitCount as 2 bytes.
            output.Write((byte)1);
            output.Write((byte)0);

            output.Write((byte)bitCount);
            output.Write((byte)0);

            // Compression 0, meaning uncompressed rows.
            output.Write(0);

            output.Write(sizeImage);

            // The resolution and colour-count fields, all zero.
            output.Write(0);
            output.Write(0);
            output.Write(0);
            output.Write(0);

            output.Write(buffer);
            
        }
        /// <summary>
        /// The writer is not closed, so memStr stays open and positioned after the last byte
        /// written.
        /// </summary>
        public void WriteToMemoryStream(System.IO.MemoryStream memStr)
        {
            WriteToStream(memStr);
        }

        /// <summary>
        /// Creates or truncates fileName and writes the same bytes WriteToMemoryStream produces.
        /// </summary>
        public void Save()
        {
            /*
                * At this point, we create a new file and start writing to the byte stream.
                * We assume that the PVR has already been converted in the above section.
                * Now we write it to file using the BinaryWriter class to prevent
                * endianness errors. 
                * 
                * For each image in a TextureFile, we'll create and use a new bitmap stream
                * to write to its own file. 
            */
            System.IO.FileStream outFile = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            WriteToStream(outFile);
            outFile.Close();


        }
    }

    /// <summary>
    /// MLD文件
    /// </summary>
    public class TextureFile
    {
        /// <summary>
        /// PVRImage objects, in the order their GBIX markers appear in the file.
        /// </summary>
        public System.Collections.ArrayList images;

        /// <summary>
        /// Filename of the original container
        /// </summary>
        string fileName;

        public TextureFile()
        {
            // 100 is only the starting capacity; the list grows as needed.
            images = new System.Collections.ArrayList(100);
        }
        public void LoadFile(string fileName)
        {
            this.fileName = fileName;

            System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

            byte[] fileContents = new byte[fs.Length];

            fs.Read(fileContents, 0, (int)fs.Length);
            fs.Close();

            // Each byte becomes one char of the same value, so IndexOf can search for the marker
            // and each char casts straight back to its byte.
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();

            foreach (byte bt in fileContents)
                strBuilder.Append((char)bt);

            string fileContStr = strBuilder.ToString();

            int index = 0;
            int imageIndex = 1;

            // Base name for the images: the container path with its extension removed.
            strBuilder = new System.Text.StringBuilder(System.IO.Path.ChangeExtension(fileName, null));

            // Each search resumes after the last texel copied, so a GBIX inside texel data is not
            // matched. Header fields are put together little-endian, one byte at a time.
            while ((index = fileContStr.IndexOf("GBIX", index)) != -1)
            {
                // Images are numbered from 1, so a.mld gives a-1.pvr, a-2.pvr and so on.
                PVRImage tempImage = new PVRImage(strBuilder.ToString() + "-" + imageIndex++ + ".pvr");
                tempImage.offset = (ulong)index;
                // The fixed header is 32 bytes from the marker: four bytes each for GBIX,
                // headerSize, globalIndex, unknown1, PVRT and dataSize, then one byte each for
                // format and type, and two bytes each for unknown2, width and height.
                if (fileContStr.Length - index < 32)
                    throw new System.IO.InvalidDataException("Texture header extends past the end of the file.");
                index += 4;

                tempImage.headerSize = (uint)(byte)fileContStr[index++];
                tempImage.headerSize += ((uint)(byte)fileContStr[index++]) << 8;
                tempImage.headerSize += ((uint)(byte)fileContStr[index++]) << 16;
                tempImage.headerSize += ((uint)(byte)fileContStr[index++]) << 24;

                tempImage.globalIndex = (uint)(byte)fileContStr[index++];
                tempImage.globalIndex += ((uint)(byte)fileContStr[index++]) << 8;
                tempImage.globalIndex += ((uint)(byte)fileContStr[index++]) << 16;
                tempImage.globalIndex += ((uint)(byte)fileContStr[index++]) << 24;

                tempImage.unknown1 = (uint)(byte)fileContStr[index++];
                tempImage.unknown1 += ((uint)(byte)fileContStr[index++]) << 8;
                tempImage.unknown1 += ((uint)(byte)fileContStr[index++]) << 16;
                tempImage.unknown1 += ((uint)(byte)fileContStr[index++]) << 24;

                // The PVRT marker is skipped, not compared.
                index += 4;

                tempImage.dataSize = (uint)(byte)fileContStr[index++];
                tempImage.dataSize += ((uint)(byte)fileContStr[index++]) << 8;
                tempImage.dataSize += ((uint)(byte)fileContStr[index++]) << 16;
                tempImage.dataSize += ((uint)(byte)fileContStr[index++]) << 24;

                tempImage.pixelFormat = (PVRPixelFormat)(byte)fileContStr[index++];
                tempImage.textureType = (PVRTextureType)(byte)fileContStr[index++];

                tempImage.unknown2 = (ushort)(byte)fileContStr[index++];
                tempImage.unknown2 += (ushort)((byte)fileContStr[index++] << 8);

                tempImage.width = (ushort)(byte)fileContStr[index++];
                tempImage.width += (ushort)((byte)fileContStr[index++] << 8);
                tempImage.height = (ushort)(byte)fileContStr[index++];
                tempImage.height += (ushort)((byte)fileContStr[index++] << 8);

                // The texel data is dataSize - 8 bytes and must end inside the file. A short or
                // cut-off record throws, and the images found before it stay in the list.
                if (tempImage.dataSize < 8 || tempImage.dataSize - 8 > fileContStr.Length - index)
                    throw new System.IO.InvalidDataException("Texture data extends past the end of the file.");

                tempImage.pixelData = new byte[tempImage.dataSize - 8];

                for (int i = 0; i < tempImage.dataSize - 8; i++)
                    tempImage.pixelData[i] = (byte)fileContStr[index++];

                this.images.Add(tempImage);
            }
        }
    }

    /// <summary>
    /// PVR的像素格式
    /// </summary>
    public enum PVRPixelFormat : int
    {
        /// <summary>
        /// 像素格式: ARGB1555
        /// </summary>
        ARGB1555 = 0x00,
        /// <summary>
        /// 像素格式: RGB565
        /// </summary>
        RGB565 = 0x01,
        /// <summary>
        /// 像素格式: ARGB4444
        /// </summary>
        ARGB4444 = 0x02,
        /// <summary>
        /// 像素格式: YUV422
        /// </summary>
        YUV422 = 0x03,
        /// <summary>
        /// 像素格式: BUMP
        /// </summary>
        BUMP = 0x04,
        /// <summary>
        /// 像素格式: PAL4
        /// </summary>
        PAL4 = 0x05,
        /// <summary>
        /// 像素格式: PAL8
        /// </summary>
        PAL8 = 0x06
    }

    /// <summary>
    /// PVR的纹理类型
    /// </summary>
    public enum PVRTextureType : int
    {
        /// <summary>
        /// 纹理类型: Twiddled
        /// </summary>
        Twiddled = 0x01,
        /// <summary>
        /// 纹理类型: TwiddledMipMap
        /// </summary>
        TwiddledMipMap = 0x02,
        /// <summary>
        /// 纹理类型: TwiddledRectangle
        /// </summary>
        TwiddledRectangle = 0x0D,
        /// <summary>
        /// 纹理类型: VQ
        /// </summary>
        VQ = 0x03,
        /// <summary>
        /// 纹理类型: VQMipMap
        /// </summary>
        VQMipMap = 0x04,
        /// <summary>
        /// 纹理类型: SmallVQ
        /// </summary>
        SmallVQ = 0x10,
        /// <summary>
        /// 纹理类型: SmallVQMipMap
        /// </summary>
        SmallVQMipMap = 0x11,
        /// <summary>
        /// 纹理类型: Palettized4
        /// </summary>
        Palettized4 = 0x05,
        /// <summary>
        /// 纹理类型: Palettized4MipMap
        /// </summary>
        Palettized4MipMap = 0x06,
        /// <summary>
        /// 纹理类型: Palettized8
        /// </summary>
        Palettized8 = 0x07,
        /// <summary>
        /// 纹理类型: Palettized8MipMap
        /// </summary>
        Palettized8MipMap = 0x08,
        /// <summary>
        /// 纹理类型: Rectangle
        /// </summary>
        Rectangle = 0x09,
        /// <summary>
        /// 纹理类型: Stride
        /// </summary>
        Stride = 0x0B,
        /// <summary>
        /// BMP格式,内嵌4444 ARGB头像文件
        /// </summary>
        BMP = 0xE,
    }

    /// <summary>
    /// 纹理提取类
    /// </summary>
    public class TextureExtract
    {
        /// <summary>
        /// 提取到文件
        /// </summary>
        /// <param name="mldFileName">mld文件名</param>
        /// <param name="outputDir">输出目录</param>
        public static void ExtractToFile(string mldFileName, string outputDir)
        {
            // Output paths are built by concatenation, so the directory must end in a separator.
            if (!outputDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                outputDir += System.IO.Path.DirectorySeparatorChar;

            TextureFile mldFile = new TextureFile();
            mldFile.LoadFile(mldFileName);

            // An exception from ConvertToBMP or from saving ends the loop; PNGs already written
            // stay on disk.
            foreach (PVRImage tempImage in mldFile.images)
            {
                /*
                 * Once the file is loaded, we have to convert it to a BMP and put it in a byte
                 * stream to write out to a file. We'll do this while we're converting the image.
                 * 
                 * We'll be converting the PVR to a BITMAP file in memory.
                 */

                BitmapFile thisImage = tempImage.ConvertToBMP();
                System.IO.MemoryStream memStream = new System.IO.MemoryStream();

                // memStream now holds a whole BMP file, headers and rows, for System.Drawing to
                // decode.
                thisImage.WriteToMemoryStream(memStream);

                System.Drawing.Bitmap bitMap = new System.Drawing.Bitmap(memStream);

                if (thisImage.useAlpha)
                {
                    // libgdiplus keys a 24-bit bitmap's black to opaque white: key a 32-bit copy
                    bitMap = new System.Drawing.Bitmap(bitMap);
                    // Every pure black pixel turns transparent. That covers texels whose alpha
                    // decoded to zero, and also any opaque black ones.
                    bitMap.MakeTransparent(System.Drawing.Color.Black);
                }
                

                // The PNG takes the image's generated name, so a-1.pvr becomes a-1.png in
                // outputDir.
                string path = outputDir + System.IO.Path.GetFileNameWithoutExtension(tempImage.fileName) + ".png";
                bitMap.Save(path, System.Drawing.Imaging.ImageFormat.Png);

                // The stream is closed only after the bitmap has been saved.
                memStream.Close();
            }
        }

        /// <summary>
        /// 提取到内存缓冲区
        /// </summary>
        /// <param name="mldFileName">mld文件</param>
        /// <returns></returns>
        public static System.Collections.ArrayList ExtractToMemory(string mldFileName)
        {
            // Returns one Bitmap per texture in file order; the caller owns them and should
            // dispose them.
            TextureFile mldFile = new TextureFile();
            mldFile.LoadFile(mldFileName);

            System.Collections.ArrayList result = new System.Collections.ArrayList(mldFile.images.Count);
            foreach (PVRImage tempImage in mldFile.images)
            {
                BitmapFile thisImage = tempImage.ConvertToBMP();
                // memStream is not closed, since a Bitmap built from a stream may read from it for
                // as long as it exists.
                System.IO.MemoryStream memStream = new System.IO.MemoryStream();

                thisImage.WriteToMemoryStream(memStream);

                System.Drawing.Bitmap bitMap = new System.Drawing.Bitmap(memStream);

                if (thisImage.useAlpha)
                {
                    // libgdiplus keys a 24-bit bitmap's black to opaque white: key a 32-bit copy
                    bitMap = new System.Drawing.Bitmap(bitMap);
                    // As in ExtractToFile, this also makes opaque black pixels transparent.
                    bitMap.MakeTransparent(System.Drawing.Color.Black);
                }

                result.Add(bitMap);
            }
            return result;
        }
    }
}
