// A test a job, through the example's scene, NetworkManager, the networking replacement over
// loopback and the server stand-in fed lines; then the rules that the jobs rest on.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RiptideNetworking;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own server on a fresh port, a
/// new scene and a new UI. The tests still share static state (GameServer.Server, Player.list,
/// Input), which is why the assembly turns off parallel runs.
/// </summary>
public class JobTests : IDisposable
{
    readonly ushort port;
    readonly UIManager ui;

    public JobTests()
    {
        // Binding to port 0 lets the system pick a free UDP port on loopback; the probe socket is
        // closed before the server takes that port.
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = (ushort)((IPEndPoint)probe.LocalEndPoint).Port;
        }
        GameServer.Start(port);
        Example.BuildScene("127.0.0.1", port);
        // One frame runs so the scene's objects start up before UIManager.Singleton is read.
        Frames(1);
        ui = UIManager.Singleton;
    }

    /// <summary>
    /// Resets the static state the next test would otherwise inherit: the running app, the server
    /// and the Input axis and button tables.
    /// </summary>
    public void Dispose()
    {
        Application.Quit();
        GameServer.Server.Stop();
        Input.axes.Clear();
        Input.mouseButtons.Clear();
    }

    /// <summary>
    /// Each frame ticks the server before running a 0.02 s client frame. Scroll is cleared after
    /// every frame, so one scroll command acts for exactly one frame. The short sleep gives
    /// loopback packets time to arrive.
    /// </summary>
    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            GameServer.Server.Tick();
            Application.RunFrame(0.02f);
            Input.mouseScrollDelta = default;
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Runs at most 500 frames, about 10 s of game time at 0.02 s each, stopping early once the
    /// condition holds. The final assert makes a timeout fail the test instead of passing silently.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) Frames(1);
        Assert.True(done());
    }

    static Player Listed(ushort id)
    {
        Until(() => Player.list.ContainsKey(id));
        return Player.list[id];
    }

    /// <summary>
    /// Waits for id 1, the id the tests expect the first client on a fresh server to get.
    /// </summary>
    static Player Join(string name = "Ann", string team = "blue")
    {
        Keys("name " + name, "team " + team, "connect");
        return Listed(1);
    }

    /// <summary>
    /// The spawn line starts with the id, so "5 Bob false 0 0 100" waits for player 5.
    /// </summary>
    static Player Spawn(string line)
    {
        Serve("playerSpawned " + line);
        return Listed(ushort.Parse(line.Split(' ')[0]));
    }

    /// <summary>
    /// All lines take effect before the single frame runs.
    /// </summary>
    static void Keys(params string[] lines)
    {
        foreach (var line in lines) Example.Command(line);
        Frames(1);
    }

    /// <summary>
    /// Runs no frame itself; callers wait with Until for the client to react.
    /// </summary>
    static void Serve(params string[] lines) => Array.ForEach(lines, GameServer.Command);

    /// <summary>
    /// Passes when the two points are less than 0.01 apart in distance, not per component.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{expected} != {actual}");

    /// <summary>
    /// In the menu, the menu is shown and the name field is editable while the HUD is hidden; in
    /// play it is the other way round.
    /// </summary>
    static void InMenu(bool shown) =>
        Assert.Equal((shown, shown, !shown), (Example.menu.activeSelf, Example.username.interactable, Example.hud.activeSelf));

    [Fact]
    public void TeamToggleColoursTheTeamDisplay()
    {
        Keys("team blue");
        Assert.Equal(Color.blue, ui.teamDisplay.color);
        Keys("team red");
        Assert.Equal(Color.red, ui.teamDisplay.color);
    }

    [Fact]
    public void ConnectingSendsNameAndTeam()
    {
        Keys("name Ann", "team blue", "connect");
        InMenu(false);
        Assert.Equal("Player (1), (Ann) team : (blue)", Listed(1).name);
    }

    [Fact]
    public void FailedOrEndedConnectionGoesBackToTheMenu()
    {
        // With the server stopped, connect must fail and return to the menu. The server then
        // restarts on the same port so a real session can end the second way.
        GameServer.Server.Stop();
        Keys("connect");
        Until(() => Example.menu.activeSelf);
        InMenu(true);
        GameServer.Start(port);
        Join();
        GameServer.Server.Stop();
        Until(() => Example.menu.activeSelf);
        InMenu(true);
    }

    [Fact]
    public void PlanesSpawnFromTheirPrefabs()
    {
        var own = Join();
        var other = Spawn("5 Bob false 0 0 100");
        Assert.Same(own, ui.localplayer);
        Assert.NotNull(own.GetComponent<PlayerController>());
        Assert.Null(other.GetComponent<PlayerController>());
        Assert.Same(other, other.PlayerTag.Parent);
        Assert.Equal("Player (5), (Bob) team : (red)", other.name);
        var meshes = Object.FindObjectsOfType<MeshRenderer>();
        // Every mesh under the local plane must be blue and every other mesh red, matching the
        // teams in the two names.
        Assert.All(meshes, m => Assert.Equal(m.transform.parent == own.transform ? Color.blue : Color.red, m.material.color));
    }

    [Fact]
    public void SpawnRefusesASecondIdSkipsUnknownIdsAndNamesGuests()
    {
        var own = Join("", "red");
        // An empty name turns into "Guest".
        Assert.Equal("Player (1), (Guest) team : (red)", own.name);
        var other = Spawn("5 Bob false 0 0 100");
        // The lines are: a second spawn for id 5, movement and status for the unknown id 9, then a
        // real move for 5. Waiting until 5 reaches x = 7 proves the earlier lines were handled
        // first. The checks that follow show 5 was not replaced, only one tag exists and player 1
        // was left untouched.
        Serve("playerSpawned 5 Eve true 0 0 100", "playerMovement 9 1 2 3 0 0 0 1", "playerStatus 9 1 2 3 4 0 0 0", "playerMovement 5 7 8 9 0 0 0 1");
        Until(() => other.transform.position.x == 7);
        Assert.Same(other, Player.list[5]);
        Assert.Equal("Player (5), (Bob) team : (red)", other.name);
        Assert.Single(Object.FindObjectsOfType<Tag>());
        Near(new Vector3(10, 0, 100), own.transform.position);
        Assert.Equal(0, own.health);
    }

    [Fact]
    public void LeavingClientsPlaneAndTagAreDestroyed()
    {
        Join();
        // A second bare client makes the server hand out id 2, so its disconnect has a player to
        // remove on this client.
        var otherClient = new Client();
        otherClient.Connect($"127.0.0.1:{port}");
        Frames(2);
        var other = Spawn("2 Bob false 0 0 100");
        var tag = other.PlayerTag;
        otherClient.Disconnect();
        Until(() => !Player.list.ContainsKey(2));
        // Destroyed Unity objects compare equal to null, which is how the plane and tag are shown
        // to be gone.
        Assert.True(other == null && tag == null);
    }

    [Fact]
    public void PlanesMoveAsSent()
    {
        var own = Join();
        // The fields are id, then position x y z, then quaternion x y z w. (0, 0.7071068, 0,
        // 0.7071068) is 90° about y: forward (0, 0, 1) becomes (2·s·w, 0, 1 − 2s²) = (1, 0, 0).
        Serve("playerMovement 1 5 6 7 0 0.7071068 0 0.7071068");
        Until(() => own.transform.position.x == 5);
        Near(new Vector3(5, 6, 7), own.transform.position);
        Near(new Vector3(1, 0, 0), own.transform.forward);
    }

    [Fact]
    public void StatusFillsTheHud()
    {
        Join();
        // Health is 80, speed 350.4, altitude 120 and ammo 90; the HUD showing "350 KPH" proves
        // the speed is rounded.
        Serve("playerStatus 1 80 350.4 120 90 0 0 0");
        Until(() => ui.Speed.text == "350 KPH" && ui.throttle.text == "100 %");
        Assert.Equal(("120 M", "90 RND", 80f), (ui.Alt.text, ui.Ammo.text, ui.Health.value));
        Assert.True(ui.Cursor.gameObject.activeSelf && ui.MouseCursor.gameObject.activeSelf);
        Near(Camera.main.WorldToScreenPoint(new Vector3(10, 0, 600)), ui.Cursor.position);
    }

    [Fact]
    public void EffectsFollowTheInputThatTheServerSendsBackOnTheirAxes()
    {
        var own = Join();
        var effects = own.GetComponent<AircraftEffects>();
        Serve("playerStatus 1 50 0 0 0 0 0 0");
        Keys("key Horizontal 0.5", "key Vertical -0.5", "key Yaw 0.3", "mouse 1", "scroll -2");
        // These values come back from the server, so the frame waits until the echoed shooting
        // flag, health and throttle (1 − 2 × 0.05 = 0.9) have arrived.
        Until(() => own.isShooting && own.health == 50 && own.throttle == 0.9f);
        Frames(30);
        Assert.Equal(1.08f, effects.JetAudio.pitch, 3);
        Assert.Equal(0.5f, effects.JetAudio.volume);
        Assert.Equal(2, effects.JetFlame.transform.localScale.x, 2);
        Assert.True(effects.Gun.isPlaying && effects.GunSound.enabled);
        // eulerAngles returns angles in the range [0, 360), so a tilt of −5° reads as 355.
        Near(new Vector3(355, 0, 0), effects.Elevator.localEulerAngles);
        Near(new Vector3(355, 0, 0), effects.AleronLeft.localEulerAngles);
        Near(new Vector3(5, 0, 0), effects.AleronRight.localEulerAngles);
        Near(new Vector3(0, 0, 3), effects.Rudder.localEulerAngles);
        // With both Y flags set, the same deflections also show on the y axis of the elevator and
        // ailerons.
        effects.UseYElevator = effects.UseYAleron = true;
        Keys("mouse 0", "scroll -1");
        Until(() => !effects.GunSound.enabled && own.throttle < 0.9f);
        Frames(30);
        Assert.Equal(0, effects.JetFlame.transform.localScale.x, 2);
        Near(new Vector3(355, 355, 0), effects.Elevator.localEulerAngles);
        Near(new Vector3(355, 5, 0), effects.AleronLeft.localEulerAngles);
        Near(new Vector3(5, 5, 0), effects.AleronRight.localEulerAngles);
    }

    [Fact]
    public void FlyingByKeysPastTheDeadZoneElseTowardTheMouseAim()
    {
        var own = Join();
        var controller = own.GetComponent<PlayerController>();
        // Inputs of −0.2 on Horizontal and Yaw stay inside the dead zone, so the controller steers
        // toward the aim point: strong pitch down and positive yaw. The server echoes these inputs
        // back to the player.
        Keys("aim 300 200 600", "scroll -2", "mouse 1", "key Horizontal -0.2", "key Yaw -0.2");
        Until(() => own.isShooting && own.throttle == 0.9f);
        Frames(100);
        Assert.True(controller.inputY < -0.5f && controller.inputYaw > 0.5f && controller.inputX > 0);
        Assert.Equal(controller.inputX, own.inputX, 2);
        Assert.Equal(controller.inputY, own.inputY, 2);
        Assert.Equal(controller.inputYaw, own.inputYaw, 2);
        Keys("key Vertical 0.3");
        // A Vertical of 0.3 hands all three axes to the keys, including the −0.2 values that the
        // dead zone held back before.
        Assert.Equal((-0.2f, 0.3f, -0.2f), (controller.inputX, controller.inputY, controller.inputYaw));
        Keys("key Vertical 0", "key Horizontal -0.3", "scroll 3");
        Frames(1);
        // Horizontal −0.3 alone now sets inputX while yaw stays with the aim. Scroll 3 pushes the
        // throttle from 0.9 past 1, where it clamps.
        Assert.Equal((-0.3f, 1f), (controller.inputX, controller.Throttle));
        Assert.True(controller.inputYaw > 0.5f);
        Keys("scroll -30");
        Frames(1);
        Assert.Equal(0, controller.Throttle);
        // Throttle moves 0.05 per scroll step and clamps to 0..1. This frame is twice as long
        // (0.04 s), yet one step still gives exactly 0.05, which shows the change does not scale
        // with frame time.
        Input.mouseScrollDelta = new Vector2(0, 1);
        Application.RunFrame(0.04f);
        Input.mouseScrollDelta = default;
        Frames(1);
        Assert.Equal(0.05f, controller.Throttle);
    }

    [Fact]
    public void TagsFollowOtherPlanes()
    {
        Join();
        var other = Spawn("5 Bob true 0 0 100");
        var tag = other.PlayerTag;
        Serve("playerMovement 5 0 0 600 0 0 0 1", "playerStatus 5 100 300 150 0 0 200 0");
        Until(() => tag.Speed.text == "300 KPH" && other.transform.position.z == 600);
        // The extra frame lets the tag redraw after both lines have landed.
        Frames(1);
        Assert.True(tag.Username.gameObject.activeSelf);
        Near(Camera.main.WorldToScreenPoint(new Vector3(0, 0, 600)), tag.transform.position);
        Assert.Equal((Color.blue, "150 M", other.name), (tag.Username.color, tag.Alt.text, tag.Username.text));
        // A shot from (10, 0, 100) at 1000 meets a target at (0, 0, 600) flying (0, 200, 0)
        // after sqrt(|P|² / (1000² − 200²)) seconds.
        float t = (float)Math.Sqrt((100 + 500 * 500) / (1000f * 1000 - 200 * 200));
        // The intercept time is t = sqrt(250100 / 960000) ≈ 0.510 s, so the lead point sits about
        // 102 above the target.
        Near(Camera.main.WorldToScreenPoint(new Vector3(0, 200 * t, 600)), tag.LeadIndicitor.position);
    }

    [Fact]
    public void TagAndCursorsHideOffScreenAndBehindTheCamera()
    {
        var own = Join();
        var other = Spawn("5 Bob true 0 0 100");
        // The quaternion (0, 1, 0, 0) turns the local plane 180° about y. Player 5 at x = 1000 and
        // the aim at the same spot are both off screen.
        Serve("playerMovement 5 1000 0 100 0 0 0 1", "playerMovement 1 0 0 100 0 1 0 0");
        Keys("aim 1000 0 100");
        Until(() => other.transform.position.x == 1000 && own.transform.position.x == 0);
        Frames(1);
        Assert.False(other.PlayerTag.Username.gameObject.activeSelf || ui.Cursor.gameObject.activeSelf || ui.MouseCursor.gameObject.activeSelf);
        // Only the tag and the mouse cursor are checked once the target and aim move to z = −100.
        Serve("playerMovement 5 0 0 -100 0 0 0 1");
        Keys("aim 0 0 -100");
        Until(() => other.transform.position.z == -100);
        Frames(1);
        Assert.False(other.PlayerTag.Username.gameObject.activeSelf || ui.MouseCursor.gameObject.activeSelf);
    }

    [Fact]
    public void ExplosionsAppearAndAreDeleted()
    {
        Join();
        // The Deleter appears at (0, 100, 300) and must remove itself within Until's 500-frame
        // limit.
        Serve("explosion 0 100 300");
        Until(() => Object.FindObjectsOfType<Deleter>().Length == 1);
        Near(new Vector3(0, 100, 300), Object.FindObjectsOfType<Deleter>()[0].transform.position);
        Until(() => Object.FindObjectsOfType<Deleter>().Length == 0);
    }

    [Fact]
    public void TracersFlyAsSent()
    {
        Join();
        // The tracer starts at (0, 100, 0) facing +x. After one 0.02 s frame it has moved 18,
        // which is 900 × 0.02.
        Serve("tracerRequest 0 100 0 0 0.7071068 0 0.7071068 900 400");
        Until(() => Object.FindObjectsOfType<Tracer>().Length == 1);
        var tracer = Object.FindObjectsOfType<Tracer>()[0].transform;
        var start = tracer.position;
        Frames(1);
        Near(start + new Vector3(18, 0, 0), tracer.position);
        Assert.Equal(100, start.y, 3);
        Until(() => tracer == null);
    }

    [Fact]
    public void WheelFollowsItsCollider()
    {
        var own = Join();
        Serve("playerMovement 1 5 6 7 0 0.7071068 0 0.7071068");
        Until(() => own.transform.position.x == 5);
        Frames(1);
        // Turned 90° about y, a point (x, y, z) in plane space lands at (z, y, −x). So (7, 5, 7)
        // is (5, 6, 7) plus a local offset of (0, −1, 2).
        Near(new Vector3(7, 5, 7), Object.FindObjectsOfType<Wheel>().Single().transform.position);
    }

    [Fact]
    public void FirstOrderInterceptTimeBranches()
    {
        // A target that is not moving gives 0.
        Assert.Equal(0, Tag.FirstOrderInterceptTime(10, new Vector3(100, 0, 0), Vector3.zero));
        // Closing head-on at 10 against a shot speed of 10: 100 / (10 + 10) = 5.
        Assert.Equal(5, Tag.FirstOrderInterceptTime(10, new Vector3(100, 0, 0), new Vector3(-10, 0, 0)), 3);
        // Receding at the shot's own speed can never be caught, so the result is 0.
        Assert.Equal(0, Tag.FirstOrderInterceptTime(10, new Vector3(100, 0, 0), new Vector3(10, 0, 0)));
        // Crossing case: t² = 100 / (10 − 9), so t = 10.
        Assert.Equal(10, Tag.FirstOrderInterceptTime(Mathf.Sqrt(10), new Vector3(10, 0, 0), new Vector3(0, 3, 0)), 3);
        // Closing at 20: 100 / (10 + 20) ≈ 3.333.
        Assert.Equal(10f / 3, Tag.FirstOrderInterceptTime(10, new Vector3(100, 0, 0), new Vector3(-20, 0, 0)), 3);
        // A crossing target faster than the shot gives 0.
        Assert.Equal(0, Tag.FirstOrderInterceptTime(1, new Vector3(10, 0, 0), new Vector3(0, 20, 0)));
    }
}
