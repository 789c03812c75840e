/*
 * The game's start, doing the Unity player's part: builds the scene and prefabs from src/ (art is
 * blank), runs 50 frames a second, turns typed lines into keys, mouse and clicks, and prints the
 * screen. Started as `dotnet run --project example -- IP PORT`.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Example
{
    /// <summary>
    /// Usage text, printed once at start and again for an unknown word or for a line that fails to
    /// parse in Command.
    /// </summary>
    const string Lines = "lines: name TEXT | team blue|red | connect | key Horizontal|Vertical|Yaw VALUE | mouse 1|0 | scroll N | aim X Y Z | screen";

    /// <summary>
    /// BuildScene sets these and Command and Screen read them, so BuildScene must run before either
    /// of them or they hit null references.
    /// </summary>
    public static GameObject menu, hud;
    public static InputField username;

    public static void Main(string[] args)
    {
        // Makes float.Parse in Command and the numbers Screen prints use '.' as the decimal point
        // on any machine, so "key Yaw 0.5" parses the same where ',' is the local separator.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // args[0] is the server address and args[1] its port. Too few arguments throw here, and a
        // port above 65535 makes ushort.Parse throw OverflowException.
        BuildScene(args[0], ushort.Parse(args[1]));
        Console.WriteLine(Lines);
        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a background task reads the lines and the queue hands them
        // to this thread. Scripts and Command therefore run only on the main thread, between
        // frames.
        Task.Run(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            // ReadLine returns null at end of input, and queuing that null lets the frame loop see
            // it and shut down.
            lines.Enqueue(null);
        });
        var clock = Stopwatch.StartNew();
        // frame counts from 1 so that frame N is due at N × 20 ms on the stopwatch.
        for (long frame = 1; ; frame++)
        {
            // 0.02 s equals the engine's fixed step, so the fixed-time accumulator goes from 0 to
            // exactly 0.02 and back to 0. That gives one FixedUpdate, and so one Client.Tick, per
            // frame.
            Application.RunFrame(0.02f);
            // Lines are handled after the frame, so the next RunFrame sees a scroll set by Command
            // and this line then clears it: it acts for exactly one frame.
            Input.mouseScrollDelta = default;
            while (lines.TryDequeue(out var line))
            {
                if (line == null)
                {
                    // Quit runs OnApplicationQuit, where NetworkManager disconnects the client,
                    // and then destroys every root object.
                    Application.Quit();
                    return;
                }
                Command(line);
            }
            // Sleeps until the next frame's deadline: at frame 10 with 185 ms elapsed it sleeps
            // 200 - 185 = 15 ms. When the loop falls behind, Math.Max gives 0 and frames run back
            // to back until they catch up, with none skipped.
            Thread.Sleep((int)Math.Max(0, frame * 20 - clock.ElapsedMilliseconds));
        }
    }

    // The scene and prefabs: templates are kept under an inactive object, as assets are.
    public static void BuildScene(string ip, ushort port)
    {
        // At the origin looking along +z; Camera.main returns this camera, the first enabled one.
        new GameObject("Main Camera").AddComponent<Camera>();
        var prefabs = new GameObject("Prefabs");
        // Everything under this inactive object stays asleep, and RunFrame and FindObjectsOfType
        // skip it. Instantiate copies a template's own activeSelf, which is true, so clones placed
        // outside this tree come alive.
        prefabs.SetActive(false);
        // Screen names team colours by exact comparison with Color.red and Color.blue, so these
        // must stay the pure constants.
        var red = new Material { color = Color.red };
        var blue = new Material { color = Color.blue };

        // AddComponent wakes the active object at once, so any Awake of GameLogic runs before the
        // prefab fields below are filled in.
        var logic = new GameObject("GameLogic").AddComponent<GameLogic>();
        // Set throws a NullReferenceException when no private instance field has exactly that
        // name, because GetField then returns null.
        Set(logic, "localPlayerPrefab", Plane(prefabs, "LocalPlayer", red, blue, true));
        Set(logic, "playerPrefab", Plane(prefabs, "Player", red, blue, false));
        var tag = Add<Tag>(prefabs, "Tag");
        tag.arrows = new[] { Add<Image>(tag.gameObject, "ArrowLeft"), Add<Image>(tag.gameObject, "ArrowRight") };
        tag.LeadIndicitor = Add<Transform>(tag.gameObject, "LeadIndicator");
        tag.Speed = Add<Text>(tag.gameObject, "Speed");
        tag.Alt = Add<Text>(tag.gameObject, "Alt");
        tag.Username = Add<Text>(tag.gameObject, "Username");
        // The tag template already holds its child Images, Transform and Texts, so each clone's
        // copies of these fields are remapped to the clone's own children.
        Set(logic, "playerTag", tag.gameObject);
        logic.AircraftTracer = Add<Tracer>(prefabs, "Tracer").gameObject;
        var explosion = Add<Deleter>(prefabs, "Explosion");
        explosion.time = 2;
        logic.ShellExplosion = explosion.gameObject;

        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Set(network, "ip", ip);
        Set(network, "port", port);

        // Menu starts shown and HUD hidden under one Canvas; Screen reports each one's activeSelf.
        var canvas = new GameObject("Canvas");
        menu = new GameObject("Menu");
        menu.transform.SetParent(canvas.transform);
        hud = new GameObject("HUD");
        hud.transform.SetParent(canvas.transform);
        hud.SetActive(false);
        var ui = canvas.AddComponent<UIManager>();
        Set(ui, "connectUI", menu);
        Set(ui, "HudUI", hud);
        // The static field and UIManager hold the same InputField, so the name set by Command and
        // the name Screen shows are both on the object UIManager holds.
        Set(ui, "usernameFelid", username = Add<InputField>(menu, "Username"));
        ui.teamDisplay = Add<RawImage>(menu, "TeamDisplay");
        ui.Speed = Add<Text>(hud, "Speed");
        ui.Alt = Add<Text>(hud, "Alt");
        ui.throttle = Add<Text>(hud, "Throttle");
        ui.Ammo = Add<Text>(hud, "Ammo");
        ui.Health = Add<Slider>(hud, "Health");
        ui.HealthBarColor = Add<Image>(hud, "HealthBar");
        ui.Cursor = Add<Transform>(hud, "Cursor");
        ui.MouseCursor = Add<Transform>(hud, "MouseCursor");
    }

    /// <summary>
    /// Builds one plane template under prefabs. A remote plane gets only the meshes, materials and
    /// aim point; the local one also gets the controller, the effects and the wheel.
    /// </summary>
    static GameObject Plane(GameObject prefabs, string name, Material red, Material blue, bool local)
    {
        var player = Add<Player>(prefabs, name);
        var plane = player.gameObject;
        Set(player, "meshes", new[] { Add<MeshRenderer>(plane, "Body"), Add<MeshRenderer>(plane, "Wings") });
        Set(player, "red", red);
        Set(player, "blue", blue);
        // 500 units straight ahead of the plane, in its local space.
        player.AimPoint = Add<Transform>(plane, "AimPoint", new Vector3(0, 0, 500));
        if (!local) return plane;

        var controller = plane.AddComponent<PlayerController>();
        controller.localPlayer = player;
        controller.MouseAimPos = Add<Transform>(plane, "MouseAim", new Vector3(0, 0, 500));
        controller.pPG = controller.rPG = controller.yPG = 0.5f;
        controller.pDG = controller.rDG = controller.yDG = controller.yIG = 0.01f;

        var effects = plane.AddComponent<AircraftEffects>();
        effects.localPlayer = player;
        effects.JetAudio = plane.AddComponent<AudioSource>();
        effects.Gun = Add<ParticleSystem>(plane, "Gun", new Vector3(0, 0, 5));
        effects.GunSound = effects.Gun.gameObject.AddComponent<AudioSource>();
        effects.JetFlame = Add<Transform>(plane, "JetFlame", new Vector3(0, 0, -5)).gameObject;
        effects.Elevator = Add<Transform>(plane, "Elevator", new Vector3(0, 0, -4));
        effects.AleronLeft = Add<Transform>(plane, "AileronLeft", new Vector3(-4, 0, 0));
        effects.AleronRight = Add<Transform>(plane, "AileronRight", new Vector3(4, 0, 0));
        effects.Rudder = Add<Transform>(plane, "Rudder", new Vector3(0, 1, -4));
        // The Wheel's own object sits at the plane's origin, while the WheelCollider it points to
        // is a separate child 1 below and 2 forward.
        Add<Wheel>(plane, "Wheel").wheel = Add<WheelCollider>(plane, "WheelCollider", new Vector3(0, -1, 2));
        return plane;
    }

    /// <summary>
    /// Creates a named child of parent at a local offset and returns component T on it.
    /// Add&lt;Transform&gt; returns the child's existing Transform rather than adding a second one,
    /// since every GameObject starts with one.
    /// </summary>
    static T Add<T>(GameObject parent, string name, Vector3 localPosition = default) where T : Component, new()
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        // Runs after SetParent, which keeps the new child's world origin, so this replaces that
        // with an offset relative to parent.
        child.transform.localPosition = localPosition;
        // Under the inactive Prefabs tree AddComponent wakes nothing, so template behaviours get
        // Awake only in their clones.
        return child.GetComponent<T>() ?? child.AddComponent<T>();
    }

    // Sets a private [SerializeField] field, as the engine's loader does.
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    // One typed line: the player's typing, clicks, keys and mouse.
    public static void Command(string line)
    {
        // RemoveEmptyEntries collapses repeated spaces. A blank line gives no words,
        // FirstOrDefault gives null, and the default case prints the usage.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                // Rejoins the rest with single spaces, so "name  a   b" sets "a b"; a bare "name"
                // sets an empty string.
                case "name": username.text = string.Join(" ", words.Skip(1)); break;
                // Any word other than blue passes false; a missing word throws
                // IndexOutOfRangeException, which is caught below.
                case "team": UIManager.Singleton.ChangeTeam(words[1] == "blue"); break;
                case "connect": UIManager.Singleton.ConnectClicked(); break;
                // Any axis name is accepted, not only the three listed, and the value stays until
                // it is set again.
                case "key": Input.axes[words[1]] = float.Parse(words[2]); break;
                // Only button 0 is driven: "1" presses it and any other word releases it.
                case "mouse": if (words[1] == "1") Input.mouseButtons.Add(0); else Input.mouseButtons.Remove(0); break;
                case "scroll": Input.mouseScrollDelta = new Vector2(0, float.Parse(words[1])); break;
                case "aim":
                    // FindObjectsOfType skips the inactive template, so this moves only live local
                    // planes' aim points, in world space.
                    foreach (var controller in Object.FindObjectsOfType<PlayerController>())
                        controller.MouseAimPos.position = new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                    break;
                case "screen": Console.Write(Screen()); break;
                default: Console.WriteLine(Lines); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            // Only parse and missing-word errors are caught here; any other exception leaves
            // Command and ends Main.
            Console.WriteLine(Lines);
        }
    }

    // What a player would see, a line a thing.
    public static string Screen()
    {
        var ui = UIManager.Singleton;
        var screen = new StringBuilder();
        // interactable shows whether the name field can still be edited; the team comes from
        // teamDisplay's colour.
        screen.AppendLine($"menu {Shown(menu)}: username \"{username.text}\" {(username.interactable ? "editable" : "locked")}, team {Name(ui.teamDisplay.color)}");
        screen.AppendLine($"hud {Shown(hud)}: {ui.Speed.text} | {ui.throttle.text} | {ui.Alt.text} | {ui.Ammo.text} | health {ui.Health.value} {Name(ui.HealthBarColor.color)}"
            + $" | cursor {Shown(ui.Cursor.gameObject)} at {ui.Cursor.position} | mouse cursor {Shown(ui.MouseCursor.gameObject)} at {ui.MouseCursor.position}");
        // Lists only planes in Player.list, each followed by its tag when it has one.
        foreach (var player in Player.list.Values)
        {
            screen.AppendLine($"plane {player.name} at {player.transform.position}");
            var tag = player.PlayerTag;
            if (tag != null)
                screen.AppendLine($"  tag {Shown(tag.Username.gameObject)} at {tag.transform.position}: {tag.Speed.text} | {tag.Alt.text} | {tag.Username.text} | {Name(tag.Username.color)} | lead at {tag.LeadIndicitor.position}");
        }
        // Printed after all planes, one line per live AircraftEffects, which only the local-player
        // template carries.
        foreach (var effects in Object.FindObjectsOfType<AircraftEffects>())
            screen.AppendLine($"  engine pitch {effects.JetAudio.pitch:0.##} volume {effects.JetAudio.volume:0.##} | flame {effects.JetFlame.transform.localScale.x:0.##}"
                + $" | gun {(effects.Gun.isPlaying ? "played" : "idle")}, sound {(effects.GunSound.enabled ? "on" : "off")}"
                + $" | elevator {Angle(effects.Elevator.localEulerAngles.x)} ailerons {Angle(effects.AleronLeft.localEulerAngles.x)} {Angle(effects.AleronRight.localEulerAngles.x)} rudder {Angle(effects.Rudder.localEulerAngles.z)}");
        // Only active objects are found, so template wheels, explosions and tracers under Prefabs
        // never show.
        foreach (var wheel in Object.FindObjectsOfType<Wheel>()) screen.AppendLine($"  wheel at {wheel.transform.position}");
        foreach (var explosion in Object.FindObjectsOfType<Deleter>()) screen.AppendLine($"explosion at {explosion.transform.position}");
        foreach (var tracer in Object.FindObjectsOfType<Tracer>()) screen.AppendLine($"tracer at {tracer.transform.position}");
        return screen.ToString();
    }

    static string Shown(GameObject gameObject) => gameObject.activeSelf ? "shown" : "hidden";
    /// <summary>
    /// Matches all four channels exactly: any tint or alpha change, or a colour never set, prints
    /// none.
    /// </summary>
    static string Name(Color color) => color.Equals(Color.red) ? "red" : color.Equals(Color.blue) ? "blue" : "none";
    /// <summary>
    /// localEulerAngles lies in 0..360, so values over 180 print as negative: 350 prints -10, while
    /// 180 stays 180.
    /// </summary>
    static string Angle(float degrees) => $"{(degrees > 180 ? degrees - 360 : degrees):0.##}";
}
