// Stand-in for Android.Print and Android.Graphics.Pdf: printing runs the app's document adapter
// (layout, then write) and the document lands as a PDF file in the data folder's "printed" folder,
// as "save as PDF" does; PDF pages are drawn through SkiaSharp. Also the file descriptors and
// streams the adapter writes through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;
using SkiaSharp;

namespace Android.Content
{
    public abstract partial class Context
    {
        public const string PrintService = "print";
    }
}

namespace Android.Print
{
    public enum PrintColorMode
    {
        Monochrome = 1,
        Color = 2
    }

    public enum PrintContentType
    {
        Unknown = -1,
        Document = 0,
        Photo = 1
    }

    public partial class PrintAttributes : Java.Lang.Object
    {
        /// <summary>
        /// Starts as ISO A4 here; on Android a PrintAttributes built without a media size gives
        /// null from getMediaSize.
        /// </summary>
        MediaSize mediaSize = MediaSize.IsoA4;

        public PrintColorMode ColorMode { get; private set; } = PrintColorMode.Color;

        public MediaSize GetMediaSize() => mediaSize;

        public partial class MediaSize : Java.Lang.Object
        {
            public static MediaSize IsoA4 { get; } = new MediaSize("ISO_A4", 8268, 11693);

            MediaSize(string id, int widthMils, int heightMils)
            {
                Id = id;
                WidthMils = widthMils;
                HeightMils = heightMils;
            }

            public string Id { get; }
            public int WidthMils { get; }
            public int HeightMils { get; }
        }

        public partial class Builder : Java.Lang.Object
        {
            readonly PrintAttributes attributes = new PrintAttributes();

            public Builder SetMediaSize(MediaSize mediaSize)
            {
                attributes.mediaSize = mediaSize;
                return this;
            }

            public Builder SetColorMode(PrintColorMode colorMode)
            {
                attributes.ColorMode = colorMode;
                return this;
            }

            public PrintAttributes Build() => attributes;
        }
    }

    public partial class PageRange : Java.Lang.Object
    {
        public static PageRange AllPages { get; } = new PageRange(0, int.MaxValue);

        /// <summary>
        /// Nothing is checked here; Android throws IllegalArgumentException for a negative start or
        /// end, or for a start past the end.
        /// </summary>
        public PageRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public int Start { get; }
        public int End { get; }
    }

    public sealed partial class PrintDocumentInfo : Java.Lang.Object
    {
        public const int PageCountUnknown = -1;

        PrintDocumentInfo()
        {
        }

        public string Name { get; private set; }
        public int PageCount { get; private set; } = PageCountUnknown;
        public PrintContentType ContentType { get; private set; } = PrintContentType.Document;

        public sealed partial class Builder : Java.Lang.Object
        {
            readonly PrintDocumentInfo info = new PrintDocumentInfo();

            /// <summary>
            /// An empty or null name is accepted here; Android's builder throws
            /// IllegalArgumentException for it.
            /// </summary>
            public Builder(string name)
            {
                info.Name = name;
            }

            public Builder SetContentType(PrintContentType type)
            {
                info.ContentType = type;
                return this;
            }

            /// <summary>
            /// Any count is stored here; Android throws IllegalArgumentException for a negative
            /// count other than PageCountUnknown.
            /// </summary>
            public Builder SetPageCount(int pageCount)
            {
                info.PageCount = pageCount;
                return this;
            }

            public PrintDocumentInfo Build() => info;
        }
    }

    public abstract partial class PrintDocumentAdapter : Java.Lang.Object
    {
        public virtual void OnStart()
        {
        }

        public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes,
            CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);

        public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination,
            CancellationSignal cancellationSignal, WriteResultCallback callback);

        public virtual void OnFinish()
        {
        }

        /// <summary>The print system's side of the layout step; the adapter calls one of these.</summary>
        public partial class LayoutResultCallback : Java.Lang.Object
        {
            internal Action<PrintDocumentInfo> Finished;
            internal Action<string> Failed;

            public virtual void OnLayoutFinished(PrintDocumentInfo info, bool changed) => Finished(info);
            public virtual void OnLayoutCancelled() => Failed("cancelled");
        }

        /// <summary>The print system's side of the write step; the adapter calls one of these.</summary>
        public partial class WriteResultCallback : Java.Lang.Object
        {
            internal Action Finished;
            internal Action<string> Failed;

            public virtual void OnWriteFinished(PageRange[] pages) => Finished();
            public virtual void OnWriteCancelled() => Failed("cancelled");
        }
    }

    public partial class PrintJob : Java.Lang.Object
    {
    }

    /// <summary>Prints to PDF files: each job becomes printed/&lt;job name&gt;.pdf in the data folder.</summary>
    public partial class PrintManager : Java.Lang.Object
    {
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Device.DataDir, "printed")).FullName;
            var name = string.Concat(printJobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
            var file = Path.Combine(dir, name + ".pdf");
            for (int n = 2; System.IO.File.Exists(file); n++)
            {
                file = Path.Combine(dir, name + "-" + n + ".pdf");
            }
            System.IO.File.WriteAllBytes(file, new byte[0]);
            var signal = new CancellationSignal();
            // The print dialog covers the app while the job runs.
            var covered = Device.CurrentActivity;
            covered?.Cover();
            Action<string> failed = error =>
            {
                Device.Emit("print failed: " + printJobName + ": " + error);
                documentAdapter.OnFinish();
                covered?.Uncover();
            };
            var written = new PrintDocumentAdapter.WriteResultCallback
            {
                Finished = () =>
                {
                    Device.Emit("printed: " + file);
                    documentAdapter.OnFinish();
                    covered?.Uncover();
                },
                Failed = failed
            };
            var laidOut = new PrintDocumentAdapter.LayoutResultCallback
            {
                Finished = info => Device.Post(() =>
                    documentAdapter.OnWrite(new[] { PageRange.AllPages }, new ParcelFileDescriptor(file), signal, written)),
                Failed = failed
            };
            Device.Post(() =>
            {
                documentAdapter.OnStart();
                // The caller's attributes reach OnLayout as given, even when null, and nothing
                // here ever cancels signal; on Android the print dialog supplies the attributes.
                documentAdapter.OnLayout(null, attributes, signal, laidOut, new Bundle());
            });
            return new PrintJob();
        }
    }
}

