// Stand-in for the game's assembly (assembly_valheim): network objects and routed RPC. There is no
// network: every object is owned by this peer unless its ZDO says otherwise, and a routed call to
// everybody reaches this peer's own handler with a copy of the package's bytes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;

    public bool IsNone()
    {
        return this == None;
    }
}

public class ZDO
{
    internal const long LocalPeer = 1L;
    public ZDOID m_uid;
    public long m_owner = LocalPeer;
}

public class ZNetView : MonoBehaviour
{
    private static uint s_nextId;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO { m_uid = new ZDOID(ZDO.LocalPeer, ++s_nextId) };
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.m_owner == ZDO.LocalPeer;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        Write(data.x);
        Write(data.y);
        Write(data.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();

    public Vector3 ReadVector3()
    {
        return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }

    public ZDOID ReadZDOID()
    {
        return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Everybody is 0; with no network that is this peer alone.
        if (targetPeerID != 0L || !m_functions.TryGetValue(methodName, out var handler)) return;
        // Only a single ZPackage argument is passed on here; the game serializes every parameter
        // into the routed call.
        handler(ZDO.LocalPeer, new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }
}
