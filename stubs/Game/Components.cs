// Stand-in for the game's classes: the components that the plug-in's categories and picker look
// for, in the global namespace as in the game. They carry no game logic, only what is read.
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater
{
}

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class PickableItem : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead()
    {
        return m_health <= 0f;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    // Prints the message the game would show on screen.
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[Message " + type + "] " + msg);
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

public class Fish : MonoBehaviour
{
}

public class RandomFlyingBird : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
}

public class Plant : MonoBehaviour
{
}

public class CreatureSpawner : MonoBehaviour
{
}

public class SpawnArea : MonoBehaviour
{
}

public class TriggerSpawner : MonoBehaviour
{
}

public class InstanceRenderer : MonoBehaviour
{
}

public class LocationProxy : MonoBehaviour
{
}

public class Location : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
}

public class TerrainLod : MonoBehaviour
{
}

public class ParticleMist : MonoBehaviour
{
}

public class MistEmitter : MonoBehaviour
{
    public ParticleSystem m_psystem;
}

public class Water : MonoBehaviour
{
}

// Each terrain piece enters the game's registry when it wakes and leaves it when destroyed.
public class Heightmap : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
}
