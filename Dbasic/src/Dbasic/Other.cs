using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;

namespace Dbasic
{
  /// <summary>
  /// The language's helper functions
  /// </summary>
  public class Other
  {
    public Other(b4p main)
    {
    }

    public string GetStringFromObject(object value)
    {
      return value == null ? "" : Convert.ToString(value, b4p.cul);
    }

    /// <summary>
    /// Up to count characters from start: fewer where the string ends first
    /// </summary>
    public string SubString(string text, int start, int count)
    {
      return text.Substring(start, Math.Min(count, text.Length - start));
    }

    /// <summary>
    /// An image list entry: a bitmap, or the name of a bitmap file
    /// </summary>
    public Bitmap GetBitmapFromString(object image)
    {
      return image as Bitmap ?? new Bitmap((string)image);
    }

    public Bitmap GetBitmapFromResource(string name)
    {
      return new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(name));
    }
  }

  /// <summary>
  /// A file opened by the program, kept in htStreams
  /// </summary>
  public interface IStream
  {
    void Close();
  }

  public class CStreamWriter : StreamWriter, IStream
  {
    public CStreamWriter(string path, bool append, Encoding encoding) : base(path, append, encoding)
    {
      // Each line reaches the file at once, so a trace can be read while the program runs.
      AutoFlush = true;
    }
  }

  public class CStreamReader : StreamReader, IStream
  {
    public CStreamReader(string path, Encoding encoding) : base(path, encoding)
    {
    }
  }

  /// <summary>
  /// The program's comparer of numbers
  /// </summary>
  public class CCompareNumbers
  {
  }
}