namespace Android.Print.Pdf
{
    /// <summary>A PDF document with pages of the print job's media size (in points).</summary>
    public partial class PrintedPdfDocument : Android.Graphics.Pdf.PdfDocument
    {
        public PrintedPdfDocument(Context context, PrintAttributes attributes)
        {
            var size = attributes.GetMediaSize();
            PageWidth = size.WidthMils * 72 / 1000;
            PageHeight = size.HeightMils * 72 / 1000;
        }

        public int PageWidth { get; }
        public int PageHeight { get; }

        public Page StartPage(int pageNumber) => StartPage(new PageInfo.Builder(PageWidth, PageHeight, pageNumber).Create());
    }
}

namespace Android.Graphics.Pdf
{
    /// <summary>Pages drawn on a canvas, kept as a PDF made by SkiaSharp until written out.</summary>
    public partial class PdfDocument : Java.Lang.Object
    {
        readonly MemoryStream buffer = new MemoryStream();
        SKManagedWStream output;
        SKDocument document;
        /// <summary>
        /// No state is checked here; Android's startPage throws IllegalStateException while a page
        /// is still open or after close.
        /// </summary>
        public Page StartPage(PageInfo pageInfo)
        {
            if (document == null)
            {
                output = new SKManagedWStream(buffer);
                document = SKDocument.CreatePdf(output);
            }
            var canvas = document.BeginPage(pageInfo.PageWidth, pageInfo.PageHeight);
            return new Page(pageInfo, new Canvas(canvas, pageInfo.PageWidth, pageInfo.PageHeight));
        }

        public void FinishPage(Page page)
        {
            document.EndPage();
        }

        public void WriteTo(Stream stream)
        {
            // Closes the document before writing, unlike Android, where writeTo leaves it open for
            // more pages until close.
            Finish();
            stream.Write(buffer.ToArray(), 0, (int)buffer.Length);
            stream.Flush();
        }

        void Finish()
        {
            if (document != null)
            {
                document.Close();
                document.Dispose();
                output.Dispose();
                document = null;
            }
        }

        public void Close() => Finish();

        public partial class Page : Java.Lang.Object
        {
            internal Page(PageInfo info, Canvas canvas)
            {
                Info = info;
                Canvas = canvas;
            }

            public PageInfo Info { get; }
            public Canvas Canvas { get; }
        }

        public partial class PageInfo : Java.Lang.Object
        {
            PageInfo(int width, int height, int number)
            {
                PageWidth = width;
                PageHeight = height;
                PageNumber = number;
            }

            public int PageWidth { get; }
            public int PageHeight { get; }
            public int PageNumber { get; }

            public partial class Builder : Java.Lang.Object
            {
                readonly PageInfo info;

                public Builder(int pageWidth, int pageHeight, int pageNumber)
                {
                    info = new PageInfo(pageWidth, pageHeight, pageNumber);
                }

                public PageInfo Create() => info;
            }
        }
    }
}

namespace Android.OS
{
    public partial class CancellationSignal : Java.Lang.Object
    {
        public bool IsCanceled { get; private set; }

        public void Cancel() => IsCanceled = true;
    }

    /// <summary>An open file: the print destination, or a file a content uri names.</summary>
    public partial class ParcelFileDescriptor : Java.Lang.Object, IParcelable
    {
        internal ParcelFileDescriptor(string path)
        {
            FileDescriptor = new Java.IO.FileDescriptor(path);
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }

        /// <summary>
        /// Does nothing here, unlike Android, where close releases the descriptor; each
        /// FileOutputStream opens and closes the file itself.
        /// </summary>
        public void Close()
        {
        }
    }
}

namespace Java.IO
{
    public sealed partial class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public abstract partial class OutputStream : Java.Lang.Object
    {
        public abstract void Write(byte[] buffer, int offset, int count);

        public void Write(byte[] buffer) => Write(buffer, 0, buffer.Length);

        public virtual void Flush()
        {
        }

        public virtual void Close()
        {
        }

        protected override void Dispose(bool disposing) => Close();
    }

    public partial class FileOutputStream : OutputStream
    {
        readonly FileStream stream;

        public FileOutputStream(FileDescriptor fdObj)
        {
            // Opens the path anew with FileMode.Create, so each stream made over one descriptor
            // truncates the file; Android writes through the single open descriptor.
            stream = new FileStream(fdObj.Path, FileMode.Create, FileAccess.Write);
        }

        public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

        public override void Flush() => stream.Flush();

        public override void Close() => stream.Dispose();
    }
}

namespace Android.Runtime
{
    /// <summary>A .NET stream over a Java output stream, as the binding's invoker is.</summary>
    public partial class OutputStreamInvoker : Stream
    {
        public OutputStreamInvoker(Java.IO.OutputStream stream)
        {
            BaseOutputStream = stream;
        }

        public Java.IO.OutputStream BaseOutputStream { get; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => BaseOutputStream.Write(buffer, offset, count);
        public override void Flush() => BaseOutputStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BaseOutputStream.Close();
            }
            base.Dispose(disposing);
        }
    }
}
