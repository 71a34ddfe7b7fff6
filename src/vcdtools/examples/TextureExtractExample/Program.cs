/*
 * Command-line sample that takes a container path and an output folder, prints each texture's
 * name, offset, format, layout and size, then writes the textures into the folder as PNG files.
 */
using System;

namespace pelraro.TextureExtract.Example
{
    /// <summary>
    /// Lists the textures of a container file and extracts them as PNG files.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TextureExtractExample <container file> <output folder>");
                return 1;
            }

            TextureFile container = new TextureFile();
            container.LoadFile(args[0]);

            foreach (PVRImage image in container.images)
                Console.WriteLine("{0} at {1}: {2} {3} {4}x{5}", image.fileName, image.offset, image.pixelFormat, image.textureType, image.width, image.height);

            // ExtractToFile reads the container again from its path; the count printed afterwards
            // comes from the first load, not from this call.
            TextureExtract.ExtractToFile(args[0], args[1]);
            Console.WriteLine("Wrote {0} PNG files to {1}", container.images.Count, args[1]);
            return 0;
        }
    }
}
