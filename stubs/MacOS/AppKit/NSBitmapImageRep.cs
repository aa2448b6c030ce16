/* Stand-in for AppKit's NSBitmapImageRep: bitmaps through ImageSharp. */
#nullable enable
using System.IO;
using Foundation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;

namespace AppKit;

/// <summary>
/// A decoded bitmap that can be encoded as TIFF or BMP.
/// </summary>
public class NSBitmapImageRep : NSObject
{
    private readonly Image<Rgba32> image;

    /// <summary>
    /// Decodes the image file in the data; throws on bad data.
    /// </summary>
    public NSBitmapImageRep(NSData data) => image = Image.Load<Rgba32>(data.ToArray());

    /// <summary>
    /// The image encoded as a TIFF file.
    /// </summary>
    public NSData TiffRepresentation => Encode(new TiffEncoder());

    /// <summary>
    /// The image encoded as a 32-bit BMP file, file header included.
    /// </summary>
    public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType) =>
        Encode(new BmpEncoder { BitsPerPixel = BmpBitsPerPixel.Pixel32 });

    private NSData Encode(IImageEncoder encoder)
    {
        using var stream = new MemoryStream();
        image.Save(stream, encoder);
        return NSData.FromArray(stream.ToArray());
    }

    /// <summary>
    /// Releases the image.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            image.Dispose();
        }
        base.Dispose(disposing);
    }
}
