/*
 * Stand-in for the game's own classes that the plug-in and the start use: players, the sleep
 * screen, signs, networked objects and their shared data, the world's locations and terrain, and
 * built pieces. They hold plain data that the start (stubs/Host) fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public string m_name = "";
    public bool m_sleeping;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public bool IsSleeping() => m_sleeping;
    public string GetPlayerName() => m_name;
}

public class SleepText : MonoBehaviour
{
    private static readonly string[] Dreams =
    {
        "You dream of a longship on a grey sea.",
        "You dream of a hall full of laughter.",
        "You dream of snow falling on a quiet forest."
    };
    private static readonly System.Random Pick = new System.Random();
    public TextMeshProUGUI m_dreamField;

    /// <summary>The dream line waits, hidden, until ShowDreamText.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (m_dreamField != null) m_dreamField.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowDreamText()
    {
        m_dreamField.text = Dreams[Pick.Next(Dreams.Length)];
        m_dreamField.enabled = true;
    }
}

public class Sign : MonoBehaviour
{
    /// <summary>The game's own use opens the sign's text editor; a held key does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Console.WriteLine("The sign's text editor opens.");
        return true;
    }

    public void SetText(string text) => GetComponent<ZNetView>().GetZDO().Set("text", text);
    public string GetText() => GetComponent<ZNetView>().GetZDO().GetString("text");
}

/// <summary>The data that the game shares with every client for one networked object.</summary>
public class ZDO
{
    private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

    public void Set(string name, string value) => _strings[name] = value;
    public string GetString(string name, string defaultValue = "") => _strings.TryGetValue(name, out string v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    public bool m_isServer = true;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZoneLocation
{
    public string m_prefabName = "";
}

public struct LocationInstance
{
    public ZoneLocation m_location;
    public Vector3 m_position;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>A zone is loaded while a player is within this many metres of it.</summary>
    public float m_activeRange = 150f;
    public readonly List<LocationInstance> m_locations = new List<LocationInstance>();
    public readonly List<(float x, float z, float radius)> m_lakes = new List<(float x, float z, float radius)>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public List<LocationInstance> GetLocationList() => m_locations;

    public bool IsZoneLoaded(Vector3 point) =>
        Player.GetAllPlayers().Any(p => Flat(p.transform.position.x - point.x, p.transform.position.z - point.z) <= m_activeRange);

    /// <summary>Flat land two metres above the water, and lake beds three metres below it.</summary>
    public float GetGroundHeight(Vector3 point) =>
        m_lakes.Any(l => Flat(l.x - point.x, l.z - point.z) < l.radius) ? m_waterLevel - 3f : m_waterLevel + 2f;

    private static float Flat(float dx, float dz) => MathF.Sqrt(dx * dx + dz * dz);
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    /// <summary>The player who built it; 0 for a piece that the world or a mod placed.</summary>
    public long m_creator;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));

    public bool IsPlacedByPlayer() => m_creator != 0;
}
