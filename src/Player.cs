/*
 * Represents one aircraft on the client and keeps a static registry of all of them, keyed by
 * network id. The spawn message creates either the local or the remote prefab, tints its meshes by
 * team, names it and registers it. Remote players also get a screen tag. Later movement, input and
 * status messages look the plane up by id and overwrite its transform and public fields, which the
 * effects, controller and tag scripts read every frame. Destroying a player removes it from the
 * registry.
 */
using System.Collections.Generic;
using UnityEngine;
using RiptideNetworking;

public class Player : MonoBehaviour
{
    public static Dictionary<ushort, Player> list = new Dictionary<ushort, Player>();
    public ushort Id { get; private set; }
    public bool IsLocal { get; private set; }

    public Vector3 velocity;

    [SerializeField] private string username;
    [SerializeField] public bool team;
    [SerializeField] private MeshRenderer[] meshes;
    [SerializeField] private Material red;
    [SerializeField] private Material blue;

    public float health;
    public float speed;
    public float alt;
    public float ammo;
    public float bulletSpeed = 1000;

    [Header("Input")]
    public float inputX;
    public float inputY;
    public float inputYaw;
    public float throttle;
    public bool isShooting;

    public Transform AimPoint;
    public Tag PlayerTag;

    private void OnDestroy()
    {
        list.Remove(Id);
    }
    private void Move(Vector3 pos, Quaternion rot)
    {
        transform.position = pos;
        transform.rotation = rot;
    }

    #region messages
    public static void Spawn(ushort id, string username, bool team, Vector3 position) 
    {
        Player player;
        // The plane whose id matches this client's own connection id uses the local prefab and is
        // handed to the UI as its local player.
        if (id == NetworkManager.Singleton.Client.Id)
        {
            player = Instantiate(GameLogic.Singleton.LocalPlayerPrefab, position, Quaternion.identity).GetComponent<Player>();
            player.IsLocal = true;
            UIManager.Singleton.localplayer = player;
        }
        else
        {
            player = Instantiate(GameLogic.Singleton.PlayerPrefab, position, Quaternion.identity).GetComponent<Player>();
            player.IsLocal = false;
        }
        foreach (var mr in player.meshes)
        {
            if (!team)
            {
                mr.material = player.red;
            }
            else
            {
                mr.material = player.blue;
            }
        }

        // An empty or null username shows as Guest, e.g. "Player (3), (Guest) team : (red)". A
        // team value of false means red and true means blue.
        player.name = $"Player ({id}), ({(string.IsNullOrEmpty(username) ? "Guest" : username)}) team : ({(team ? "blue" : "red")})";
        player.Id = id;
        player.username = username;
        player.team = team;
        // Add throws on a duplicate id, so a second spawn message for an id already present fails
        // before any tag is created.
        list.Add(id, player);

        if (!player.IsLocal) {
            player.PlayerTag = Instantiate(GameLogic.Singleton.PlayerTag, Vector3.zero, Quaternion.identity, UIManager.Singleton.transform).GetComponent<Tag>();
            player.PlayerTag.Parent = player;
        }
    }

    [MessageHandler((ushort)ServerToClientId.playerSpawned)]
    private static void SpawnPlayer(Message message) 
    { 
        Spawn(message.GetUShort(), message.GetString(),message.GetBool(), message.GetVector3());
    }

    [MessageHandler((ushort)ServerToClientId.playerMovement)]
    private static void PlayerMovement(Message message) 
    { 
        // Messages for ids not in the registry are skipped. The rest of their fields are never
        // read.
        if (list.TryGetValue(message.GetUShort(), out Player player))
        {
            player.Move(message.GetVector3(), message.GetQuaternion());
        }
    }
    [MessageHandler((ushort)ServerToClientId.processedInput)]
    private static void ProcessedInput(Message message)
    {
        if (list.TryGetValue(message.GetUShort(), out Player player))
        {
            // The read order must match the server's write order: roll, pitch, yaw, throttle, then
            // the shooting flag.
            player.inputX = message.GetFloat();
            player.inputY = message.GetFloat();
            player.inputYaw = message.GetFloat();
            player.throttle = message.GetFloat();
            player.isShooting = message.GetBool();
        }
    }
    [MessageHandler((ushort)ServerToClientId.playerStatus)]
    private static void PlayerStatus(Message message) 
    {
        if (list.TryGetValue(message.GetUShort(), out Player player))
        {
            // The read order is health, speed, altitude, ammo, then velocity. Tag reads velocity
            // to compute the lead point.
            player.health = message.GetFloat();
            player.speed = message.GetFloat();
            player.alt = message.GetFloat();
            player.ammo = message.GetFloat();
            player.velocity = message.GetVector3();
        }
    }

    #endregion
}
