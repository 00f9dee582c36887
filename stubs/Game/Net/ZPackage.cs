// Stand-in for the game's network package: a real binary writer and reader over a byte buffer.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(byte value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(ulong value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    /// <summary>
    /// A null string is written as an empty one here, where the game's package passes it straight
    /// to the writer, which throws on null.
    /// </summary>
    public void Write(string value) => m_writer.Write(value ?? string.Empty);

    public void Write(byte[] value)
    {
        // A null array is written as length zero and no bytes here, where the game's package reads
        // the array's length directly and so throws on null.
        value = value ?? Array.Empty<byte>();
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public void Write(Quaternion value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
        m_writer.Write(value.w);
    }

    public void Write(ZDOID value)
    {
        m_writer.Write(value.UserID);
        m_writer.Write(value.ID);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    /// <summary>Writes one argument of an RPC call by its run-time type.</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case byte b: Write(b); break;
            case bool b: Write(b); break;
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case ulong u: Write(u); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZDOID id: Write(id); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("ZPackage cannot carry " + (value == null ? "null" : value.GetType().Name));
        }
    }

    /// <summary>Reads one argument of an RPC call of the given type.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage cannot carry " + type.Name);
    }
}
