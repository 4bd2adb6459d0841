// Stand-in for the game's ZPackage: a binary buffer the game writes objects and RPC data into,
// readable back in the same order, convertible to bytes and base64.
using System.IO;

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64) : this(System.Convert.FromBase64String(base64))
    {
    }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => System.Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}
