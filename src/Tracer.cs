/*
 * A bullet tracer: flies along its forward direction at the speed that the server sent and is
 * destroyed once it has covered the distance that the server sent.
 */
using UnityEngine;

public class Tracer : MonoBehaviour
{
    private Transform body;
    private float speed;
    private float distance;
    private float travelled;

    public void Initialize(Transform body, float speed, float distance)
    {
        this.body = body;
        this.speed = speed;
        this.distance = distance;
    }

    private void Update()
    {
        float step = speed * Time.deltaTime;
        body.position += body.forward * step;
        travelled += step;
        if (travelled >= distance)
        {
            Destroy(gameObject);
        }
    }
}
