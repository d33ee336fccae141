// Stands in for the ELBEVIO library, which can't be had here (see README.md): the output
// streams that FontCache writes to.
namespace RallaLix.Java.Io;

public abstract class OutputStream
{
    public abstract void Write(byte[] buffer, int offset, int count);

    public virtual void Flush() { }
}

public sealed class ByteArrayOutputStream : OutputStream
{
    private readonly MemoryStream bytes = new();

    public override void Write(byte[] buffer, int offset, int count) => bytes.Write(buffer, offset, count);

    public byte[] ToByteArray() => bytes.ToArray();
}

/// <summary>Keeps what is written until Flush hands it on.</summary>
public sealed class BufferedOutputStream : OutputStream
{
    private readonly OutputStream target;
    private readonly MemoryStream buffer = new();

    public BufferedOutputStream(OutputStream target) => this.target = target;

    public override void Write(byte[] data, int offset, int count) => buffer.Write(data, offset, count);

    public override void Flush()
    {
        target.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        buffer.SetLength(0);
        target.Flush();
    }
}
