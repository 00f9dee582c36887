// Stand-in for the game's world record: name, seed and id, kept as a small metadata file.
using System;
using System.IO;

public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 1;
    public string m_folder;

    public World(string name, string seedName, string folder)
    {
        m_name = name;
        m_seedName = string.IsNullOrEmpty(seedName) ? name : seedName;
        m_seed = m_seedName.GetStableHashCode();
        m_uid = DateTime.UtcNow.Ticks ^ ((long)m_seed << 16);
        m_folder = folder;
    }

    public string GetMetaPath() => Path.Combine(m_folder, m_name + ".fwl");
    public string GetDBPath() => Path.Combine(m_folder, m_name + ".db");

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(m_folder);
        File.WriteAllLines(GetMetaPath(), new[] { m_name, m_seedName, m_uid.ToString() });
    }

    /// <summary>Reads a world's metadata file; null when the world does not exist.</summary>
    public static World LoadWorld(string name, string folder)
    {
        string path = Path.Combine(folder, name + ".fwl");
        if (!File.Exists(path)) return null;
        string[] lines = File.ReadAllLines(path);
        World world = new World(lines[0], lines[1], folder);
        world.m_uid = long.Parse(lines[2]);
        return world;
    }
}

/// <summary>Stand-in for the game's save-format versions.</summary>
public static class Version
{
    public const int CurrentWorldVersion = 1;

    public struct World
    {
        public int m_version;

        public World(int version)
        {
            m_version = version;
        }

        public override string ToString() => "world v" + m_version;
    }
}

/// <summary>Stand-in for the game's file helpers: where a file lives.</summary>
public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud,
    }
}
