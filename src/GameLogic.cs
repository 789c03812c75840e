/*
 * Holds the scene's prefab references and handles the server's explosion and tracer messages by
 * spawning those prefabs at the received position.
 */
using UnityEngine;
using RiptideNetworking;


public class GameLogic : MonoBehaviour
{

    private static GameLogic _singleton;
    public static GameLogic Singleton
    {
        get => _singleton;
        // The first instance to Awake becomes the singleton, and any later, different instance is
        // destroyed, so the static handlers use the first one's prefabs.
        private set
        {
            if (_singleton == null)
                _singleton = value;
            else if (_singleton != value)
            {
                Debug.Log($"GameLogic instance already exists, destroying duplicate!");
                Destroy(value);
            }
        }
    }

    [Header("Prefabs")]
    [SerializeField] private GameObject localPlayerPrefab;
    [SerializeField] private GameObject playerPrefab;

    [SerializeField] private GameObject playerTag;

    public GameObject AircraftTracer;
    public GameObject LocalPlayerPrefab => localPlayerPrefab;
    public GameObject PlayerPrefab => playerPrefab;
    public GameObject PlayerTag => playerTag;

    public GameObject ShellExplosion;

    private void Awake()
    {
        Singleton = this;
    }

    [MessageHandler((ushort)ServerToClientId.explosion)]
    public static void ExplosionSync(Message message) 
    {
        Instantiate(Singleton.ShellExplosion, message.GetVector3(), Quaternion.identity);
    }
    [MessageHandler((ushort)ServerToClientId.tracerRequest)]
    public static void TracerRequest(Message message)
    {
        // Fields must be read in the order the server wrote them: position, rotation, then two
        // floats that go straight to Tracer.Initialize.
        GameObject instance = Instantiate(Singleton.AircraftTracer,message.GetVector3(),message.GetQuaternion());
        instance.GetComponent<Tracer>().Initialize(instance.transform, message.GetFloat(), message.GetFloat());
    }

}
