/*
 * Screen label for a remote aircraft, placed under the UI canvas by Player.Spawn. Each frame it
 * follows the plane's projected position and shows the arrows and texts only when the plane is
 * inside the viewport and in front of the camera. It colours them by team and moves a lead marker
 * to where the local player's bullets would meet the plane. The lead comes from a first-order
 * intercept: the time a shot at bulletSpeed from the shooter takes to reach a target moving at
 * constant relative velocity.
 */
using UnityEngine;
using UnityEngine.UI;

public class Tag : MonoBehaviour
{
    public Player Parent;
    public Image[] arrows;

    public Transform LeadIndicitor;

    public Text Speed;
    public Text Alt;
    public Text Username;

    private void Update()
    {
        // Parent is assigned by Spawn right after the tag is created. The local player comes from
        // UIManager.
        transform.position = Camera.main.WorldToScreenPoint(Parent.transform.position);


        Vector3 posOnScreen = Camera.main.WorldToViewportPoint(Parent.transform.position);

        //hide arrows
        foreach (var arrow in arrows)
        {
            arrow.gameObject.SetActive(false);
        }
        Speed.gameObject.SetActive(false);
        Alt.gameObject.SetActive(false);
        Username.gameObject.SetActive(false);

        // Viewport coordinates run 0..1 across the screen and z is depth. Requiring z above 0
        // keeps planes behind the camera hidden even if their x and y fall in range.
        if (posOnScreen.x > 0f && posOnScreen.x < 1f && posOnScreen.y > 0f && posOnScreen.y < 1f && posOnScreen.z > 0f)
        {
            //show arrows
            foreach (var arrow in arrows)
            {
                arrow.gameObject.SetActive(true);
            }
            Speed.gameObject.SetActive(true);
            Alt.gameObject.SetActive(true);
            Username.gameObject.SetActive(true);
        }

        var interceptSolution = FirstOrderIntercept(UIManager.Singleton.localplayer.transform.position, UIManager.Singleton.localplayer.velocity, UIManager.Singleton.localplayer.bulletSpeed, Parent.transform.position, Parent.velocity);
        LeadIndicitor.position = Camera.main.WorldToScreenPoint(interceptSolution);

        if (Parent.team)
        {
            Speed.color = Color.blue;
            Alt.color = Color.blue;
            Username.color = Color.blue;
            foreach (var arrow in arrows)
            {
                arrow.color = Color.blue;
            }
        }
        else
        {
            Speed.color = Color.red;
            Alt.color = Color.red;
            Username.color = Color.red;
            foreach (var arrow in arrows)
            {
                arrow.color = Color.red;
            }
        }
        Speed.text = Mathf.Round(Parent.speed) + " KPH";
        Alt.text = Mathf.Round(Parent.alt) + " M";
        Username.text = Parent.name;

    }
    public static Vector3 FirstOrderIntercept
        (
        Vector3 shooterPosition,
        Vector3 shooterVelocity,
        float shotSpeed,
        Vector3 targetPosition,
        Vector3 targetVelocity
        )
    {
        Vector3 targetRelativePosition = targetPosition - shooterPosition;
        Vector3 targetRelativeVelocity = targetVelocity - shooterVelocity;
        float t = FirstOrderInterceptTime
        (
            shotSpeed,
            targetRelativePosition,
            targetRelativeVelocity
        );
        // The aim point is the target moved along the relative velocity for t seconds. t is 0 when
        // no intercept exists.
        return targetPosition + t * (targetRelativeVelocity);
    }
    public static float FirstOrderInterceptTime
    (
        float shotSpeed,
        Vector3 targetRelativePosition,
        Vector3 targetRelativeVelocity
    )
    {
        // Solves |P + V t| = s t, which gives (V·V − s²)t² + 2(V·P)t + P·P = 0. Near-zero relative
        // velocity returns 0, so the lead marker sits on the target.
        float velocitySquared = targetRelativeVelocity.sqrMagnitude;
        if (velocitySquared < 0.001f)
            return 0f;

        float a = velocitySquared - shotSpeed * shotSpeed;

        //handle similar velocities
        if (Mathf.Abs(a) < 0.001f)
        {
            float t = -targetRelativePosition.sqrMagnitude /
            (
                2f * Vector3.Dot
                (
                    targetRelativeVelocity,
                    targetRelativePosition
                )
            );
            return Mathf.Max(t, 0f); //don't shoot back in time
        }

        float b = 2f * Vector3.Dot(targetRelativeVelocity, targetRelativePosition);
        float c = targetRelativePosition.sqrMagnitude;
        float determinant = b * b - 4f * a * c;

        if (determinant > 0f)
        { //determinant > 0; two intercept paths (most common)
            float t1 = (-b + Mathf.Sqrt(determinant)) / (2f * a),
                t2 = (-b - Mathf.Sqrt(determinant)) / (2f * a);
            // The smaller positive root is the earliest hit. For example, a = −1, b = 0 and c =
            // 100 give roots −10 and 10, so t is 10.
            if (t1 > 0f)
            {
                if (t2 > 0f)
                    return Mathf.Min(t1, t2); //both are positive
                else
                    return t1; //only t1 is positive
            }
            else
                return Mathf.Max(t2, 0f); //don't shoot back in time
        }
        else if (determinant < 0f) //determinant < 0; no intercept path
            return 0f;
        else //determinant = 0; one intercept path, pretty much never happens
            return Mathf.Max(-b / (2f * a), 0f); //don't shoot back in time
    }
}
