/*
 * Destroys its GameObject once the accumulated step time exceeds time seconds.
 */
using UnityEngine;

public class Deleter : MonoBehaviour
{
    public float time;
    float _time = 0;
    private void FixedUpdate()
    {
        _time += Time.deltaTime;
        if (_time > time) {
            Destroy(gameObject);
        }
    }
}
