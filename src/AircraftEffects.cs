/*
 * Drives the local aircraft's visual and sound effects every frame from the values held on a
 * Player: engine pitch and volume, the size of the engine flame, gun particles and sound, and the
 * angles of the elevator, ailerons and rudder. It only reads that Player's throttle, health, input
 * axes and shooting flag. The Player's network handlers overwrite those fields, so the visuals
 * follow what the server reports back rather than local key presses. Update sets the sound and
 * flame effects, then calls ControlSurfaces.
 */
using UnityEngine;

public class AircraftEffects : MonoBehaviour
{
    public Player localPlayer;


    [Header("Player Effects")]
    public AudioSource JetAudio;
    public ParticleSystem Gun;
    public AudioSource GunSound;
    public GameObject JetFlame;
    public float JetFlameScale = 2;
    public float AudioPitchOffset = 0.2f;

    [Header("Control Surfaces")]
    public Transform Elevator; //Vertical Horizontal surface
    public bool UseYElevator = false;

    public float MaxElevatorAngle = 10;
    public Transform AleronLeft;
    public Transform AleronRight;
    public bool UseYAleron = false;
    public float MaxAleronAngle = 10;

    public Transform Rudder;
    public float MaxRudderAngle = 10;


    void Start()
    {
    }
    void Update()
    {
        // Pitch scales linearly with throttle, so throttle 0.5 with offset 0.2 gives 0.6. Volume
        // is health as a fraction of 100, so a plane at 50 health plays at half volume.
        JetAudio.pitch = localPlayer.throttle * (1f + AudioPitchOffset);
        JetAudio.volume = localPlayer.health / 100f;

        // The flame grows only at 0.9 throttle or above. Lerping by 0.2 each frame moves it a
        // fifth of the remaining distance, so it eases in and out instead of snapping.
        if (localPlayer.throttle >= 0.9f)
        {
            JetFlame.transform.localScale = Vector3.Lerp(JetFlame.transform.localScale, new Vector3(JetFlameScale, JetFlameScale, JetFlameScale), 0.2f);
        }
        else
        {
            JetFlame.transform.localScale = Vector3.Lerp(JetFlame.transform.localScale, Vector3.zero, 0.2f);
        }

        ControlSurfaces();

        if (localPlayer.isShooting)
        {
            Gun.Play();
            GunSound.enabled = true;
        }
        else
        {
            GunSound.enabled = false;
        }
    }
    public void ControlSurfaces() {
        if (!UseYElevator)
        {
            // Each surface turns by its max angle times the input, so inputY 0.5 with 10 degrees
            // gives 5. The other two Euler components are kept, so only one axis moves. The Use
            // flags pick which local axis the hinge turns on.
            Elevator.localEulerAngles = new Vector3(MaxElevatorAngle * localPlayer.inputY, Elevator.localEulerAngles.y, Elevator.localEulerAngles.z);
        }
        else {
            Elevator.localEulerAngles = new Vector3(Elevator.localEulerAngles.x, MaxElevatorAngle * localPlayer.inputY, Elevator.localEulerAngles.z);
        }
        if (!UseYAleron)
        {
            // On the X axis the two ailerons get opposite signs. The Y branch below gives both the
            // same sign.
            AleronLeft.localEulerAngles = new Vector3(MaxAleronAngle * -localPlayer.inputX, AleronLeft.localEulerAngles.y, AleronLeft.localEulerAngles.z);
            AleronRight.localEulerAngles = new Vector3(MaxAleronAngle * localPlayer.inputX, AleronRight.localEulerAngles.y, AleronRight.localEulerAngles.z);
        }
        else
        {
            AleronLeft.localEulerAngles = new Vector3(AleronLeft.localEulerAngles.x, MaxAleronAngle * localPlayer.inputX, AleronLeft.localEulerAngles.z);
            AleronRight.localEulerAngles = new Vector3(AleronRight.localEulerAngles.x, MaxAleronAngle * localPlayer.inputX, AleronRight.localEulerAngles.z);
        }
        Rudder.localEulerAngles = new Vector3(Rudder.localEulerAngles.x, Rudder.localEulerAngles.y, MaxRudderAngle * localPlayer.inputYaw);
    }
}
