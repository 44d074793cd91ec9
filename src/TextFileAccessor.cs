/*
 * A text-mode ModFile that sends reads to a TextReader and writes to a TextWriter, both assigned
 * from outside and null until then; Close flushes and releases them before the base class closes.
 */
using System.IO;

public class TextFileAccessor : ModFile
{
    public TextReader Reader2;
    public TextWriter Writer;
	
    public TextFileAccessor()
    {
        Reader2 = null;
        Writer = null;
    }

    /// <summary>
    /// The finalizer calls Close so that buffered text is flushed, where the underlying stream still
    /// allows it, even if the owner never closed the file.
    /// </summary>
    ~TextFileAccessor()
    {
        try
        {
            Close();
        }
        catch
        {
        }
    }

    public override void Close()
    {
    	// The writer is flushed before it is closed so buffered text reaches the stream, and both
    	// fields are nulled so a second Close, such as the finalizer's, skips them.
    	if( Writer != null )
	{
		Writer.Flush();
		Writer.Close();
		Writer.Dispose();
		Writer = null;
	}
        if( Reader2 != null )
        {
            Reader2.Close();
            Reader2.Dispose();
            Reader2 = null;
        }
        base.Close();
    }

    public override void FlushWriter()
    {
        base.FlushWriter();
        if (this.Writer != null)
        {
            this.Writer.Flush();
        }
    }

    /// <summary>
    /// Returns the next line without its line ending, or null once the reader is at its end.
    /// </summary>
    public override string ReadEmpty()
    {
        return this.Reader2.ReadLine();
    }

    public string ReadToEnd()
    {
        return this.Reader2.ReadToEnd();
    }

    public override void WriteByte(byte value)
    {
        // TextWriter has no byte overload, so this resolves to Write(int) and writes the number as
        // digits: 65 gives "65", not "A".
        this.Writer.Write(value);
    }

    public override void WriteChar(char value)
    {
        this.Writer.Write(value);
    }

    public override void WriteString(string value)
    {
        this.Writer.Write(value);
    }

    public void WriteText(string value)
    {
        this.Writer.Write(value);
    }

    public override void WriteNullString(string value)
    {
        // Unlike WriteString, this appends the writer's line terminator after the value.
        this.Writer.WriteLine(value);
    }
}
