/*
 * Reads screenshots and copied file paths from clipboard data and saves images, keeping every
 * image within 32 megapixels and every PNG byte stream within 64 MiB. PNG data is preferred: its
 * 33-byte header is checked for signature, IHDR and dimensions before the rest is buffered and
 * decoded. A plain bitmap is used only when no PNG is offered. Both paths end in Copy, which
 * redraws the image onto a new 32-bit ARGB bitmap over white, so the caller owns an independent
 * result. Save writes through a file stream that refuses existing files and any growth past 64
 * MiB.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class ClipboardPartListImage
    {
        /// <summary>
        /// Compared against width times height. For example, 8000 x 4000 is exactly 32,000,000 and
        /// passes, while 8000 x 4001 is refused.
        /// </summary>
        internal const long MaxPixels = 32000000L;
        internal static bool HasImage(IDataObject data)
        {
            return data != null && (data.GetDataPresent("PNG",false) || data.GetDataPresent(DataFormats.Bitmap,true));
        }
        internal static string CopiedFile(IDataObject data)
        {
            // Only the first dropped path is returned, and only if that file exists.
            // ExternalException and ArgumentException from the data object turn into null.
            try{if(data==null||!data.GetDataPresent(DataFormats.FileDrop,false))return null;
                string[] paths=data.GetData(DataFormats.FileDrop,false) as string[];
                return paths!=null&&paths.Length>0&&!string.IsNullOrWhiteSpace(paths[0])&&File.Exists(paths[0])?paths[0]:null;}
            catch(ExternalException){return null;}catch(ArgumentException){return null;}
        }
        internal static bool HasText(IDataObject data)
        {
            return data!=null&&(data.GetDataPresent(DataFormats.UnicodeText,true)||data.GetDataPresent(DataFormats.Text,true));
        }
        /// <summary>
        /// Unlike HasText, which only asks whether a format is offered, this fetches the text and
        /// rejects blank content. Unicode text is tried before plain text.
        /// </summary>
        internal static bool HasUsableText(IDataObject data)
        {
            return data!=null&&((data.GetDataPresent(DataFormats.UnicodeText,true)&&!string.IsNullOrWhiteSpace(
                    data.GetData(DataFormats.UnicodeText,true) as string))||(data.GetDataPresent(DataFormats.Text,true)&&
                    !string.IsNullOrWhiteSpace(data.GetData(DataFormats.Text,true) as string)));
        }
        internal static Bitmap Read(IDataObject data)
        {
            return ReadCore(data,false);
        }
        /// <summary>
        /// Passing true makes ReadCore dispose the bitmap it took from the data object once the
        /// copy is made. Read leaves that bitmap to the caller.
        /// </summary>
        internal static Bitmap ReadOwnedNativeClipboard(IDataObject data)
        {
            return ReadCore(data,true);
        }
        /// <summary>
        /// data must not be null. PNG is tried first, as either a byte array or a stream, and the
        /// Bitmap format is used only when no PNG is offered.
        /// </summary>
        private static Bitmap ReadCore(IDataObject data,bool ownsMaterializedBitmap)
        {
            if(data.GetDataPresent("PNG",false)){object raw=data.GetData("PNG",false);byte[] bytes=raw as byte[];Stream stream=raw as Stream;
                // A byte array over 67,108,864 bytes (64 MiB) is refused before decoding. The
                // array is wrapped read-only rather than copied.
                if(bytes!=null){if(bytes.LongLength>67108864L)throw TooLarge();using(MemoryStream ms=new MemoryStream(bytes,false))return ReadPng(ms);}
                if(stream==null||!stream.CanRead)throw new InvalidDataException("The clipboard PNG could not be read. Copy the screenshot again.");
                // A seekable stream is read from its start and put back at its earlier position
                // afterwards, even on failure, because the stream stays with the data object. A
                // non-seekable stream is read from wherever it currently is.
                long restore=stream.CanSeek?stream.Position:0;
                try{if(stream.CanSeek){if(stream.Length>67108864L)throw TooLarge();stream.Position=0;}return ReadPng(stream);}
                finally{if(stream.CanSeek)stream.Position=restore;}}
            Image source=data.GetData(DataFormats.Bitmap,true) as Image;
            try{if(source==null)throw new InvalidDataException("The clipboard image could not be read. Copy the screenshot again.");
                return Copy(source);}
            finally{if(ownsMaterializedBitmap&&source!=null)source.Dispose();}
        }
        private static Bitmap ReadPng(Stream input)
        {
            // 33 bytes cover the whole first chunk: the 8-byte signature, a 4-byte length, a
            // 4-byte type, 13 bytes of IHDR data and a 4-byte CRC. Width and height sit at offsets
            // 16 and 20.
            using(MemoryStream owned=new MemoryStream()){byte[] header=new byte[33];int at=0;
                while(at<header.Length){int n=input.Read(header,at,header.Length-at);
                    if(n==0)throw new InvalidDataException("The clipboard PNG header could not be read. Copy the screenshot again.");
                    at+=n;}
                byte[] sig={0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A};
                for(int i=0;i<sig.Length;i++)if(header[i]!=sig[i])throw new InvalidDataException("The clipboard PNG signature is invalid. Copy the screenshot again.");
                // Bytes 8 to 15 must be a chunk length of 13 followed by the ASCII type IHDR,
                // which PNG requires as the first chunk.
                if(header[8]!=0||header[9]!=0||header[10]!=0||header[11]!=13||header[12]!=73||header[13]!=72||
                        header[14]!=68||header[15]!=82)throw new InvalidDataException("The clipboard PNG IHDR header is invalid. Copy the screenshot again.");
                long w=PngDimension(header,16),h=PngDimension(header,20);
                if(w==0||h==0)throw new InvalidDataException("The clipboard PNG dimensions are invalid. Copy the screenshot again.");
                // Dividing instead of multiplying keeps the test exact, because two 32-bit
                // dimensions multiplied can exceed a long. For example, h = 4000 allows w up to
                // 8000.
                if(w>MaxPixels/h)throw new InvalidDataException("Clipboard image exceeds the 32 megapixel local processing limit; crop it before copying.");
                owned.Write(header,0,header.Length);byte[] buffer=new byte[32768];int n2;
                // Written as Length > limit - n2 so the sum cannot overflow. The 33 header bytes
                // already written count toward the 64 MiB.
                while((n2=input.Read(buffer,0,buffer.Length))>0){if(owned.Length>67108864L-n2)throw TooLarge();owned.Write(buffer,0,n2);}
                owned.Position=0;
                // ArgumentException and OutOfMemoryException from Image.FromStream are rethrown as
                // InvalidDataException, with the original kept as the inner exception.
                try{using(Image image=Image.FromStream(owned,false,false))return Copy(image);}
                catch(ArgumentException exception){throw new InvalidDataException("The clipboard PNG could not be read. Copy the screenshot again.",exception);}
                catch(OutOfMemoryException exception){throw new InvalidDataException("The clipboard PNG could not be read. Copy the screenshot again.",exception);}}
        }
        private static long PngDimension(byte[] header,int offset)
        {
            // Reads four bytes as a big-endian unsigned number. For example, 00 00 07 80 gives
            // 1920.
            return ((long)header[offset]<<24)|((long)header[offset+1]<<16)|((long)header[offset+2]<<8)|header[offset+3];
        }
        private static Bitmap Copy(Image image)
        {
            // Checked again here because the Bitmap path skips the header checks, and these
            // decoded sizes are what the new bitmap allocates.
            if(image.Width<=0||image.Height<=0||((long)image.Width*image.Height)>MaxPixels)throw new InvalidDataException(
                "Clipboard image exceeds the 32 megapixel local processing limit; crop it before copying.");
            Bitmap copy=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb);
            // Clearing to white first means transparent areas come out white after drawing. If
            // drawing fails, the new bitmap is disposed before the exception continues.
            try{using(Graphics graphics=Graphics.FromImage(copy)){graphics.Clear(Color.White);
                    graphics.DrawImage(image,new Rectangle(0,0,image.Width,image.Height));}return copy;}
            catch{copy.Dispose();throw;}
        }
        private static InvalidDataException TooLarge(){return new InvalidDataException("Clipboard image exceeds the 64 MiB local processing limit; crop it before copying.");}
        internal static void Save(Bitmap image,string path)
        {
            // FileMode.CreateNew makes saving fail if the path already exists, rather than
            // overwriting the file.
            using(LimitedPngFile output=new LimitedPngFile(path))image.Save(output,ImageFormat.Png);
        }
        private sealed class LimitedPngFile : FileStream
        {
            internal LimitedPngFile(string path):base(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None){}
            public override void Write(byte[] buffer,int offset,int count)
            {
                // Written as Position > limit - count to avoid overflow. A write that would end
                // past 64 MiB throws before any of its bytes are written.
                if(Position>67108864L-count)throw TooLarge();
                base.Write(buffer,offset,count);
            }
            public override void WriteByte(byte value)
            {
                if(Position>=67108864L)throw TooLarge();
                base.WriteByte(value);
            }
            public override void SetLength(long value)
            {
                if(value>67108864L)throw TooLarge();
                base.SetLength(value);
            }
        }
    }
}
