// Stand-in for the game's map, session and network classes (see Game.cs). ZPackage reads and
// writes real bytes, as the map data parser rests on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public PinNameData(PinData pin)
        {
        }
    }

    public class PinData
    {
        public string m_name = "";
        public string m_author = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public bool m_checked;
        public UnityEngine.UI.Image m_iconElement;
        public PinNameData m_NamePinData;
        public Dictionary<string, string> m_customData;
    }

    public float m_exploreRadius = 100f;
    private List<PinData> m_pins = new List<PinData>();
    private bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    private bool m_pinUpdateRequired;

    public void UpdateExplore(float dt, Player player) { }
    public byte[] GetMapData() => new byte[0];
    public byte[] GetSharedMapData(byte[] oldMapData) => oldMapData;
    public void SetMapData(byte[] data) { }
    public bool AddSharedMapData(byte[] dataArray) => false;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, string author = "")
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    /// <summary>Removes the pin nearest the position within the radius, through RemovePin(PinData).</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData nearest = m_pins.Where(pin => Vector3.Distance(pin.m_pos, pos) < radius).OrderBy(pin => Vector3.Distance(pin.m_pos, pos)).FirstOrDefault();
        if (nearest == null) return false;
        RemovePin(nearest);
        return true;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    private void DestroyPinMarker(PinData pin) { }
}

public class Game : MonoBehaviour
{
    private bool m_shuttingDown;

    public void Logout(bool save = true, bool changeToStartScene = true) { }
    private void Shutdown(bool save = true) { }
}

public class PlayerProfile
{
    public void SavePlayerData(Player player) { }
}

/// <summary>The game's binary package: little-endian values, length-prefixed strings and arrays.</summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public byte[] GetArray() => stream.ToArray();
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int pos) => stream.Position = pos;

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public void WriteCompressed(ZPackage package)
    {
        MemoryStream compressed = new MemoryStream();
        using (GZipStream zip = new GZipStream(compressed, CompressionLevel.Fastest)) zip.Write(package.GetArray());
        Write(compressed.ToArray());
    }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public byte[] ReadByteArray(int num) => reader.ReadBytes(num);

    public ZPackage ReadCompressedPackage()
    {
        MemoryStream plain = new MemoryStream();
        using (GZipStream zip = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress)) zip.CopyTo(plain);
        return new ZPackage(plain.ToArray());
    }
}
