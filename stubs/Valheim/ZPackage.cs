// Stand-in for the game's ZPackage: a binary buffer the game writes objects and RPC data into,
// readable back in the same order, convertible to bytes and base64.
using System.IO;
using UnityEngine;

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

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => System.Convert.ToBase64String(GetArray());

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
