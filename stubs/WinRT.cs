// Stand-in for the WinRT imaging and OCR types that WinHelper's `ocr` uses, for running it off
// Windows. It holds only the members that WinHelper.cs calls. Images are decoded with System.Drawing,
// and the text is recognised by the tesseract program (Debian's tesseract-ocr), whose TSV output
// gives the words, their lines and their boxes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Windows.Foundation
{
    /// <summary>
    /// Each asynchronous call wraps its work in AsyncOperation, which runs the work on the thread
    /// pool and passes the final status to a Completed handler. The file, the decoder and the
    /// bitmap pass a System.Drawing image along. OcrEngine writes that image to a temporary PNG,
    /// runs tesseract on it and groups the TSV word rows into lines.
    /// </summary>
    public enum AsyncStatus
    {
        Started,
        Completed,
        Error,
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        AsyncStatus Status { get; }

        TResult GetResults();
    }

    // Runs its work on a thread pool thread, as WinRT runs an operation away from its caller.
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly object gate = new object();
        private AsyncOperationCompletedHandler<TResult> completed;
        private AsyncStatus status = AsyncStatus.Started;
        private TResult result;
        private Exception error;

        public AsyncOperation(Func<TResult> work)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                AsyncStatus finished;
                try
                {
                    result = work();
                    finished = AsyncStatus.Completed;
                }
                catch (Exception ex)
                {
                    error = ex;
                    finished = AsyncStatus.Error;
                }
                AsyncOperationCompletedHandler<TResult> handler;
                lock (gate)
                {
                    status = finished;
                    handler = completed;
                }
                if (handler != null)
                {
                    handler(this, finished);
                }
            });
        }

        // A handler set after the operation finished is called at once, as in WinRT.
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get
            {
                return completed;
            }
            set
            {
                // A second assignment replaces the handler here, whereas WinRT allows Completed to
                // be set only once.
                AsyncStatus now;
                lock (gate)
                {
                    completed = value;
                    now = status;
                }
                if (now != AsyncStatus.Started && value != null)
                {
                    value(this, now);
                }
            }
        }

        public AsyncStatus Status
        {
            get
            {
                lock (gate)
                {
                    return status;
                }
            }
        }

        public TResult GetResults()
        {
            // Before the work ends this returns the default value, where WinRT's GetResults throws
            // while the operation is still running. A failure is rethrown wrapped in
            // InvalidOperationException in this stub.
            if (Status == AsyncStatus.Error)
            {
                throw new InvalidOperationException(error.Message, error);
            }
            return result;
        }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
            : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        internal readonly Stream Stream;

        internal FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }
}

namespace Windows.Storage
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum FileAccessMode
    {
        Read,
    }

    public sealed class StorageFile
    {
        private readonly string path;

        private StorageFile(string path)
        {
            this.path = path;
        }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new AsyncOperation<StorageFile>(delegate
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("file not found", path);
                }
                return new StorageFile(Path.GetFullPath(path));
            });
        }

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return new AsyncOperation<IRandomAccessStream>(delegate
            {
                return new FileRandomAccessStream(File.OpenRead(path));
            });
        }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat
    {
        Unknown,
        Gray8,
        Bgra8,
    }

    public sealed class BitmapDecoder
    {
        private readonly Bitmap image;

        private BitmapDecoder(Bitmap image)
        {
            this.image = image;
        }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return new AsyncOperation<BitmapDecoder>(delegate
            {
                return new BitmapDecoder(new Bitmap(((FileRandomAccessStream)stream).Stream));
            });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
        {
            // The copy is decoded in full, as WinRT's is, so a file that is no image fails here and the
            // bitmap outlives the stream.
            return new AsyncOperation<SoftwareBitmap>(delegate
            {
                return new SoftwareBitmap(image.Clone(new Rectangle(0, 0, image.Width, image.Height), image.PixelFormat));
            });
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Image;

        internal SoftwareBitmap(Bitmap image)
        {
            Image = image;
        }

        public int PixelWidth { get { return Image.Width; } }

        public int PixelHeight { get { return Image.Height; } }

        // System.Drawing's 32-bit ARGB is laid out in memory as B, G, R, A, which is Bgra8. Every
        // other layout has no name here.
        public BitmapPixelFormat BitmapPixelFormat
        {
            get
            {
                return Image.PixelFormat == PixelFormat.Format32bppArgb ? BitmapPixelFormat.Bgra8 : BitmapPixelFormat.Unknown;
            }
        }

        public void Dispose()
        {
            Image.Dispose();
        }

        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format)
        {
            // Only Bgra8 is a target here, whereas WinRT's Convert also converts to other formats
            // such as Gray8.
            if (format != BitmapPixelFormat.Bgra8)
            {
                throw new NotSupportedException("conversion to " + format);
            }
            Bitmap converted = new Bitmap(source.PixelWidth, source.PixelHeight, PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(converted))
            {
                graphics.DrawImage(source.Image, 0, 0, source.PixelWidth, source.PixelHeight);
            }
            return new SoftwareBitmap(converted);
        }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        private readonly string program;

        private OcrEngine(string program)
        {
            this.program = program;
        }

        // There is no engine when tesseract is not installed.
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string candidate = Path.Combine(folder, "tesseract");
                if (folder.Length > 0 && File.Exists(candidate))
                {
                    return new OcrEngine(candidate);
                }
            }
            return null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new AsyncOperation<OcrResult>(delegate
            {
                string image = Path.Combine(Path.GetTempPath(), "win-helper-ocr-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    bitmap.Image.Save(image, ImageFormat.Png);
                    return OcrResult.FromTsv(Run(image));
                }
                finally
                {
                    File.Delete(image);
                }
            });
        }

        private string Run(string image)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, "\"" + image + "\" stdout tsv");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Both pipes are drained together, so that a full stderr pipe cannot stall tesseract.
                System.Threading.Tasks.Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tesseract failed: " + errors.Result.Trim());
                }
                return output;
            }
        }
    }

    public sealed class OcrResult
    {
        private OcrResult(IReadOnlyList<OcrLine> lines)
        {
            Lines = lines;
        }

        public IReadOnlyList<OcrLine> Lines { get; private set; }

        // Columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
        // Rows of level 5 are words; a word belongs to the line of its block, paragraph and line number.
        internal static OcrResult FromTsv(string tsv)
        {
            List<OcrLine> lines = new List<OcrLine>();
            string lineKey = null;
            foreach (string row in tsv.Split('\n'))
            {
                string[] cells = row.TrimEnd('\r').Split('\t');
                if (cells.Length < 12 || cells[0] != "5" || cells[11].Trim().Length == 0)
                {
                    continue;
                }
                string key = cells[2] + "." + cells[3] + "." + cells[4];
                if (key != lineKey)
                {
                    lines.Add(new OcrLine());
                    lineKey = key;
                }
                Rect box = new Rect(Number(cells[6]), Number(cells[7]), Number(cells[8]), Number(cells[9]));
                lines[lines.Count - 1].Add(new OcrWord(cells[11], box));
            }
            return new OcrResult(lines);
        }

        private static double Number(string cell)
        {
            return double.Parse(cell, CultureInfo.InvariantCulture);
        }
    }

    public sealed class OcrLine
    {
        private readonly List<OcrWord> words = new List<OcrWord>();

        public IReadOnlyList<OcrWord> Words { get { return words; } }

        internal void Add(OcrWord word)
        {
            words.Add(word);
        }
    }

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect boundingRect)
        {
            Text = text;
            BoundingRect = boundingRect;
        }

        public string Text { get; private set; }

        public Rect BoundingRect { get; private set; }
    }
}
