using UnityEngine;

public class Wheel : MonoBehaviour
{
    public WheelCollider wheel;

    /// <summary>
    /// Copies the collider's simulated pose onto the visual mesh, so the mesh follows suspension
    /// travel and spin.
    /// </summary>
    private void AnimateWheels()
    {
        // Create a quaternion reference for the current wheel transform.
        Quaternion wheelRotation;

        // Create a vector reference for the current wheel transform.
        Vector3 wheelPosition;

        // Pass in our quaternion and vector references to get the current world position
        // and rotation of the wheel.
        wheel.GetWorldPose(out wheelPosition, out wheelRotation);

        // Change the wheel transforms position and rotation to match the
        // position and rotation of the wheel collider.
        transform.position = wheelPosition;
        transform.rotation = wheelRotation;
    }

    private void Update()
    {
        AnimateWheels();
    }

    void OnDrawGizmos()
    {
        // Gizmo drawing runs in the editor, which keeps meshes aligned without entering play mode.
        AnimateWheels(); //animates the wheels while in editor
    }
}
